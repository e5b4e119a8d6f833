/*
 * Declares a boolean check over a native entity event; a true result makes the monitoring invokers
 * treat the event as a repeat.
 */
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    public delegate bool AlreadyInterceptedEqualEventWithinTimeframeDelegate<Evt>(Evt evt) where Evt : NativeEntityEvent; 
}
