/*
 * Handles a device-change callback. Plugins are notified first, then the entry is converted into a
 * native event and given its processing delay. Under the global lock, device events go to the
 * monitored-event interceptor and then to the queue processor. Add and modify events are first
 * filled with device and device-type data, deletes are forwarded unchanged, and other operations
 * are not forwarded. Every converted event, whether or not it is a device event, is then added to
 * the interception history.
 */
using System;
using System.Globalization;
using System.Reflection;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Common.Helpers;
using WelreRel.Common;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus
{
    internal class TelldusDeviceChangeEventInvoker : ConverterEventInvoker<NativeDeviceEvent, NativeDeviceEvent>
    {
        /// <summary>
        /// Both timeframe-checker delegates go to the base class; EventOccurred does not invoke
        /// either of them.
        /// </summary>
        public TelldusDeviceChangeEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeDeviceEvent> timeframeCheckerNonConvertedDlg, AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeDeviceEvent> timeframeCheckerConvertedDlg) : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg) { }

        public void EventOccurred(TelldusDeviceChangeEventEntry entry)
        {
            // Captured once so the closing debug line can report the whole call's duration, using
            // the Ticks value as an identifier that pairs the start and end messages.
            DateTime invokedAt = DateTime.Now;
            if(LogHelper.DebugLogging) LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceChangeEvent {0} occurred.", invokedAt.Ticks.ToString(CultureInfo.InvariantCulture)));

            // Plugins receive the raw entry values before conversion and before the lock is taken.
            PluginHost.TelldusEvents.OnDeviceChangeEvent(entry.DeviceId, entry.ChangeEvent, entry.ChangeType);

            // The device does actually exist in DB, but configuration doesn't know about it. If the event is a device-add-event, we need to make sure that device is added to configuration as well, so that its data can be used to populate event information.
            NativeEntityEvent nativeEvent = TelldusEntityMapper.ToNativeEvent(entry.DeviceId, entry.ChangeEvent, entry.ChangeType, entry.CallbackId, entry.Obj, DateTime.Now);
            // The mapper receives both the forced delay and the three-second add-device delay and
            // decides how they apply to this event.
            TelldusEntityMapper.ApplyProcessingDelayCondition(nativeEvent, ForcedEventProcessingDelay, AddDeviceProcessingDelay);

            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());
            // The interceptor, queue processor and history updates happen together under the
            // global padlock, so they do not interleave with other handlers holding the same lock.
            lock (LockHelper.GlobalPadlock)
            {

                // Events the mapper did not produce as device events skip forwarding but still
                // reach the history below.
                if (nativeEvent is NativeDeviceEvent)
                {
                    NativeDeviceEvent devEvent = (NativeDeviceEvent)nativeEvent;
                    PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(devEvent);

                    // Only add, modify and delete are handled; any other operation falls through
                    // without forwarding.
                    switch (devEvent.Operation)
                    {
                        case EntityOperationType.Add:
                        case EntityOperationType.Modify:
                            {
                                // The populate result is not consulted; the event is forwarded
                                // whether or not matching device data was found.
                                bool populated = TelldusEntityMapper.TryPopulateWithDeviceData((NativeDeviceEvent)nativeEvent, WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices(), WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypes());
                                if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(nativeEvent);
                            }
                            break;
                        // Deletes are forwarded without any device data lookup.
                        case EntityOperationType.Delete:
                            if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(devEvent);
                            break;
                    }
                }

                // The history is a LimitedQueue shared with the other invokers built on the same
                // instance.
                InterceptionHistory.Enqueue(nativeEvent);
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());

            if (LogHelper.DebugLogging) { DateTime finished = DateTime.Now; LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceChangedEvent {0} handled in {1}ms.", invokedAt.Ticks.ToString(CultureInfo.InvariantCulture), (finished - invokedAt).TotalMilliseconds)); }
        }

        /// <summary>
        /// Three seconds, handed to the mapper for device-change events.
        /// </summary>
        private static readonly TimeSpan AddDeviceProcessingDelay = new TimeSpan(0,0,3);
    }
}
