#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using static WelreRel.Server.BusinessAccess.DeviceAccess;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;
using static WelreRel.Server.BusinessAccess.LogAccess;
using WelreRel.Server.BusinessAccess.PlatformStore;
using WelreRel.Server.BusinessAccess.Plugins;

#endregion

namespace WelreRel.Server.BusinessAccess.Invocation
{
    /// <summary>
    /// Contains the business rules for accessing and manipulating the internal execution queue.
    /// The business rules ensures that each enqueued action is performed first-in-first-out as
    /// well as doing it in a multithread safe manner.
    /// It is also this class that handles the "state locking" occurring when
    /// performing an action that has state locking enabled.
    /// </summary>
    [SuppressMessage("Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes", Justification = "Only available inside this application")]
    public sealed class ExecutionQueueAccess
    {
        #region Events

        /// <summary>
        /// Occurs when when a platform state failure has occured when the invocation of
        /// executed tasks is performed. This will typically occur when there is no
        /// connection to the node on which the tasks should be performed.
        /// </summary>
        public event PostponeInvocationRequestHandler PostponeInvocationRequested;

        #endregion

        #region Class Members

        /// <summary>
        /// Represents the default nr ms to wait after action execution. Value is 100 ms.
        /// </summary>
        private const Int32 DefaultValuePostTransmissionDelay = 100;

        /// <summary>
        /// Contains a cached value of the configured PostTransmissionDelay setting.
        /// </summary>
        private Int32 _postTransmissionDelay = -1;

        /// <summary>
        /// Contains a reference to the invocation engine.
        /// </summary>
        private readonly InvocationEngine _engine = new InvocationEngine();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionQueueAccess"/> class.
        /// </summary>
        public ExecutionQueueAccess()
        {
            // Hook into us should sync settings.
            WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.EntitySaved += SystemSetting_EntitySaved;

            // Hook ourselves to handle invocation postpone requests.
            this.PostponeInvocationRequested += LockHelper.InvocationPostponeRequested;
        }

        #endregion

        #region Accessors

        /// <summary>
        /// Gets the invocation engine.
        /// </summary>
        /// <value>The engine.</value>
        private InvocationEngine Engine
        {
            get { return _engine; }
        }

        /// <summary>
        /// Lazily cached copy of the "PostTransmissionDelay" setting; -1 marks "not yet read", so
        /// any value read from the setting replaces it. Saving the setting refreshes the cache
        /// through SystemSetting_EntitySaved, so the store is read at most once unless the setting
        /// changes.
        /// </summary>
        private Int32 PostTransmissionDelay
        {
            get
            {
                // The check sits outside the lock, so two threads can both see -1 and both read
                // the setting. Both then write the same parsed value, so the extra read only costs
                // time.
                if (_postTransmissionDelay == -1)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                    // The setting store is read under the global padlock, the same lock
                    // DequeueAndExecuteSingle holds while it reads device data.
                    lock (LockHelper.GlobalPadlock)
                    {
                        SystemSetting setting = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("PostTransmissionDelay");
                        // An unparsable value or a missing setting gives
                        // DefaultValuePostTransmissionDelay (100 ms), not -1, so after this the
                        // cache is always filled.
                        _postTransmissionDelay = GetPostTransmissionDelayFromSetting(setting);
                    }

                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }

                return _postTransmissionDelay;
            }
        }

        #endregion

        #region Business Logic

        /// <summary>
        /// Enqueues the specified collection of actions to the end of the execution queue.
        /// </summary>
        /// <param name="entries">The collection of actions to be enqueued.</param>
        public void Enqueue(List<DeviceActionEntry> entries)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");

