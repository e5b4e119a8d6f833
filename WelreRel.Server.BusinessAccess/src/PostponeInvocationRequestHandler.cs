/*
 * Event handler signature for postpone requests, taking a sender and PostponeInvocationEventArgs.
 */
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Server.BusinessAccess
{
	public delegate void PostponeInvocationRequestHandler(object sender, PostponeInvocationEventArgs args);
}
