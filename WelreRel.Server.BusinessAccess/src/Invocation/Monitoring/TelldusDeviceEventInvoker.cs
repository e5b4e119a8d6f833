/*
 * Converts a Telldus device callback into a native device event and notifies plugins. Under the
 * global lock it drops the event when the device-data lookup succeeds and the duplicate checker
 * reports a repeat. Otherwise the interceptor is notified, the event joins the interception
 * history, and the queue processor handles it, in that order.
 */
using System;
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.BusinessInstances;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    internal sealed class TelldusDeviceEventInvoker
        : EventInvoker<NativeDeviceEvent>
    {
        public TelldusDeviceEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeDeviceEvent> timeframeCheckerNonConvertedDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg)
        {
        }

        public void EventOccurred(TelldusDeviceEventEntry entry)
        {
            DateTime dateDebugStart = DateTime.Now;

            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} occurred.", dateDebugStart.Ticks));

            // The callback string is cleaned of its null termination once, and the same value goes
            // to plugins and the mapper.
            string data = entry.Data.CleanNullTerminatedString();
            PluginHost.TelldusEvents.OnDeviceEvent(entry.DeviceId, entry.Method, data);
            // The event is stamped with the current time, not with a time taken from the entry.
            NativeDeviceEvent evt = TelldusEntityMapper.ToNativeEvent(entry.DeviceId, entry.Method, data, entry.CallbackId, entry.Obj, DateTime.Now);
            TelldusEntityMapper.ApplyProcessingDelayCondition(evt, ForcedEventProcessingDelay, TimeSpan.Zero);
            LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                // Only events matched to known device data are checked for duplicates; unmatched
                // events skip the check and are always processed.
                if (TelldusEntityMapper.TryPopulateWithDeviceData(evt, Device.GetDevices(), DeviceType.GetDeviceTypes()))
                {
                    // A missing checker counts as "not a duplicate", so with no checker every matched
                    // event is kept.
                    if (AlreadyInterceptedEqualEventWithinTimeframeNonConverted != null && AlreadyInterceptedEqualEventWithinTimeframeNonConverted(evt))
                    {
                        if (LogHelper.DebugLogging)
                        {
                            DateTime dateDebugEarlyEnd = DateTime.Now;
                            LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} handled in {1}ms.", dateDebugStart.Ticks, (dateDebugEarlyEnd - dateDebugStart).TotalMilliseconds));
                        }
                        // Returning here leaves the lock block, releasing the global lock, and
                        // ends the method without interception, history or queue handling; the
                        // timing log above takes the place of the one at the end.
                        return;
                    }
                }
                // Interception happens before enqueueing, so the interceptor sees each kept event
                // before it is in the history or with the queue processor.
                PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(evt);
                InterceptionHistory.Enqueue(evt);
                if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(evt);
            }
            LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());

            if (LogHelper.DebugLogging)
            {
                DateTime dateDebugEnd = DateTime.Now;
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} handled in {1}ms.", dateDebugStart.Ticks, (dateDebugEnd - dateDebugStart).TotalMilliseconds));
            }
        }
    }
}
