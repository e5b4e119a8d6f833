/*
 * Takes intercepted native events, returning an int, and exposes the queue length, whether
 * processing is needed, and a lock object shared by callers.
 */
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;

namespace WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling
{
	public interface IExternalEventProcessor
	{
		int HandleInterceptedEvent(NativeEntityEvent evt);
		int QueueLength { get; }
		bool QueueRequiresProcessing { get; }
		object Lock { get; }
	}
}
