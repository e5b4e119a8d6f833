/*
 * Turns a raw RFXCom event entry into a monitored event and dispatches it. The entry's hex text is
 * cleaned and mapped to a native raw event. Under the global lock, the invoker tries to convert
 * that event into a device event using the current devices and device types. Whichever form
 * results is reported to the plugin interceptor. If it is not a duplicate, it gets the forced
 * processing delay, is recorded in the interception history, and is passed to the queue processor.
 * With debug logging on, the handling time is logged, keyed by the start time's ticks.
 */
using System;
using System.Globalization;
using WelreRel.Common;
using WelreRel.Common.EntityMapping.RFXCom;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;
using System.Reflection;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.RFXCom
{
    sealed class RFXComRawEventInvoker : ConverterEventInvoker<NativeRawEvent, NativeDeviceEvent>
    {

     

        public RFXComRawEventInvoker(
            LimitedQueue<NativeEntityEvent> interceptionHistory,
            IExternalEventProcessor queueProcessor,
            TimeSpan forcedEventProcessingDelay,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeRawEvent> timeframeCheckerNonConvertedDlg,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeDeviceEvent> timeframeCheckerConvertedDlg
             )
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg)
        {
        }


        public void EventOccurred(RFXComRawEventEntry entry)
        {

            // Captured only for logging. Its ticks act as an identifier that ties the "occurred"
            // and "handled" debug lines together.
            var started = DateTime.Now;

            var hex = entry.Data.CleanNullTerminatedString();

            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("RawEvent {0} occurred.", started.Ticks.ToString(CultureInfo.InvariantCulture)));


            var nativeEvent = RFXComEntityMapper.ToNativeEvent(hex, entry.DecodedData, DateTime.Now);

            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            // Conversion, plugin notification, history updates and processor handoff all happen
            // inside the global padlock. Concurrent raw events are therefore processed one at a
            // time, and the device and device type lists are read under the same lock.
            lock (WelreRel.Server.BusinessAccess.Helpers.LockHelper.GlobalPadlock)
            {
                NativeDeviceEvent deviceEvent;
                // Success means the raw event matched a known device, and deviceEvent is then
                // processed instead of the raw event.
                var converted = RFXComEntityMapper.TryConvertToDeviceEvent(nativeEvent, WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices(), WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypes(), out deviceEvent);
                if (converted)
                {

                    Plugins.PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(deviceEvent);


                    // A null duplicate checker means no duplicate filtering. Filtering happens
                    // only after the plugin notification, so plugins see duplicates as well.
                    if (AlreadyInterceptedEqualEventWithinTimeframeConverted == null || !AlreadyInterceptedEqualEventWithinTimeframeConverted(deviceEvent))
                    {
                        // The forced delay is applied before the event is queued in history or
                        // handed to the processor, so both see the delayed processing condition.
                        RFXComEntityMapper.ApplyProcessingDelayCondition(deviceEvent, ForcedEventProcessingDelay, TimeSpan.Zero);
                        InterceptionHistory.Enqueue(deviceEvent);
                        if(QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(deviceEvent);
                    }
                    
                }
                else
                {
                    // Unconverted events follow the same steps as converted ones, but use the
                    // raw-event duplicate checker.
                    Plugins.PluginHost.MonitoredEventInterceptor.OnMonitoredRawEvent(nativeEvent);
                    if(AlreadyInterceptedEqualEventWithinTimeframeNonConverted == null || !AlreadyInterceptedEqualEventWithinTimeframeNonConverted(nativeEvent))
                    {
                        RFXComEntityMapper.ApplyProcessingDelayCondition(nativeEvent, ForcedEventProcessingDelay, TimeSpan.Zero);
                        InterceptionHistory.Enqueue(nativeEvent);
                        if(QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(nativeEvent);
                    }
                }
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());



            if (LogHelper.DebugLogging)
            {
                var ended = DateTime.Now;
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing",
                    string.Format("RawEvent {0} handled in {1}ms.", started.Ticks.ToString(CultureInfo.InvariantCulture),
                        (ended - started).TotalMilliseconds));
            }
        }






    }
}
