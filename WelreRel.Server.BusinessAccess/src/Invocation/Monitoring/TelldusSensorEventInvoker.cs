/*
 * Converts a Telldus sensor callback into a native sensor event and notifies plugins. Under the
 * global lock it passes the event to the sensor interceptor, the interception history and the
 * queue processor. A repeat reported by the duplicate checker is kept out of the history only; it
 * is still handed to the queue processor.
 */
using System;
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    internal class TelldusSensorEventInvoker
        : EventInvoker<NativeSensorEvent>
    {
        public TelldusSensorEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeSensorEvent> timeframeCheckerNonConvertedDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg)
        {
        }

        public void EventOccurred(TelldusSensorEventEntry entry)
        {
            DateTime dateDebugStart = DateTime.Now;

            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("SensorEvent {0} occurred.", dateDebugStart.Ticks));

            // The three string fields are cleaned once, and the same values go to plugins and the
            // mapper.
            string protocol = entry.Protocol.CleanNullTerminatedString();
            string model = entry.Model.CleanNullTerminatedString();
            string value = entry.Value.CleanNullTerminatedString();
            PluginHost.TelldusEvents.OnSensorEvent(protocol, model, entry.Id, entry.DataType, value, entry.TimeStamp);
            // The event keeps the entry's own timestamp instead of the current time used by the
            // device invokers.
            NativeSensorEvent evt = TelldusEntityMapper.ToNativeEvent(protocol, model, entry.Id, entry.DataType, value, entry.TimeStamp, entry.CallbackId, entry.Obj);
            // Applied before the lock is taken, with no extra delay.
            TelldusEntityMapper.ApplyProcessingDelayCondition(evt, ForcedEventProcessingDelay, TimeSpan.Zero);
            LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                PluginHost.MonitoredEventInterceptor.OnMonitoredSensorEvent(evt);

                // Unlike the device and raw invokers, a repeat is not dropped: only the history
                // enqueue depends on this check.
                if (AlreadyInterceptedEqualEventWithinTimeframeNonConverted != null && AlreadyInterceptedEqualEventWithinTimeframeNonConverted(evt))
                {
                    //Do nothing.
                }
                else
                    InterceptionHistory.Enqueue(evt);

                // Runs for every sensor event, repeat or not, after the history update.
                if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(evt);
            }
            LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());

            if (LogHelper.DebugLogging)
            {
                DateTime dateDebugEnd = DateTime.Now;
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("SensorEvent {0} handled in {1}ms.", dateDebugStart.Ticks, (dateDebugEnd - dateDebugStart).TotalMilliseconds));
            }
        }
    }
}
