/*
 * Origin of a loop entry: an expired event, a state difference, or a performed action.
 */
namespace WelreRel.Server.BusinessAccess.Invocation
{
	public enum LoopSourceType
	{
		ExpiredEvent,
		StateDiff,
		PerformedAction
	}
}
