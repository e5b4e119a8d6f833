/*
 * Handles a device event callback. The payload has its null termination removed, plugins are
 * notified, and the entry is converted into a native device event with the forced delay. Under the
 * global lock the event is filled with device and device-type data. If filling succeeds and the
 * timeframe checker reports an identical recent event, processing stops. If filling fails, a
 * raw-event invoker is queued on a thread-pool worker with a rerouted payload, and the unfilled
 * event still goes on to the interceptor, history and queue processor.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Reflection;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus
{
    internal sealed class TelldusDeviceEventInvoker : EventInvoker<NativeDeviceEvent>
    {
        /// <summary>
        /// Only the non-converted timeframe checker is taken, and it may be null.
        /// </summary>
        public TelldusDeviceEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeDeviceEvent> timeframeCheckerNonConvertedDlg) : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg) { }

        public void EventOccurred(TelldusDeviceEventEntry entry)
        {
            DateTime invokedAt = DateTime.Now;
            if(LogHelper.DebugLogging) LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} occurred.", invokedAt.Ticks.ToString(CultureInfo.InvariantCulture)));

            // Cleaned once and reused for the plugin call, the conversion and any rerouted raw
            // payload, so all three see the same string.
            string cleanedData = entry.Data.CleanNullTerminatedString();
            PluginHost.TelldusEvents.OnDeviceEvent(entry.DeviceId, entry.Method, cleanedData);

            NativeDeviceEvent nativeEvent = TelldusEntityMapper.ToNativeEvent(entry.DeviceId, entry.Method, cleanedData, entry.CallbackId, entry.Obj, DateTime.Now);
            // Plain device events get no extra delay, whereas device-change add events use three
            // seconds.
            TelldusEntityMapper.ApplyProcessingDelayCondition(nativeEvent, ForcedEventProcessingDelay, TimeSpan.Zero);
            
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                // The device and device-type lists are read inside the lock, so filling sees the
                // same lists as the rest of this block.
                bool populated = TelldusEntityMapper.TryPopulateWithDeviceData(nativeEvent, WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices(), WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypes());

                // With no timeframe checker supplied the null-coalescing yields false, so no
                // populated event is treated as a duplicate.
                if (populated && (AlreadyInterceptedEqualEventWithinTimeframeNonConverted?.Invoke(nativeEvent) ?? false))
                {
                    // The duplicate path returns before the interceptor, history and queue
                    // processor, so the event is not recorded anywhere.
                    LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", string.Format("Not processed due to tight arrival of identical event."));
                    if (LogHelper.DebugLogging) { DateTime finished = DateTime.Now; LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} handled in {1}ms.", invokedAt.Ticks.ToString(CultureInfo.InvariantCulture), (finished - invokedAt).TotalMilliseconds)); }
                    return;
                }
                else if (!populated)
                {
                    // Reroute
                    LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", string.Format("Internal reroute from DeviceEvent to RawEvent."));
                    // The reroute invoker shares this invoker's history and queue processor but
                    // gets zero delay and null for its other arguments.
                    TelldusRawEventInvoker rerouteInvoker = new TelldusRawEventInvoker(InterceptionHistory, null, QueueProcessor, TimeSpan.Zero, null, null, null);
                    // The raw payload carries the same cleaned string used for the device event.
                    TelldusRawEventEntry evtData = new TelldusRawEventEntry() { CallbackId = entry.CallbackId, Data = string.Format("source:reroute;deviceId:{0};data:{1};method:{2}", entry.DeviceId, cleanedData, entry.Method), Obj = entry.Obj };
                    // The payload built above reads, for device 5,
                    // "source:reroute;deviceId:5;data:" followed by the cleaned data and then
                    // ";method:" with the method value. It is passed as the worker state and cast
                    // back inside the delegate.
                    WaitCallback wc = delegate (object state) { rerouteInvoker.EventOccurred((TelldusRawEventEntry)state); };
                    // Queued rather than called directly, so the raw handling runs on another
                    // thread. If it takes the same global padlock, it waits until this method
                    // releases it.
                    ThreadPool.QueueUserWorkItem(wc, evtData);
                }

                // Reached both by filled, non-duplicate events and by unfilled events already
                // rerouted, so the unfilled event is recorded and forwarded too.
                PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(nativeEvent);
                InterceptionHistory.Enqueue(nativeEvent);
                if (QueueProcessor != null) QueueProcessor.HandleInterceptedEvent(nativeEvent);
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());

            if (LogHelper.DebugLogging) { DateTime finished = DateTime.Now; LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent {0} handled in {1}ms.", invokedAt.Ticks.ToString(CultureInfo.InvariantCulture), (finished - invokedAt).TotalMilliseconds)); }
        }
    }
}
