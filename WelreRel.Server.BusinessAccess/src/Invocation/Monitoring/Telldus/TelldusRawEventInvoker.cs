/*
 * Takes each raw event string, cleans it, logs it and reports it to plugins, then drops it if the
 * raw-string duplicate check matches a recent one. A string that is kept is mapped to a
 * NativeRawEvent and recorded in the raw-string history. Under the global padlock it is then
 * converted to a NativeDeviceEvent where possible, or else kept as the raw event. Whichever one
 * results passes its own duplicate check, gets its processing delay, and is added to the shared
 * interception history and handed to the queue processor.
 */
using System;
using System.Globalization;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using static WelreRel.Server.BusinessAccess.BusinessInstances;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus
{
    /// <summary>
    /// Invoker for raw events from Telldus
    /// </summary>
    internal sealed class TelldusRawEventInvoker : ConverterRawEventInvoker<NativeRawEvent, NativeDeviceEvent>
    {
        /// <summary>
        /// History of recent raw strings, filled only with strings that were not discarded as
        /// duplicates; when null, nothing is recorded.
        /// </summary>
        private readonly LimitedQueue<NativeRawStringEvent> _rawStringInterceptionHistory;

        public TelldusRawEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory,
                                      LimitedQueue<NativeRawStringEvent> rawStringInterceptionHistory,
                                      IExternalEventProcessor queueProcessor,
                                      TimeSpan forcedEventProcessingDelay,
                                      AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeRawEvent> timeframeCheckerNonConvertedDlg,
                                      AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeDeviceEvent> timeframeCheckerConvertedDlg,
                                      AlreadyInterceptedEqualRawStringWithinTimeframeHandler timeframeCheckerRawStringDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay,
                   timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg,
                   timeframeCheckerRawStringDlg)
        {
            _rawStringInterceptionHistory = rawStringInterceptionHistory;
        }

        public void EventOccurred(TelldusRawEventEntry entry)
        {
            // Always false, so the conversion branch below always runs.
            const bool backupMode = false;
            
            // Its tick count tags both debug lines so start and finish can be paired, and it is
            // the base for the elapsed time.
            DateTime startTime = DateTime.Now;

            // The cleaned string is the one used everywhere below: for the plugin event, the
            // duplicate check and the mapping.
            string eventDataStr = entry.Data.CleanNullTerminatedString();
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug(Constants.LOG_CATEGORY__MONITORING_AND_ENQUEUING,
                    string.Format("RawEvent {0} occurred.", startTime.Ticks.ToString(CultureInfo.InvariantCulture)));

            // Fire the RawEvent plugin event.
            PluginHost.TelldusEvents.OnRawEvent(eventDataStr);

            // Timestamp comes from a separate DateTime.Now call, so it can be slightly later than
            // startTime.
            NativeRawStringEvent rawEvent = new NativeRawStringEvent()
            {
                RawString = eventDataStr,
                Timestamp = DateTime.Now,
            };

            bool matchFound;
            // The duplicate check and the history enqueue below take the same padlock but in
            // separate sections, so other events can run in between.
            lock (LockHelper.InterceptionPadlock)
            {
                // A null delegate turns off raw-string de-duplication.
                matchFound = AlreadyInterceptedEqualRawStringWithinTimeframe != null &&
                                AlreadyInterceptedEqualRawStringWithinTimeframe(rawEvent);
            }

            // A discarded event has already fired OnRawEvent, but it never reaches the
            // monitored-event interceptor or the queue.
            if (matchFound)
            {
                LogHelper.Logger.LogInfo(Constants.LOG_CATEGORY__MONITORING_AND_ENQUEUING,
                    string.Format("RawEvent discarded ({0}).", eventDataStr));
            }
            else
            {
                // Mapping happens before either padlock is taken.
                NativeRawEvent nev = TelldusEntityMapper.ToNativeEvent(eventDataStr, DateTime.Now);

                lock (LockHelper.InterceptionPadlock)
                {
                    if (_rawStringInterceptionHistory != null)
                    {
                        _rawStringInterceptionHistory.Enqueue(rawEvent);
                    }
                }

                // We already have a NativeRawEvent which we'll use for conversion...
                if (!backupMode)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    // The conversion, the plugin calls, the enqueue and the queue hand-off all run
                    // while this lock is held.
                    lock (LockHelper.GlobalPadlock)
                    {
                        NativeDeviceEvent deviceEvent;
                        // Matches against the current devices and device types; if no match is
                        // found, the raw event path below is used.
                        if (TelldusEntityMapper.TryConvertToDeviceEvent(nev, Device.GetDevices(), DeviceType.GetDeviceTypes(), out deviceEvent))
                        {
                            // The interceptor is told about every converted event, including ones
                            // then dropped as duplicates.
                            PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(deviceEvent);
                            if (this.AlreadyInterceptedEqualEventWithinTimeframeConverted == null ||
                                !this.AlreadyInterceptedEqualEventWithinTimeframeConverted(deviceEvent))
                            {
                                TelldusEntityMapper.ApplyProcessingDelayCondition(deviceEvent,
                                    this.ForcedEventProcessingDelay, TimeSpan.Zero);

                                // Device events and raw events go into the same history, so later
                                // duplicate checks can see both kinds.
                                InterceptionHistory.Enqueue(deviceEvent);

                                if (QueueProcessor != null)
                                    QueueProcessor.HandleInterceptedEvent(deviceEvent);
                            }
                        }
                        else
                        {
                            // Fallback for raw events that match no known device.
                            PluginHost.MonitoredEventInterceptor.OnMonitoredRawEvent(nev);
                            if (this.AlreadyInterceptedEqualEventWithinTimeframeNonConverted == null ||
                                !this.AlreadyInterceptedEqualEventWithinTimeframeNonConverted(nev))
                            {
                                TelldusEntityMapper.ApplyProcessingDelayCondition(nev,
                                    this.ForcedEventProcessingDelay, TimeSpan.Zero);

                                InterceptionHistory.Enqueue(nev);

                                if (QueueProcessor != null)
                                    QueueProcessor.HandleInterceptedEvent(nev);
                            }
                        }

                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
            }

            // The end time is only taken when debug logging is on.
            if (LogHelper.DebugLogging)
            {
                DateTime endTime = DateTime.Now;
                LogHelper.Logger.LogDebug(Constants.LOG_CATEGORY__MONITORING_AND_ENQUEUING,
                    string.Format("RawEvent {0} handled in {1}ms.",
                    startTime.Ticks.ToString(CultureInfo.InvariantCulture),
                    (endTime - startTime).TotalMilliseconds));
            }
        }
    }
}
