/*
 * Converts a Telldus device-change callback into a native entity event and tells plugins. Under
 * the global lock it forwards device events to the external queue processor and adds every mapped
 * event to the shared interception history. Add, Change and Remove events are first filled in from
 * the current device and device-type lists; Event operations are forwarded as mapped. No
 * duplicate-within-timeframe check is applied here.
 */
using System;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Helpers;
using WelreRel.Common;
using WelreRel.Server.BusinessAccess.BusinessInstances;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    internal class TelldusDeviceChangeEventInvoker
        : ConverterEventInvoker<NativeDeviceEvent, NativeDeviceEvent>
    {
        public TelldusDeviceChangeEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeDeviceEvent> timeframeCheckerNonConvertedDlg, AlreadyInterceptedEqualEventWithinTimeframeDelegate<NativeDeviceEvent> timeframeCheckerConvertedDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg)
        {
        }

        /// <summary>
        /// Three seconds (0 h, 0 min, 3 s), passed as the extra delay argument to
        /// ApplyProcessingDelayCondition, where the sibling invokers pass TimeSpan.Zero.
        /// </summary>
        private static readonly TimeSpan _addDeviceProcessingDelay = new TimeSpan(0, 0, 3);

        public void EventOccurred(TelldusDeviceChangeEventEntry entry)
        {
            // Its Ticks value pairs the 'occurred' and 'handled' debug lines, and the difference
            // to the end time gives the handling duration in milliseconds.
            DateTime dateDebugStart = DateTime.Now;

            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceChangeEvent {0} occurred.", dateDebugStart.Ticks));

            // Plugins get the untranslated callback values before mapping, so they are notified
            // even when the mapped event is not a device event.
            PluginHost.TelldusEvents.OnDeviceChangeEvent(entry.DeviceId, entry.ChangeEvent, entry.ChangeType);
            NativeEntityEvent evt = TelldusEntityMapper.ToNativeEvent(entry.DeviceId, entry.ChangeEvent, entry.ChangeType, entry.CallbackId, entry.Obj, DateTime.Now);
            TelldusEntityMapper.ApplyProcessingDelayCondition(evt, ForcedEventProcessingDelay, _addDeviceProcessingDelay);
            LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                // The mapper returns the base type, so only device events are intercepted and
                // forwarded; any other mapped event is still added to the history below.
                if (evt is NativeDeviceEvent)
                {
                    NativeDeviceEvent deviceEvent = (NativeDeviceEvent)evt;
                    PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(deviceEvent);
                    // Operations other than Add, Change, Remove and Event match no case, so such
                    // events reach the history but not the queue processor.
                    switch (deviceEvent.Operation)
                    {
                        case EntityOperationType.Add:
                        case EntityOperationType.Change:
                        case EntityOperationType.Remove:
                            // The boolean result is ignored: the event is forwarded to the queue
                            // processor whether or not device data was found.
                            TelldusEntityMapper.TryPopulateWithDeviceData((NativeDeviceEvent)evt, Device.GetDevices(), DeviceType.GetDeviceTypes());
                            if (QueueProcessor != null)
                                QueueProcessor.HandleInterceptedEvent((NativeDeviceEvent)evt);
                            break;
                        case EntityOperationType.Event:
                            if (QueueProcessor != null)
                                QueueProcessor.HandleInterceptedEvent(deviceEvent);
                            break;
                    }
                }
                InterceptionHistory.Enqueue(evt);
            }
            LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());

            if (LogHelper.DebugLogging)
            {
                DateTime dateDebugEnd = DateTime.Now;
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceChangedEvent {0} handled in {1}ms.", dateDebugStart.Ticks, (dateDebugEnd - dateDebugStart).TotalMilliseconds));
            }
        }
    }
}
