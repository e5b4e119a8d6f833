/*
 * Sends device commands through the TellStick wrapper. PerformAction maps an action entry's name
 * and the device type's category to a turn-on, turn-off or dim call. Learn sends a learn command
 * for a device looked up by its datasource ID. Each command helper logs the attempt, checks the
 * native return code, throws a PlatformStateException whose severity depends on that code, and
 * raises the matching plugin event only on success. A setting read once from configuration and
 * then cached can switch PerformAction into simulation, in which nothing is sent.
 */
using System;
using System.Configuration;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.BusinessAccess.PlatformStore;
using WelreRel.Wrappers.Telldus;

namespace WelreRel.Server.BusinessAccess.Invocation.Engines
{
    public sealed class InvocationEngine
    {
        /// <summary>
        /// Cache behind SimulateActions: null until the first read, then fixed for the rest of the
        /// process, so later configuration changes are not picked up.
        /// </summary>
        private static bool? _simulateActions;
        /// <summary>
        /// Always TellStickWrapper, which is the only case handled by the switches in TurnOn,
        /// TurnOff and Dim.
        /// </summary>
        public static Executor InvocationExecutor { get { return Executor.TellStickWrapper; } }
        public static bool SimulateActions
        {
            get
            {
                try
                {
                    // Initialize settings
                    if (!_simulateActions.HasValue)
                    {
                        // Read only on the first access; any exception from here on is caught
                        // below and leaves simulation off.
                        var businessLayerConfig = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
                        // Log missing setting
                        if (businessLayerConfig == null)
                        {
                            LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "Setting section missing for business layer. Setting for simulated actions could not be found in configuration file. Simulated actions are off.");
                            _simulateActions = false;
                        }
                        // Read setting
                        else if (businessLayerConfig.GetValue("simulateActions") != null)
                        {
                            var value = businessLayerConfig.GetValue("simulateActions");
                            // No value set
                            if (String.IsNullOrEmpty(value))
                                _simulateActions = false;
                            else
                            {
                                // Is simulate action set to true?
                                bool parsed;
                                // Only a value that Boolean.TryParse reads as true, such as "true"
                                // or "True", enables simulation; values such as "yes" or "1" fail
                                // to parse and leave it off.
                                if (Boolean.TryParse(value, out parsed) && parsed)
                                {
                                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "Simluated actions turned on. No signals will be sent.");
                                    _simulateActions = true;
                                }
                                // Not set or something else set
                                else
                                    _simulateActions = false;
                            }
                        }
                        // Setting not set
                        else
                            _simulateActions = false;
                    }
                }
                catch
                {
                    // Log error and turn off simulated actions
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "Failed to read configuration for simulated actions. Simulated actions will be turned off.");
                    // Caching false here means a failed read is not retried on later accesses.
                    _simulateActions = false;
                }
                return _simulateActions.Value;
            }
        }

        #region Methods

        /// <summary>
        /// Sends a learn command for a specified device.
        /// </summary>
        /// <param name="deviceId">ID of device in datasource- not native device ID.</param>
        /// <returns>Returns true if operation executed with success.</returns>
        public bool Learn(int deviceId)
        {
            // The argument is the datasource key; the native ID passed to the Telldus API comes
            // from the loaded device.
            var device = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDeviceById(deviceId);
            if (device == null)
            {
                string errorLoc = string.Format("Failed to send learn command for device {0}. Device does not exist.", deviceId);
                LogHelper.Logger.LogError("BusinessAccess - Invocation", errorLoc);
                return false;
            }
            else
            {
                // Failures inside this block, including a non-numeric NativeID in Int32.Parse and
                // the exception thrown below, end in the catch, so a failed send reaches the
                // caller only as false.
                try
                {
                    // Unlike PerformAction, Learn does not consult SimulateActions, so this
                    // command is sent even when actions are simulated.
                    var returnValue = TellStickWrapper_V30.Instance.tdLearn(Int32.Parse(device.NativeID));
                    if (TellStickWrapper_V30.IsIndicatingErrorDuringSend(returnValue))
                    {
                        string errorLoc = string.Format("Failed to send learn command. Telldus APIs signalized an error when the request was sent. Error: {0}", TellStickWrapper_V30.GetErrorMsg(returnValue));
                        LogHelper.Logger.LogError("BusinessAccess - Invocation", errorLoc);
                        // Caught by the handler just below, which logs the failure a second time
                        // and returns false.
                        throw new PlatformStateException(errorLoc);
                    }
                }
                catch (Exception e)
                {
                    // Placeholders are numbered out of argument order: {2} is the datasource ID,
                    // {1} the name and {0} the native ID.
                    LogHelper.Logger.LogError("BusinessAccess - Invocation",
                                              String.Format(
                                                  "Failed to learn device with id {2}, name {1} and native id {0}. Error: {3}",
                                                  device.NativeID, device.Name, device.ID, LogHelper.BuildExceptionString(e)));
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Performs an action on a device.
        /// </summary>
        /// <param name="entry">Action to perform.</param>
        /// <exception cref="ArgumentException">Entry.Action argument is null.</exception>
        /// <exception cref="PlatformStateException">Error occured when executing API command.</exception>
        public void PerformAction(DeviceActionEntry entry)
        {
            // Checked before simulation, so a null action fails even when no signal would be sent.
            if (entry.Action == null)
                throw new ArgumentException("Entry.Action argument is null.");
            if (SimulateActions)
                return; // no device interaction will be performed- simulated actions prevent it

            var action = entry.Action;
            var device = entry.Device;
            var dimLevel = entry.DimLevel;

            // Lightweight because we will remove some data
            if (device.Type.IsLightweight)
                device.Type = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypeById(device.Type.ID);
            // The category checks below need the full device type, which is why a lightweight type
            // is reloaded by ID just before this block.
            try
            {
                // Spaces are removed before matching, so "Turn On" and "TurnOn" select the same
                // case; the match stays case-sensitive.
                switch (action.Name.Replace(" ", ""))
                {
                    case ("Dim"):
                        {
                            // Any category except SelfLearningRelay is dimmed when a level is
                            // given; a relay, or an entry without a level, falls back to turning
                            // on.
                            if (device.Type.Category != DeviceTypeCategory.SelfLearningRelay && dimLevel != null)
                                Dim(device, dimLevel.Value);
                            else
                                TurnOn(device);
                            break;
                        }
                    case ("TurnOn"):
                        {
                            // Only a SelfLearningDimmer with a level is dimmed here; for example,
                            // a relay with level 40 is simply switched on.
                            if (device.Type.Category == DeviceTypeCategory.SelfLearningDimmer &&
                                    dimLevel != null)
                                Dim(device, dimLevel.Value);
                            else
                                TurnOn(device);
                            break;
                        }
                    case ("TurnOff"):
                        {
                            TurnOff(device);
                            break;
                        }
                    default:
                        {
                            // This is not a PlatformStateException, so the catch below lets it
                            // through whatever the event source.
                            throw new NotImplementedException(string.Format("Action {0} not implemented.", action.Name));
                        }
                }
            }
            catch (PlatformStateException)
            {
                // Errors from the SyncQueue are swallowed, all others are passed on
                if (!"SyncQueue".Equals(entry.EventSource))
                    throw;
            }
        }

        /// <summary>
        /// Maps a Telldus return code to a severity: -1, -5 and the connecting-service error are
        /// reported as InternalWarning, and any other error code as Critical.
        /// </summary>
        private PlatformStateException.ExceptionSeverity GetSeverityByTellStickErrorCode(int code)
        {
            switch (code)
            {
                case (-1):
                case (-5):
                case TelldusNativeClass.TELLSTICK_ERROR_CONNECTING_SERVICE:
                    return PlatformStateException.ExceptionSeverity.InternalWarning;
                default:
                    return PlatformStateException.ExceptionSeverity.Critical;
            }
        }

        // ReSharper disable PossiblyMistakenUseOfParamsMethod
        private void TurnOn(Device d)
        {
            LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("{0} is being turned on. Method used is {1}.", LogHelper.BuildDeviceString(d), InvocationExecutor));

            switch (InvocationExecutor)
            {
                case Executor.TellStickWrapper:
                    {
                        // The return code is checked before the plugin event, so
                        // OnDeviceSignalSent_On fires only when the API reported no error.
                        var returnValue = TurnOn_Wrapper(d);

                        if (TellStickWrapper_V30.IsIndicatingErrorDuringSend(returnValue))
                        {
                            var error =
                                string.Format(
                                    "Failed to turn on device. Telldus APIs signalized an error when the request was sent. Error: {0}",
                                    TellStickWrapper_V30.GetErrorMsg(returnValue));
                            LogHelper.Logger.LogError("BusinessAccess - Invocation", error);
                            throw new PlatformStateException(error, GetSeverityByTellStickErrorCode(returnValue));
                        }
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("Telldus API TurnOn responded with: {0}", returnValue));
                        break;
                    }
            }

            // With an executor other than TellStickWrapper the switch does nothing, yet this event
            // is still raised.
            PluginHost.DeviceEvents.OnDeviceSignalSent_On(d);
        }

        private int TurnOn_Wrapper(Device d)
        {
            // Convert.ToInt32 turns a null NativeID into 0 instead of throwing, unlike Int32.Parse
            // in Learn; a non-numeric value still throws a FormatException, which PerformAction's
            // PlatformStateException catch does not handle.
            return TellStickWrapper_V30.Instance.tdTurnOn(Convert.ToInt32(d.NativeID));
        }

        private void TurnOff(Device d)
        {
            LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("{0} is being turned off. Method used is {1}.", LogHelper.BuildDeviceString(d), InvocationExecutor));

            switch (InvocationExecutor)
            {
                case Executor.TellStickWrapper:
                    {
                        // Same flow as TurnOn: an error code throws before the Off event is
                        // raised.
                        var returnValue = TurnOff_Wrapper(d);

                        if (TellStickWrapper_V30.IsIndicatingErrorDuringSend(returnValue))
                        {
                            var error =
                                string.Format(
                                    "Failed to turn off device. Telldus APIs signalized an error when the request was sent. Error: {0}",
                                    TellStickWrapper_V30.GetErrorMsg(returnValue));
                            LogHelper.Logger.LogError("BusinessAccess - Invocation", error);
                            throw new PlatformStateException(error, GetSeverityByTellStickErrorCode(returnValue));
                        }
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("Telldus API TurnOff responded with: {0}", returnValue));
                        break;
                    }
            }

            PluginHost.DeviceEvents.OnDeviceSignalSent_Off(d);
        }

        private int TurnOff_Wrapper(Device d)
        {
            return TellStickWrapper_V30.Instance.tdTurnOff(Convert.ToInt32(d.NativeID));
        }

        private void Dim(Device d, int dimLevel)
        {
            // The logged level is the requested one, before Dim_Wrapper clamps it.
            LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("{0} is being dimmed to level {2}. Method used is {1}.", LogHelper.BuildDeviceString(d), InvocationExecutor, dimLevel));

            switch (InvocationExecutor)
            {
                case Executor.TellStickWrapper:
                    {
                        var returnValue = Dim_Wrapper(d, dimLevel);

                        if (TellStickWrapper_V30.IsIndicatingErrorDuringSend(returnValue))
                        {
                            var error = string.Format("Failed to dim device. Telldus APIs signalized an error when the request was sent. Error: {0}", TellStickWrapper_V30.GetErrorMsg(returnValue));
                            LogHelper.Logger.LogError("BusinessAccess - Invocation", error);
                            throw new PlatformStateException(error, GetSeverityByTellStickErrorCode(returnValue));
                        }
                        LogHelper.Logger.LogStatus("BusinessAccess - Invocation", string.Format("Telldus API Dim responded with: {0}", returnValue));
                        break;
                    }
            }

            // The plugin event also receives the unclamped level, for example 150 rather than the
            // 100 actually sent.
            PluginHost.DeviceEvents.OnDeviceSignalSent_Dim(d, dimLevel);
        }

        private int Dim_Wrapper(Device d, int dimLevel)
        {
            // Clamps the level to the 0–100 range before the native call: -20 becomes 0 and 150
            // becomes 100.
            if (dimLevel < 0)
                dimLevel = 0;
            else if (dimLevel > 100)
                dimLevel = 100;

            return TellStickWrapper_V30.Instance.tdDim(Convert.ToInt32(d.NativeID), dimLevel);
        }
        #endregion
    }
}
