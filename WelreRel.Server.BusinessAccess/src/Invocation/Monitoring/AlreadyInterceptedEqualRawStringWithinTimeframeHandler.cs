/*
 * Predicate over a native raw string event, named for spotting repeats within a timeframe.
 */
using WelreRel.Common.Entities.Monitoring;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	public delegate bool AlreadyInterceptedEqualRawStringWithinTimeframeHandler(NativeRawStringEvent rawStringEvent);
}
