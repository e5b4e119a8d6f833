/*
 * Shared pair of queries: whether an action is requested, and which RequestedActionType it is.
 */
namespace WelreRel.Server.Plugins.Interfaces.ActionRequests
{
	public interface IActionRequestorBase
	{
		bool ActionRequested();
		RequestedActionType GetRequestedActionType();
	}
}
