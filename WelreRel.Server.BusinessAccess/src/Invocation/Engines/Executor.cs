/*
 * Lists the available executors; its only member is the TellStick wrapper.
 */
namespace WelreRel.Server.BusinessAccess.Invocation.Engines
{
	public enum Executor
	{
		TellStickWrapper
	}
}
