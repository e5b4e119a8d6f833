/*
 * Converts a Telldus raw-data callback into a native raw event. Unless its data begins with the
 * sensor class prefix, it then tries under the global lock to turn the event into a device event
 * using the current device and device-type lists. A converted event goes to the device-event
 * interceptor and the converted-event duplicate checker; an unconverted one goes to the raw-event
 * interceptor and the non-converted checker. Whichever event passes its check gets the processing
 * delay condition, joins the interception history and is handed to the queue processor. Plugins
 * are told about every raw callback before any of this.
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
    internal sealed class TelldusRawEventInvoker
        : ConverterEventInvoker<NativeRawEvent, NativeDeviceEvent>
    {
        public TelldusRawEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeRawEvent> timeframeCheckerNonConvertedDlg, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeDeviceEvent> timeframeCheckerConvertedDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg)
        {
        }

        public void EventOccurred(TelldusRawEventEntry entry)
        {
            // Set when the event is discarded; it skips the whole locked section but not the final
            // timing log.
            bool doNotEnqueue = false;
            DateTime dateDebugStart = DateTime.Now;

            string data = entry.Data.CleanNullTerminatedString();
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("RawEvent {0} occurred.", dateDebugStart.Ticks));
            // Plugins see the raw data even for events discarded below.
            PluginHost.TelldusEvents.OnRawEvent(data);
            // Cleans the entry data again rather than reusing data; both calls receive the same
            // input.
            NativeRawEvent evt = TelldusEntityMapper.ToNativeEvent(entry.Data.CleanNullTerminatedString(), DateTime.Now);
            
            // A null RawData skips this test, so such an event continues to conversion.
            if (evt.RawData != null && evt.RawData.StartsWith("class:sensor;"))
            {
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("Throwing away RawEvent {0}. It will become a sensor event anyway.", dateDebugStart.Ticks));
                doNotEnqueue = true;
            }

            if (!doNotEnqueue)
            {
                NativeDeviceEvent convertedEvt = null;
                LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    if (TelldusEntityMapper.TryConvertToDeviceEvent(evt, Device.GetDevices(), DeviceType.GetDeviceTypes(), out convertedEvt))
                    {
                        PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(convertedEvt);

                        // The interceptor was already notified above, so a repeat is still seen by
                        // it but is not recorded or queued.
                        if (AlreadyInterceptedEqualEventWithinTimeframeConverted != null && AlreadyInterceptedEqualEventWithinTimeframeConverted(convertedEvt))
                        {
                            //Do nothing.
                        }
                        else
                        {
                            // The delay condition is applied only to kept events, after the
                            // duplicate check.
                            TelldusEntityMapper.ApplyProcessingDelayCondition(convertedEvt, ForcedEventProcessingDelay, TimeSpan.Zero);
                            InterceptionHistory.Enqueue(convertedEvt);
                            if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(convertedEvt);
                        }
                    }
                    else
                    {
                        // When conversion fails, the raw event is the one that is intercepted,
                        // checked, recorded and queued.
                        PluginHost.MonitoredEventInterceptor.OnMonitoredRawEvent(evt);

                        if (AlreadyInterceptedEqualEventWithinTimeframeNonConverted != null && AlreadyInterceptedEqualEventWithinTimeframeNonConverted(evt))
                        {
                            //Do nothing.
                        }
                        else
                        {
                            TelldusEntityMapper.ApplyProcessingDelayCondition(evt, ForcedEventProcessingDelay, TimeSpan.Zero);
                            InterceptionHistory.Enqueue(evt);
                            if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(evt);
                        }
                    }
                }
                LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());
            }

            if (LogHelper.DebugLogging)
            {
                DateTime dateDebugEnd = DateTime.Now;
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("RawEvent {0} handled in {1}ms.", dateDebugStart.Ticks, (dateDebugEnd - dateDebugStart).TotalMilliseconds));
            }
        }
    }
}