            // The lock covers the whole batch, so the entries of one call sit next to each other
            // in the queue, in list order, and no single Enqueue or dequeue can slip between them.
            lock (LockHelper.ExecutionQueuePadLock)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    // A disabled device only produces a warning here. The entry is still queued,
                    // and DequeueAndExecuteSingle checks the device's latest enabled state when it
                    // runs the entry.
                    if (entries[i].Device.Enabled == false)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("An attempt was made to enqueue events for the device with id {0} and native id {1} but the device is not enabled. Event will not be enqueued.", entries[i].Device.ID, entries[i].Device.NativeID ?? "<N/A>"));
                    }

                    ExecutionQueue.Enqueue(entries[i]);

                    Int32 queueCount = ExecutionQueue.Count;
                    // Each threshold is logged only when the count equals it exactly. A queue that
                    // grows from 49 to 51 in this loop still logs 50, because the count is checked
                    // after every single entry.
                    if (queueCount == 50)
                    {
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", "The execution queue has reached a queue of 50 queued events.");
                    }
                    else if (queueCount == 75)
                    {
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", "The execution queue has reached a queue of 75 queued events.");
                    }
                    else if (queueCount == 100)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "The execution queue has reached a queue of 100 queued events.");
                    }
                }
            }

            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
        }

        /// <summary>
        /// Enqueues the specified action to the end of the execution queue.
        /// </summary>
        /// <param name="entry">The action to be enqueued.</param>
        public void Enqueue(DeviceActionEntry entry)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");

            // Same queue lock as the batch overload and the dequeue, so queue order matches the
            // order in which callers get the lock.
            lock (LockHelper.ExecutionQueuePadLock)
            {
                // The device that the action will be executed on could be disabled.
                // If so, we should write that to event log. It's a warning because
                // this will not cause a crash.
                if (entry.Device.Enabled == false)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("An attempt was made to enqueue events for the device with id {0} and native id {1} but the device is not enabled. Event will not be enqueued.", entry.Device.ID, entry.Device.NativeID ?? "<N/A>"));
                }

                ExecutionQueue.Enqueue(entry);

                Int32 queueCount = ExecutionQueue.Count;
                // As in the batch overload, each of 50, 75 and 100 is logged only on an exact
                // match, once for every time the count passes through it.
                if (queueCount == 50)
                {
                    LogHelper.Logger.LogStatus("BusinessAccess - Invocation", "The execution queue has reached a queue of 50 queued events.");
                }
                else if (queueCount == 75)
                {
                    LogHelper.Logger.LogStatus("BusinessAccess - Invocation", "The execution queue has reached a queue of 75 queued events.");
                }
                else if (queueCount == 100)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "The execution queue has reached a queue of 100 queued events.");
                }
            }

            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
        }

        /// <summary>
        /// Dequeues the next action in the execution queue and performs the action on the device for
        /// which the action is defined.
        /// The device states will also be maintained.
        /// </summary>
        /// <param name="access">Reference to device access instance. Caller should explicitly have
        /// acquired a lock.</param>
        public void DequeueAndExecuteSingle(ref DeviceEntity access)
        {
            // Use a flag to avoid skipping lock release upon return.
            Boolean successfullyDequeued = false;

            Boolean isStateLocking = false;
            TimeSpan stateLockPeriod = TimeSpan.MinValue;
            Int32 deviceId = -1;
            Int32 resultingStateId = -1;

            Device device = null;
            DeviceAction action = null;
            DeviceState currentState = null;
            Nullable<Int32> currentDimLevel = null;

            Nullable<DeviceActionEntry> entry = null;
            Nullable<Int32> dimLevel = null;

            // Dequeue...
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");

            // Only the dequeue and the copying happen under the queue lock. The slow work (device
            // lookup, hardware call, delay) runs after it is released, so Enqueue is not blocked
            // meanwhile.
            lock (LockHelper.ExecutionQueuePadLock)
            {
                Int32 queueCount = ExecutionQueue.Count;
                // With an empty queue, successfullyDequeued stays false and the method returns
                // without doing anything.
                if (queueCount > 0)
                {
                    if (LogHelper.DebugLogging == true)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Invocation", String.Format("Dequeuing from execution queue with {0} actions in queue prior to execution.", ExecutionQueue.Count));
                    }

                    entry = ExecutionQueue.Dequeue();

                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "Device");

                    // The device lock is taken inside the queue lock. Any other code that takes
                    // both must use the same order, or it can deadlock with this method.
                    lock (entry.Value.Device)
                    {
                        device = entry.Value.Device;
                        action = entry.Value.Action;
                        isStateLocking = entry.Value.IsStateLocking;
                        stateLockPeriod = entry.Value.StateLockPeriod;
                        deviceId = entry.Value.Device.ID;
                        resultingStateId = entry.Value.Action.ResultingState.ID;
                        dimLevel = entry.Value.DimLevel;

                        successfullyDequeued = true;
                    }

                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "Device");

                    if (ExecutionQueue.Count == 0)
                    {
                        if (LogHelper.DebugLogging == true)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Invocation", "All events dequeued from queue.");
                        }
                    }
                }
            }

            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");

            if (successfullyDequeued == true && action != null)
            {
                Boolean deviceDeleted = false;
                Boolean deviceEnabledStatus = false;
                Device latestVersionOfDevice = null;

                // Execute...
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                // The device is fetched again through the caller's access instance, because the
                // copy held by the entry can be out of date after it was queued. A null result
                // means the device no longer exists.
                lock (LockHelper.GlobalPadlock)
                {
                    latestVersionOfDevice = access.GetDeviceById(device.ID);

                    if (latestVersionOfDevice != null)
                    {
                        deviceEnabledStatus = latestVersionOfDevice.Enabled;
                    }
                    else
                    {
                        deviceDeleted = true;
                    }

                    if (deviceDeleted == false)
                    {
                        // A device without a mode throws here, while the global padlock is held.
                        // The lock statement releases the lock, but the entry is already gone from
                        // the queue, so it is lost.
                        if (latestVersionOfDevice.Mode == null)
                        {
                            throw new InvalidOperationException("Mode of device cannot be null.");
                        }

                        // These two modes will ignore all normal control and assume it control
                        // over the device.
                        Boolean inManualMode = latestVersionOfDevice.Mode.ID == IdConstants.DeviceModeManualId;
                        Boolean inSemiAutoMode = latestVersionOfDevice.Mode.ID == IdConstants.DeviceModeSemiAutoId;
                        // Devices whose Mode.ID is 1 or 3 skip both the state-lock check and
                        // taking a new state lock, so they act on every queued entry.
                        if (inManualMode == false && inSemiAutoMode == false)
                        {
                            // While the device's state is locked, the entry is dropped and logged,
                            // not requeued. The return exits inside the global lock, so the
                            // "released" log line at the end of the block is not written for this
                            // path.
                            if (StateLockHelper.IsDeviceStateLocked(deviceId) == true)
                            {
                                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("An event was queued for device {0} but state is locked for the device because of it's switching delay value. Event is thrown away.", deviceId));

                                // Skip event - it's not safe to go.
                                EntityLogEntryEntity accessor = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                                accessor.SaveEntityLogEntry(new EntityLogEntry()
                                {
                                    EntityID = deviceId,
                                    Date = DateTime.Now,
                                    EntityType = typeof(Device).Name,
                                    Operation = "DeviceEventThrown",
                                    OperationRelatedID = action.ID.ToString(CultureInfo.InvariantCulture),
                                    AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                                });

                                // Skip by return.

                                return;
                            }

                            // The lock is taken before the action runs, so entries dequeued for
                            // this device during stateLockPeriod are dropped by the check above.
                            if (isStateLocking == true)
                            {
                                // We should lock the state to the result of the requested action.
                                StateLockHelper.LockDeviceState(deviceId, stateLockPeriod);

                                if (LogHelper.DebugLogging == true)
                                {
                                    LogHelper.Logger.LogDebug("BusinessAccess - Invocation", String.Format("Locking state for device. Change of state for device {0} is locked for period {1}.", deviceId, stateLockPeriod));
                                }
                            }
                        }
                    }

                    if (deviceDeleted == true)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("Device with id {0} has been deleted after an event was queued. Event will not take place.", deviceId));
                    }
                    else if (deviceEnabledStatus == false)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("Device with id {0} has a queued event but is not enabled. Event will not take place but state will be marked as changed.", deviceId));
                    }

                    if (deviceDeleted == false)
                    {
                        currentState = latestVersionOfDevice.CurrentState;
                        currentDimLevel = latestVersionOfDevice.CurrentDimLevel;
                    }

                    // A disabled device gets no hardware command, but its stored state is still
                    // moved to the action's result. The write happens only when the state ID or
                    // dim level differs: two null dim levels count as equal, and one null with one
                    // set value counts as different.
                    if (deviceDeleted == false && deviceEnabledStatus == false)
                    {
                        // Update state if not in the right state.
                        if (!(currentState.ID == resultingStateId && ((currentDimLevel != null && dimLevel != null && currentDimLevel == dimLevel) || (currentDimLevel == null && dimLevel == null))))
                        {
                            WelreRel.Server.BusinessAccess.BusinessInstances.Device.SetDeviceStateAndDimLevelByDeviceId(deviceId, resultingStateId, dimLevel);
                        }
                    }

                    if (latestVersionOfDevice != null) {
                        if (DebugHelper.IsInExtendedDebugDeviceIdMode(latestVersionOfDevice.ID))
                        {
                            LogHelper.Logger.LogStatus("BusinessAccess - Invocation", String.Format("Extended Debug: Dequeued action for device with id {0}, native id {1}, action {2}.", latestVersionOfDevice.ID, latestVersionOfDevice.NativeID ?? "<n/a>", action.ID.ToString(CultureInfo.InvariantCulture)));
                        }
                    }
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Only an existing, enabled device reaches the hardware. The global lock is
                // released before this point, so it is not held during the call or the
                // post-transmission delay.
                if (deviceDeleted == false && deviceEnabledStatus == true)
                {
                    // Request action execution...
                    if (DebugHelper.IsInExtendedDebugDeviceIdMode(device.ID))
                    {
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", String.Format("Extended Debug: Performing action for device with id {0}, native id {1}, action {2}.", device.ID, device.NativeID ?? "<n/a>", action.ID.ToString(CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        LogHelper.Logger.LogInfo("BusinessAccess - Invocation", String.Format("Extended Debug: Performing action for device with id {0}, native id {1}, action {2}.", device.ID, device.NativeID ?? "<n/a>", action.ID.ToString(CultureInfo.InvariantCulture)));
                    }

                    Boolean wasSupposedToActionSomething = false;

                    Boolean interceptStatus;
                    // A plugin can take over the command. A true interceptStatus skips the engine
                    // call, but the state is still recorded below, so the stored state matches
                    // what the plugin was asked to do.
                    PluginHost.CommandInterceptor.InterceptPerformAction(entry.Value.Device, entry.Value.Action, entry.Value.DimLevel, entry.Value.EventSource, out interceptStatus);
                    if (interceptStatus == false)
                    {
                        try
                        {
                            // Default for fire and forget is not to wait for response.
                            Engine.PerformAction(entry.Value);
                            // Sleeping here, on the thread that dequeues, spaces out successive
                            // transmissions by PostTransmissionDelay. A value of zero or less
                            // means no wait.
                            if (this.PostTransmissionDelay > 0) Thread.Sleep(this.PostTransmissionDelay);
                            wasSupposedToActionSomething = true;
                        }
                        catch (PlatformStateException ex)
                        {
                            // If there are no connections just skip. We fire the request here so that LockHelper can implement a wait pause and then reinsert the event.
                            if (ex.Severity != PlatformStateException.ExceptionSeverity.InternalWarning) throw;
                            // wasSupposedToActionSomething stays false on this path, so the
                            // device's stored state is not changed for an action that was never
                            // sent.
                            this.FirePostponeInvocationRequested(ex);
                        }

                    }
                    else
                    {
                        // Interceptor has intercepted so that nothing but race condition detection will take place, and the system must
                        // "think" that something is going on anyway. Thus setting state for the action given below.
                        wasSupposedToActionSomething = true;
                    }

                    // Reset semiauto mode if and only if this command came from an internal calculation and was a requested action and not a loop action.
                    // When we reset mode we want to reset it "just" before we set the state for the device.
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                    lock (LockHelper.GlobalPadlock)
                    {
                        // Semi-auto mode is cancelled only for non-loop requested actions whose
                        // source is "InternalCalc". This is done in the same locked block as the
                        // state update, just before it.
                        if ("InternalCalc".Equals(entry.Value.EventSource) && entry.Value.LoopSource == LoopSourceType.ExpiredEvent && entry.Value.Type == ActionType.RequestedAction)
                        {
                            if (latestVersionOfDevice.InSemiAutoMode == true)
                            {
                                WelreRel.Server.BusinessAccess.BusinessInstances.Device.CancelSemiAutoModeByDeviceId(latestVersionOfDevice.ID);
                            }
                        }

                        if (wasSupposedToActionSomething == true)
                        {
                            WelreRel.Server.BusinessAccess.BusinessInstances.Device.SetDeviceStateAndDimLevelByDeviceId(deviceId, resultingStateId, dimLevel);
                        }
                    }

                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Fires when post transmission error and signal should be handled by Main controller.
        /// </summary>
        /// <param name="ex">The exception that caused the failure.</param>
        private void FirePostponeInvocationRequested(PlatformStateException ex)
        {
            // We fire the request here so that LockHelper can implement a wait pause and the reinsert event.
            SystemSetting setting = Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("PostponeOnErrorMs");
            // A missing, null or unparsable "PostponeOnErrorMs" setting means no postpone event is
            // raised at all, and the failed action is simply lost.
            if (setting == null) return;
            if (setting.Value == null) return;
            Int32 value;
            if (Int32.TryParse(setting.Value.ToString(), out value) == false)
            {
                // The allowance bag limits how often this warning is logged, so a bad setting does
                // not flood the log on every failed transmission.
                if (LogHelper.AllowanceBag.AllowedToLog(typeof(SystemSetting), setting.ID, LogHelper.LogAllowanceBag.DefaultInterval) == true)
                {
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", String.Format("Failed to parse value for {0}. Expected integer value.", "PostponeOnErrorMs"));
                    LogHelper.AllowanceBag.SignalizeLogged(typeof(SystemSetting), setting.ID);
                }
                return;
            }

            // The delegate is copied to a local first, so a handler removed on another thread
            // between the null check and the call cannot cause a null reference.
            PostponeInvocationRequestHandler handler = this.PostponeInvocationRequested;
            if (handler != null)
            {
                PostponeInvocationEventArgs args = new PostponeInvocationEventArgs(PostponeAction.Postpone, true, value,
                                                                                   ex == null
                                                                                       ? "Unknown error"
                                                                                       : ex.Message, ex);
                handler(this, args);
            }
        }

        /// <summary>
        /// Clears the whole queue of all enqueued actions.
        /// </summary>
        public void ClearQueue()
        {
            // The queue is cleared without taking ExecutionQueuePadLock, which every other access
            // to the queue takes.
            ExecutionQueue.Clear();
        }

        /// <summary>
        /// Handles the EntitySaved event of the SystemSetting control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="WelreRel.Server.BusinessAccess.EntityStorageEventArgs&lt;WelreRel.Common.Entities.SystemSetting&gt;"/> instance containing the event data.</param>
        private void SystemSetting_EntitySaved(Object sender, EntityStorageEventArgs<SystemSetting> e)
        {
            // Only the "PostTransmissionDelay" setting is handled. Saves of any other setting
            // leave the cached delay as it is.
            if (e.Entity == null) return;

            SystemSetting setting = e.Entity;
            Boolean isPostTransmissionSetting = "PostTransmissionDelay".Equals(setting.Name);

            if (isPostTransmissionSetting)
            {
                this.HandleSavedSystemSetting_PostTransmissionDelay(setting);
            }
        }

        /// <summary>
        /// Handles a saved system setting with the name "PostTransmissionDelay".
        /// </summary>
        /// <param name="setting">The setting that was saved.</param>
        private void HandleSavedSystemSetting_PostTransmissionDelay(SystemSetting setting)
        {
            try
            {
                // Any failure is logged, and the previous cached value stays in use.
                _postTransmissionDelay = this.GetPostTransmissionDelayFromSetting(setting);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Failed to handle saving setting PostTransmissionDelay. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        /// <summary>
        /// Extracts the PostTransmissionDelay value from the provided system setting.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <returns>Value of the setting if parsable int, otherwise default value.</returns>
        private Int32 GetPostTransmissionDelayFromSetting(SystemSetting setting)
        {
            if (setting != null)
            {
                // A null value becomes an empty string, which fails TryParse and so falls back to
                // the default. Negative numbers parse successfully and are kept; the sleep check
                // then treats them as no delay.
                String settingValue = setting.Value == null ? String.Empty : setting.Value.ToString();
                Int32 delayValue;
                bool parseCompleted = Int32.TryParse(settingValue, out delayValue);

                // Set to default if not possible to parse.
                if (!parseCompleted)
                {
                    String errMessage = String.Format("Could not parse {0} in settings. Value will be set to {1}ms.",
                                                           "PostTransmissionDelay", DefaultValuePostTransmissionDelay);
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", errMessage);
                    return DefaultValuePostTransmissionDelay;
                }
                return delayValue;
            }
            
            // Log and return a default value.
            LogHelper.Logger.LogWarning("BusinessAccess - Invocation",
                             String.Format("Could not find system setting {0}. Setting to default of {1}.",
                                           "PostTransmissionDelay", DefaultValuePostTransmissionDelay));
            return DefaultValuePostTransmissionDelay;

        }
        #endregion
    }
}
