/*
 * Predicate over a native event, named for spotting an equal one intercepted within a timeframe;
 * it is contravariant in the event type.
 */
using WelreRel.Common.Entities.Monitoring;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	public delegate bool AlreadyInterceptedEqualEventWithinTimeframeHandler<in TEvt>(TEvt evt) where TEvt : NativeEntityEvent;
}
