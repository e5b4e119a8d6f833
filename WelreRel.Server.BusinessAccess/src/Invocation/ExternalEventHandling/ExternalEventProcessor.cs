/*
 * Buffers device, raw and sensor events intercepted from outside sources in an in-memory queue,
 * then applies them to stored devices and data sources when ProcessQueue runs.
 * HandleInterceptedEvent dispatches by runtime type and source string. A device modify or
 * state-change event may be folded into an earlier queued add or modify event for the same native
 * ID instead of being queued. Each queued event can carry a condition, a child count or a point in
 * time, which AllowedToProcess checks before ProcessQueue hands the event to ProcessEntry. Device
 * events whose stored device already matches what they report are treated as bouncing and skipped.
 * All queue access goes through the lock exposed by Lock, and EventEnqueued subscribers run while
 * it is held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Monitoring;

namespace WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling
{
    public sealed class ExternalEventProcessor : IExternalEventProcessor
    {
        /// <summary>
        /// Used only as a label in the lock-taken and lock-released log lines; the actual monitor
        /// is _lock.
        /// </summary>
        private const string LockName = "DatabaseLock";
        private readonly DeviceAccess.DeviceEntity _deviceAccess;
        private readonly EventQueueAccess.DeviceEventEntity _deviceEventAccess;
        private readonly DataCollection.DataSourceAccess.DataSourceEntity _dataSourceAccess;
        private readonly DataCollection.DataSourceAccess.DataSourceValueEntity _dataSourceValueAccess;

        /// <summary>
        /// Lightweight instances that carry only an ID. They are compared by ID against a device's
        /// current state and passed by ID when an action is performed, so no other fields are
        /// needed.
        /// </summary>
        private static readonly DeviceState DeviceStateOff = new DeviceState { ID = IdConstants.DeviceStateOffId, IsLightweight = true };
        private static readonly DeviceState DeviceStateOn = new DeviceState { ID = IdConstants.DeviceStateOnId, IsLightweight = true };
        private static readonly DeviceAction DeviceActionOff = new DeviceAction { ID = IdConstants.DeviceActionTurnOffId, IsLightweight = true };
        private static readonly DeviceAction DeviceActionOn = new DeviceAction { ID = IdConstants.DeviceActionTurnOnId, IsLightweight = true };
        private static readonly DeviceMode DeviceModeSemiAuto = new DeviceMode { ID = IdConstants.DeviceModeSemiAutoId, IsLightweight = true };

        public event EventHandler<ProcessingQueueEventArgs> EventEnqueued;

        /// <summary>
        /// Holds events in arrival order. Parent lookup takes the first match, so that order
        /// decides which queued event gets the children. Forty is only the starting capacity.
        /// </summary>
        private readonly List<NativeEntityEvent> _queue = new List<NativeEntityEvent>(40);
        private readonly object _lock = new object();

        public ExternalEventProcessor(DeviceAccess.DeviceEntity deviceAccess, EventQueueAccess.DeviceEventEntity deviceEventAccess, DataCollection.DataSourceAccess.DataSourceEntity dataSourceAccess, DataCollection.DataSourceAccess.DataSourceValueEntity dataSourceValueAccess)
        {
            _deviceAccess = deviceAccess;
            _deviceEventAccess = deviceEventAccess;
            _dataSourceAccess = dataSourceAccess;
            _dataSourceValueAccess = dataSourceValueAccess;
        }

        /// <summary>
        /// Exposes the queue's monitor so outside code can hold the same lock as the enqueue and
        /// process paths.
        /// </summary>
        public object Lock
        {
            get { return _lock; }
        }

        /// <summary>
        /// Checks run in device, raw, sensor order. A null argument fails every type test and
        /// reaches the throw, where evt.GetType() raises NullReferenceException. The return value
        /// is the queue length after enqueueing, which does not grow when a device event was
        /// attached as a child.
        /// </summary>
        public int HandleInterceptedEvent(NativeEntityEvent evt)
        {
            if (evt is NativeDeviceEvent)
                return HandleInterceptedEvent((NativeDeviceEvent)evt);
            else if (evt is NativeRawEvent)
                return HandleInterceptedEvent((NativeRawEvent)evt);
            else if (evt is NativeSensorEvent)
                return HandleInterceptedEvent((NativeSensorEvent)evt);
            else
                throw new NotSupportedException(string.Format("Event of type {0} is not supported.", evt.GetType().Name));
        }

        private int HandleInterceptedEvent(NativeDeviceEvent evt)
        {
            // The lock-taken line is written before the monitor is actually acquired, and the
            // release line is written in finally after it is exited. Any wait for the lock
            // therefore falls between the two entries.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
            try
            {
                lock (Lock)
                {
                    // Device events are accepted from this one source only. Any other source
                    // throws NotSupportedException inside the lock, and finally still logs the
                    // release.
                    if ("TelldusAPI".Equals(evt.Source))
                    {
                        EnqueueTelldusApiEvent(evt);
                        return _queue.Count;
                    }
                    else
                    {
                        throw new NotSupportedException(string.Format("Event from source {0} is not supported.", evt.Source));
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        private int HandleInterceptedEvent(NativeSensorEvent evt)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
            try
            {
                lock (Lock)
                {
                    if ("TelldusAPI".Equals(evt.Source))
                    {
                        EnqueueTelldusApiEvent(evt);
                        return _queue.Count;
                    }
                    else
                    {
                        throw new NotSupportedException(string.Format("Event from source {0} is not supported.", evt.Source));
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        private int HandleInterceptedEvent(NativeRawEvent evt)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
            try
            {
                lock (Lock)
                {
                    // Raw events are the only type that accepts a second source. Both branches
                    // append the event unconditionally.
                    if ("TelldusAPI".Equals(evt.Source))
                    {
                        EnqueueTelldusApiEvent(evt);
                        return _queue.Count;
                    }
                    else if("RFXCom".Equals(evt.Source))
                    {
                        EnqueueRFXComEvent(evt);
                        return _queue.Count;
                    }
                    else
                        throw new NotSupportedException(string.Format("Event from source {0} is not supported.", evt.Source));
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        public int QueueLength
        {
            get
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (Lock)
                    {
                        return _queue.Count;
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }
        }

        /// <summary>
        /// An empty queue answers false without taking the lock. Otherwise each event's condition
        /// is evaluated under the lock. Time-based conditions can turn true with no change to the
        /// queue, so repeated reads may differ.
        /// </summary>
        public bool QueueRequiresProcessing
        {
            get
            {
                if (_queue.Count == 0)
                    return false;
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                try
                {
                    lock (Lock)
                    {
                        return _queue.Where(evt => AllowedToProcess(evt)).Any();
                    }
                }
                finally
                {
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                }
            }
        }

        /// <summary>
        /// An event with no condition type, or with a null or empty value, is always processable. A
        /// condition value that fails to parse throws, and that exception propagates out of
        /// QueueRequiresProcessing and ProcessQueue.
        /// </summary>
        private bool AllowedToProcess(NativeEntityEvent evt)
        {
            bool allowedToProcess;
            if (evt.ProcessingConditionType == EventProcessingConditionType.None || string.IsNullOrEmpty(evt.ProcessingConditionValue))
                allowedToProcess = true;
            else
                switch (evt.ProcessingConditionType)
                {
                    // The value is a minimum child count. With "3", an event that has gathered two
                    // children waits and one that has three or more passes; null Children counts
                    // as none.
                    case EventProcessingConditionType.ChildCountReached:
                        int expectedOccurences = int.Parse(evt.ProcessingConditionValue);
                        allowedToProcess = evt.Children != null && evt.Children.Count >= expectedOccurences;
                        break;
                    case EventProcessingConditionType.PointInTimeReached:
                        // The value is local-time ticks written at enqueue. A Modify stamped at
                        // enqueue time plus 2 s passes only once DateTime.Now is strictly later
                        // than that instant.
                        DateTime triggerPoint = new DateTime(long.Parse(evt.ProcessingConditionValue));
                        DateTime now = DateTime.Now;
                        allowedToProcess = now > triggerPoint;
                        break;
                    default:
                        throw new NotSupportedException(string.Format("Processing condition type {0} is not supported.", evt.ProcessingConditionType));
                }
            return allowedToProcess;
        }

        /// <summary>
        /// The delegate is copied to a local so the null check and the call see the same subscriber
        /// list.
        /// </summary>
        private void FireEventEnqueued(NativeEntityEvent evt)
        {
            if (EventEnqueued != null)
            {
                var handler = EventEnqueued;
                if (handler != null) handler(this, new ProcessingQueueEventArgs(evt, ProcessingQueueStatus.Enqueued));
            }
        }

        /// <summary>
        /// Processed notifications are raised through the EventEnqueued event as well, told apart
        /// from enqueue notifications only by ProcessingQueueStatus.
        /// </summary>
        private void FireEventProcessed(NativeEntityEvent evt)
        {
            if (EventEnqueued != null)
            {
                var handler = EventEnqueued;
                if (handler != null) handler(this, new ProcessingQueueEventArgs(evt, ProcessingQueueStatus.Processed));
            }
        }

        private void EnqueueTelldusApiEvent(NativeEntityEvent evt)
        {
            if (evt is NativeDeviceEvent)
                EnqueueTelldusApiEvent((NativeDeviceEvent) evt);
            else if (evt is NativeRawEvent)
                EnqueueTelldusApiEvent((NativeRawEvent) evt);
            // The three event types are distinct, so each event matches exactly one of these
            // overloads.
            if (evt is NativeSensorEvent)
                EnqueueTelldusApiEvent((NativeSensorEvent)evt);
        }

        private void EnqueueTelldusApiEvent(NativeSensorEvent evt)
        {
            _queue.Add(evt);
            FireEventEnqueued(evt);
        }

        private void EnqueueTelldusApiEvent(NativeRawEvent evt)
        {
            _queue.Add(evt);
            FireEventEnqueued(evt);
        }

        private void EnqueueRFXComEvent(NativeRawEvent evt)
        {
            _queue.Add(evt);
            FireEventEnqueued(evt);
        }

        /// <summary>
        /// Add and Delete events are always queued on their own and never attached as children.
        /// Modify and StateChange events for a known device first look for a queued parent with the
        /// same native ID and source.
        /// </summary>
        private void EnqueueTelldusApiEvent(NativeDeviceEvent evt)
        {
            switch (evt.Operation)
            {
                case EntityOperationType.Add:
                case EntityOperationType.Delete:
                    _queue.Add(evt);
                    FireEventEnqueued(evt);
                    break;
                case EntityOperationType.Modify:
                case EntityOperationType.StateChange:
                    if (evt.ExistingDevice)
                    {
                        // The lookup key is the attached Device's native ID, not the event's own
                        // NativeID field.
                        List<NativeDeviceEvent> candidates = GetTelldusApiParentCandidates(evt.Device.NativeID, evt.Source);
                        if (candidates.Count > 0)
                        {
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("Found {0} parent candidates for {1}.", candidates.Count, evt));
                            }
                            // The child goes to the earliest candidate in queue order. The child
                            // itself is not queued and raises no Enqueued notification, so it is
                            // handled only through its parent.
                            if(candidates[0].Children == null)
                                candidates[0].Children = new List<NativeEntityEvent>(2);

                            candidates[0].Children.Add(evt);
                        }
                        else
                        {
                            // A Modify with no parent waits two seconds, so Modify and StateChange
                            // events that follow within that window attach to it as children. A
                            // StateChange with no parent is queued with no condition and becomes
                            // processable at once.
                            if (evt.Operation == EntityOperationType.Modify)
                            {
                                evt.ProcessingConditionType = EventProcessingConditionType.PointInTimeReached;
                                evt.ProcessingConditionValue = DateTime.Now.AddSeconds(2).Ticks.ToString(CultureInfo.InvariantCulture);
                            }
                            _queue.Add(evt);
                            FireEventEnqueued(evt);
                        }
                    }
                    else
                    {
                        // Events for a device not in the system skip parent lookup and are queued
                        // as they are.
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("Intercepted an event from a device not in the system."));
                        }
                        _queue.Add(evt);
                        FireEventEnqueued(evt);
                    }
                    break;
                default:
                    throw new NotSupportedException(string.Format("Event with operation {0} is not supported.", evt.Operation));
            }
        }

        /// <summary>
        /// Add events take priority. Modify events are searched only when no queued Add exists for
        /// the native ID. StateChange events are never returned, so they never serve as parents.
        /// </summary>
        private List<NativeDeviceEvent> GetTelldusApiParentCandidates(string nativeId, string source)
        {
            List<NativeDeviceEvent> candidates;
            candidates =
                _queue.Where(
                    evt => evt is NativeDeviceEvent && ((NativeDeviceEvent) evt).Operation == EntityOperationType.Add && source.Equals(evt.Source) && nativeId.Equals(((NativeDeviceEvent) evt).NativeID))
                        .Select(evt => (NativeDeviceEvent) evt)
                        .ToList();
            if (candidates.Count == 0)
            {
                candidates =
                    _queue.Where(
                        evt => evt is NativeDeviceEvent && ((NativeDeviceEvent) evt).Operation == EntityOperationType.Modify && source.Equals(evt.Source) && nativeId.Equals(((NativeDeviceEvent) evt).NativeID))
                            .Select(evt => (NativeDeviceEvent) evt)
                            .ToList();
            }
            return candidates;
        }

        /// <summary>
        /// Takes the global padlock first and this instance's lock second. Any other code path that
        /// needs both must take them in the same order.
        /// </summary>
        public void ProcessQueue()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (Lock)
                {
                    // ToList takes a snapshot, so removing entries inside the loop never alters
                    // the sequence being enumerated. Events whose condition fails stay queued for
                    // a later pass.
                    var processable = _queue.Where(evt => AllowedToProcess(evt)).ToList();
                    foreach (NativeEntityEvent evt in processable)
                    {
                        // If ProcessEntry throws, that event still leaves the queue, but the ones
                        // after it are not processed in this pass. The next call takes them.
                        try
                        {
                            ProcessEntry(evt);
                        }
                        finally
                        {
                            _queue.Remove(evt);
                        }
                        // Runs only when ProcessEntry returned normally. An event whose processing
                        // threw is removed but raises no Processed notification.
                        FireEventProcessed(evt);
                    }
                }
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// Types are tested in device, sensor, raw order. An unknown type is logged as a warning
        /// rather than thrown, so it is still removed from the queue silently.
        /// </summary>
        private void ProcessEntry(NativeEntityEvent entry)
        {
            if (entry is NativeDeviceEvent)
                ProcessEntry((NativeDeviceEvent) entry);
            else if(entry is NativeSensorEvent)
                ProcessEntry((NativeSensorEvent)entry);
            else if (entry is NativeRawEvent)
                ProcessEntry((NativeRawEvent)entry);
            else
                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Unsupported type {0} to process.", entry.GetType().FullName));
        }

        private void ProcessEntry(NativeDeviceEvent entry)
        {
            // An operation outside these four does nothing here; enqueueing already rejects
            // unknown operations. Only state changes are mapped to data sources, and the mapping
            // happens before the bounce check, so a bouncing state change still reaches the
            // mapper.
            switch (entry.Operation)
            {
                case EntityOperationType.Add:
                    ProcessAddEvent(entry);
                    break;
                case EntityOperationType.Delete:
                    ProcessDeleteEvent(entry);
                    break;
                case EntityOperationType.Modify:
                    ProcessModifyEvent(entry);
                    break;
                case EntityOperationType.StateChange:
                    EventDataSourceMapper.Map(entry, _dataSourceAccess, _dataSourceValueAccess);
                    ProcessStateChangeEvent(entry);
                    break;
            }
        }

        private void ProcessEntry(NativeRawEvent entry)
        {
            EventDataSourceMapper.Map(entry, _dataSourceAccess, _dataSourceValueAccess);
        }

        private void ProcessEntry(NativeSensorEvent entry)
        {
            EventDataSourceMapper.Map(entry, _dataSourceAccess, _dataSourceValueAccess);
        }

        private void ProcessStateChangeEvent(NativeDeviceEvent entry)
        {
            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Invocation", "Processing StateChange event chain");
            }

            // A missing device or a bouncing event ends processing quietly. A state change with no
            // featured event is not bouncing, so it reaches the throw below.
            Device matchingDevice = GetMatchingDevice(entry);
            if (matchingDevice == null) return;
            if (IsBouncingEvent(entry, matchingDevice)) return;

            int? featuredDimLevel = entry.FeaturedDimLevel;
            DeviceFeature? featuredEvent = entry.FeaturedEvent;
            if (!featuredEvent.HasValue)
                throw new NullReferenceException("Attempted to process a state change event with a featured event that was null.");

            DeviceAction targetAction = GetTargetAction(featuredEvent.Value);
            // The device is addressed by its stored ID, not its native ID. Dim events carry their
            // level through featuredDimLevel with the On action.
            _deviceEventAccess.PerformActionByDeviceId(matchingDevice.ID, true, targetAction.ID, featuredDimLevel, false, false, ActionMetadata.Notification);
        }

        private void ProcessModifyEvent(NativeDeviceEvent entry)
        {
            Device deviceFromPlatformStore;

            // The bounce check also fetches the platform-store copy of the device, and that copy
            // is the source of the properties transferred below.
            Device matchingDevice = GetMatchingDevice(entry);
            if (matchingDevice == null) return;
            if (IsBouncingModifyEvent(entry, matchingDevice, out deviceFromPlatformStore)) return;

            TransferDeviceProperties(deviceFromPlatformStore, matchingDevice);
            _deviceAccess.SaveDevice(matchingDevice, false);
        }

        /// <summary>
        /// Only name, device code and type are copied from the platform-store device. Every other
        /// field on the stored device keeps its value.
        /// </summary>
        private void TransferDeviceProperties(Device src, Device tgt)
        {
            tgt.Name = src.Name;
            tgt.DeviceCode = src.DeviceCode;
            tgt.Type = src.Type;
        }

        private void ProcessDeleteEvent(NativeDeviceEvent entry)
        {
            Device matchingDevice = GetMatchingDevice(entry);
            if (matchingDevice == null) return;

            // Do not delete devices out of the system, because it might be deleted in a sync state
            matchingDevice.Enabled = false;
            _deviceAccess.SaveDevice(matchingDevice, false);
        }

        private void ProcessAddEvent(NativeDeviceEvent entry)
        {
            // An Add is bouncing when a device with the same native ID is already stored, and it
            // is then ignored.
            if (IsBouncingEvent(entry))
            {
                return;
            }
            try
            {
                RegistryAccess registryAccess = new RegistryAccess();
                // Uses the event's own NativeID, with no fallback to the attached Device. A value
                // that is not an integer throws from Int32.Parse, outside the
                // NotSupportedException catch, and so reaches ProcessQueue.
                Device dev = registryAccess.CreateDeviceFromPlatformStore(Int32.Parse(entry.NativeID));
                // Groups and unsupported devices from the platform store are not saved, and
                // nothing is logged for them.
                if (dev != null && !dev.IsGroup() && !dev.IsUnsupported())
                {
                    _deviceAccess.SaveDevice(dev, false);
                }
            }
            catch (NotSupportedException nse)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to create device from platform store when added by external source. Error: {0}", LogHelper.BuildExceptionString(nse)));
            }
        }

        /// <summary>
        /// Dim events map to On, which carries their dim level. RGB maps to On and Thermostat to
        /// Off. The warning passes through AllowanceBag, so repeats are throttled rather than
        /// logged for every event.
        /// </summary>
        private DeviceAction GetTargetAction(DeviceFeature deviceFeature)
        {
            switch (deviceFeature)
            {
                case DeviceFeature.TurnOn:
                case DeviceFeature.Dim:
                case DeviceFeature.DimPercent:
                case DeviceFeature.RGB:
                    if (deviceFeature == DeviceFeature.RGB)
                    {
                        // The allowance is keyed by the DeviceFeature type, so RGB and Thermostat
                        // warnings share one allowance and one can suppress the other.
                        if (LogHelper.AllowanceBag.AllowedToLog(typeof(DeviceFeature)))
                        {
                            LogHelper.AllowanceBag.SignalizeLogged(typeof(DeviceFeature));
                            LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Translating {0} to {1} due to not fully implemented feature.", deviceFeature, DeviceFeature.TurnOn));
                        }
                    }
                    return DeviceActionOn;
                case DeviceFeature.TurnOff:
                case DeviceFeature.Thermostat:
                    if (deviceFeature == DeviceFeature.Thermostat)
                    {
                        if (LogHelper.AllowanceBag.AllowedToLog(typeof(DeviceFeature)))
                        {
                            LogHelper.AllowanceBag.SignalizeLogged(typeof (DeviceFeature));
                            LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Translating {0} to {1} due to not fully implemented feature.", deviceFeature, DeviceFeature.TurnOff));
                        }
                    }
                    return DeviceActionOff;
                // Any other feature maps to Off.
                default:
                    return DeviceActionOff;
            }
        }

        /// <summary>
        /// Loads every device on each call and takes the first whose NativeID matches. An empty
        /// native ID returns null without logging; an unmatched one logs a warning.
        /// </summary>
        private Device GetMatchingDevice(NativeDeviceEvent entry)
        {
            string nativeId = GetNativeIdFromEvent(entry);
            if (string.IsNullOrEmpty(nativeId))
                return null;
            Device[] devices = _deviceAccess.GetDevices();
            Device matchingDevice = devices.FirstOrDefault(dev => nativeId.Equals(dev.NativeID));
            if (matchingDevice == null)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", "Intercepted an event not originating from a device stored in WelreRel.");
            }
            return matchingDevice;
        }

        /// <summary>
        /// Valid only for Add events. Any other operation throws, which keeps it separate from the
        /// two-argument overload used for modify and state-change events.
        /// </summary>
        private bool IsBouncingEvent(NativeDeviceEvent entry)
        {
            if(entry.Operation != EntityOperationType.Add)
                throw new NotSupportedException(string.Format("Does not support checking of bouncing event for operation of type {0}.", entry.Operation));

            string nativeId = GetNativeIdFromEvent(entry);
            if (string.IsNullOrEmpty(nativeId))
                return false;

            Device device = _deviceAccess.GetDevices().FirstOrDefault(d => nativeId.Equals(d.NativeID));
            if (device != null)
                return true;
            return false;
        }

        private DeviceState GetTargetState(DeviceFeature featuredEvent)
        {
            switch (featuredEvent)
            {
                case DeviceFeature.Dim:
                case DeviceFeature.DimPercent:
                case DeviceFeature.Bell:
                case DeviceFeature.TurnOn:
                    return DeviceStateOn;
                case DeviceFeature.TurnOff:
                case DeviceFeature.Stop:
                    return DeviceStateOff;
                default:
                    throw new NotSupportedException(string.Format("Event of type {0} is not supported.", featuredEvent));
            }
        }

        /// <summary>
        /// Prefers the event's NativeID and falls back to the attached Device. For example, "" with
        /// Device.NativeID "7" gives "7"; an empty ID and a null Device give null.
        /// </summary>
        private string GetNativeIdFromEvent(NativeDeviceEvent evt)
        {
            return (string.IsNullOrEmpty(evt.NativeID)) ? evt.Device == null ? null : evt.Device.NativeID : evt.NativeID;
        }

        private bool IsBouncingEvent(NativeDeviceEvent entry, Device device)
        {
            switch (entry.Operation)
            {
                case EntityOperationType.StateChange:
                    return IsBouncingStateChangeEvent(entry, device);
                case EntityOperationType.Modify:
                    Device deviceFromPlatformStore;
                    return IsBouncingModifyEvent(entry, device, out deviceFromPlatformStore);
                default:
                    throw new NotSupportedException(string.Format("Entry with operation type {0} is not supported.", entry.Operation));
            }
        }

        private bool IsBouncingModifyEvent(NativeDeviceEvent entry, Device device, out Device deviceFromPlatformStore)
        {
            // The platform-store copy is fetched before the group and unsupported checks, so a
            // device missing from the store throws even if it would otherwise count as bouncing.
            deviceFromPlatformStore = WelreRel.Server.BusinessAccess.BusinessInstances.Registry.CreateDeviceFromPlatformStore(Int32.Parse(device.NativeID));

            if (deviceFromPlatformStore == null)
            {
                LogHelper.Logger.LogError("BusinessAccess - Monitoring/Enqueueing", "A device was being created from the platform store, but the expected device only exists in WelreRel - not in the actual store. There might be a synchronization problem between WelreRel and the native platform store.");
                throw new InvalidOperationException("A device was being created from the platform store, but the expected device only exists in WelreRel - not in the actual store. There might be a synchronization problem between WelreRel and the native platform store.");
            }

            // Groups and unsupported devices always count as bouncing, so modify events never
            // change them. Otherwise any difference in name, code or type ID means the event
            // carries real changes.
            if (device.IsGroup() || device.IsUnsupported()) return true;
            if (!device.Name.Equals(deviceFromPlatformStore.Name)) return false;
            if (!device.DeviceCode.Equals(deviceFromPlatformStore.DeviceCode)) return false;
            if (device.Type.ID != deviceFromPlatformStore.Type.ID) return false;

            return true;
        }

        private bool IsBouncingStateChangeEvent(NativeDeviceEvent entry, Device device)
        {
            if (!entry.FeaturedEvent.HasValue)
            {
                return false;
            }
            switch (entry.FeaturedEvent.Value)
            {
                case DeviceFeature.TurnOn:
                    // A TurnOn for a device already On bounces unless a known dim level other than
                    // 100 is stored. For example, On at 40 followed by TurnOn is not bouncing, so
                    // On is applied again.
                    if (device.CurrentState.ID == DeviceStateOn.ID)
                    {
                        if (device.CurrentDimLevel.HasValue && device.CurrentDimLevel.Value != 100)
                            return false;
                        return true;
                    }
                    else
                    {
                        // Only dimmers that lack DimPercent get the time-window check. A plain
                        // on/off device in the other state is never bouncing.
                        if (device.Features.Contains(DeviceFeature.Dim)
                            && !device.Features.Contains(DeviceFeature.DimPercent))
                        {
                            return IsBouncingStateChangeEventForNonAbsoluteDimmerDevice(entry, device);
                        }
                        return false;
                    }
                case DeviceFeature.TurnOff:
                    if (device.CurrentState.ID == DeviceStateOff.ID)
                    {
                        return true;
                    }
                    else
                    {
                        if (device.Features.Contains(DeviceFeature.Dim)
                            && !device.Features.Contains(DeviceFeature.DimPercent))
                        {
                            return IsBouncingStateChangeEventForNonAbsoluteDimmerDevice(entry, device);
                        }
                        return false;
                    }
                // Bouncing only when the device is On with a known level equal to the event's
                // level: stored 60 and event 60 bounce, event 80 does not. A missing event level
                // throws only after both device checks pass.
                case DeviceFeature.DimPercent:
                    if (device.CurrentState.ID != DeviceStateOn.ID)
                        return false;
                    if (!device.CurrentDimLevel.HasValue)
                        return false;
                    if(!entry.FeaturedDimLevel.HasValue)
                        throw new NullReferenceException("FeaturedDimLevel is null");
                    return device.CurrentDimLevel.Value == entry.FeaturedDimLevel.Value;
                // Plain Dim and every other feature are logged and treated as not bouncing, so
                // they go on to perform an action.
                default:
                    LogHelper.Logger.LogStatus("BusinessAccess - Monitoring/Enqueueing", string.Format("Does not support feature {0}.", entry.FeaturedEvent.Value));
                    return false;
            }
        }

        /// <summary>
        /// Looks at intercepted events from the last two seconds whose attached Device has this
        /// device's stored ID. With none, the answer is false. TurnOn is never bouncing, so for
        /// TurnOn the result is always false.
        /// </summary>
        private bool IsBouncingStateChangeEventForNonAbsoluteDimmerDevice(NativeDeviceEvent entry, Device device)
        {
            var concurrentEvents =
                Monitoring.ExternalEventMonitoring.Instance.GetHistoricInterceptedEventsNewerThan(DateTime.Now.AddSeconds(-2))
                    .Where(e => e is NativeDeviceEvent && ((NativeDeviceEvent) e).Device != null && ((NativeDeviceEvent) e).Device.ID == device.ID).ToList();
            if (!concurrentEvents.Any())
                return false;

            if (!entry.FeaturedEvent.HasValue)
                return false;

            switch (entry.FeaturedEvent.Value)
            {
                case DeviceFeature.TurnOn:
                    return false;
                case DeviceFeature.TurnOff:
                    // The state test does not depend on e. With the device On, a TurnOff bounces
                    // only when no other recent TurnOff exists: just this event gives true, while
                    // one more TurnOff within two seconds gives false and Off is applied. A device
                    // in neither On nor Off always gives true.
                    return !concurrentEvents.Any(
                        e => !ReferenceEquals(e, entry)
                             && ((NativeDeviceEvent) e).FeaturedEvent.HasValue
                             && ((NativeDeviceEvent) e).FeaturedEvent.Value == DeviceFeature.TurnOff
                             && device.CurrentState.ID == DeviceStateOn.ID);
                default:
                    return false;
            }
        }
    }
}
