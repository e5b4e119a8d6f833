/*
 * Whether a request postpones invocation or resumes it.
 */
namespace WelreRel.Server.BusinessAccess
{
	public enum PostponeAction
	{
		Postpone,
		Resume
	}
}
