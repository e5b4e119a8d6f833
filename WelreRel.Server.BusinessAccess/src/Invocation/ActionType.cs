/*
 * Kinds of device action entry: retry, pre-action, or the requested action itself.
 */
using WelreRel.Server.BusinessAccess.Invocation.Engines;

namespace WelreRel.Server.BusinessAccess.Invocation
{
	public enum ActionType
	{
		RetryAction,
		PreAction,
		RequestedAction
	}
}
