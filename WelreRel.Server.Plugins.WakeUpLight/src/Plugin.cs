/*
 * Schedules a stepped dimming sequence whenever a configured device is switched on, then hands
 * those steps to the host one at a time. The constructor reads the device list from the assembly's
 * own mapped .config file into private containers. For each device command, the host calls
 * OnCommand, which rebuilds a time-ordered queue of pending dim events. The host then polls
 * ActionRequested and GetTelldusActionData, which release the head event once its time has passed.
 * Diagnostic messages go through the EventLogWriteRequestSent event, which the constructor wires
 * to an EventLogWriter.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Server.Plugins.Interfaces;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;

#endregion

namespace WelreRel.Server.Plugins.WakeUpLight {

    [ServerPlugIn("WakeUpLight Plugin.")]
    public class Plugin : ITelldusActionRequestor, ICommandInterceptor {

        #region Fields

        /// <summary>
        /// Compared with deviceActionId in OnCommand; any other action id is passed through without
        /// being intercepted.
        /// </summary>
        private const int TurnOffActionId = 1;
        private const int TurnOnActionId = 2;

        private readonly Diagnostics.EventLogWriter _logWriter = new Diagnostics.EventLogWriter();

        /// <summary>
        /// Holds one container per configured device, filled once by the constructor; the capacity
        /// of 2 is only an initial size.
        /// </summary>
        private readonly List<WakeUpLightDeviceContainer> _wakeUpDevices = new List<WakeUpLightDeviceContainer>(2);

        /// <summary>
        /// Kept sorted by Next ascending, so the head is always the earliest event. It is replaced
        /// rather than edited because Queue cannot remove items from the middle.
        /// </summary>
        private Queue<Evt> _dimEvtQueue = new Queue<Evt>();

        #endregion

        #region Constructors

        /// <summary>
        /// The subscription must come before the first Fire call, or the startup message has no
        /// handler. Configuration errors thrown by SetupConfiguredItems propagate out of this
        /// constructor.
        /// </summary>
        public Plugin() {
            EventLogWriteRequestSent +=  LogWriter.OnLogWriteRequest;
            FireEventLogWriteRequestSent(EventLogEntryType.Information, "Starting plugin WakeUpLight");
            SetupConfiguredItems();
        }
        #endregion

        #region Properties

        private Diagnostics.EventLogWriter LogWriter { get { return _logWriter; } }

        #endregion

        #region EventPublishers

        public event Diagnostics.EventLogWriteHandler EventLogWriteRequestSent;
        #endregion

        #region MethodsForEventPublishers

        private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg) {
            if (EventLogWriteRequestSent != null) {
                EventLogWriteRequestSent(this, new Diagnostics.EventLogEventArgs(type, msg));
            }
        }

        #endregion

        #region PrivatePluginStuff

        /// <summary>
        /// For an assembly loaded from X.dll, the section is read from X.dll.config, using the
        /// assembly itself to resolve the section's types.
        /// </summary>
        private void SetupConfiguredItems() {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            var configLoader = new ConfigSectionLoader<Configuration.WakeUpLightDevicesSection>();
            Configuration.WakeUpLightDevicesSection section = configLoader.GetCustomConfig(assemblyPath, assemblyPath + ".config",
                                                                            "welreRel.wakeUpLightPlugin");

            // Null when the file or the section is missing, or when the section is not of the
            // expected type; the error is logged first, then thrown.
            if (section == null) {
                var errMsg =
                    "Failed to load section welreRel.wakeUpLightPlugin in configuration. " +
                    "Check that configuration file " + assemblyPath + ".config exists and that a section named " +
                    "welreRel.wakeUpLightPlugin exists in the configuration file.";

                FireEventLogWriteRequestSent(EventLogEntryType.Error, errMsg);
                throw new ConfigurationErrorsException(errMsg);
            }

            SetupConfiguredWakeUpDevices(section);
        }

        /// <summary>
        /// Levels are semicolon-separated integers, so "10;40;80" becomes {10, 40, 80}. An empty or
        /// non-numeric segment, as in "10;;80", makes Int32.Parse throw.
        /// </summary>
        private void SetupConfiguredWakeUpDevices(Configuration.WakeUpLightDevicesSection section) {
            for (int x = 0; x < section.Devices.Count; x++) {
                string levels = section.Devices[x].Levels;
                string[] splittedLevels = levels.Split(';');
                var iLevels = new int[splittedLevels.Length];
                // An empty time string gives null, and a null bound disables the time-window check
                // in OnCommand.
                TimeSpan? validFrom = String.IsNullOrEmpty(section.Devices[x].ValidFromTime)
                                          ? (TimeSpan?) null
                                          : TimeSpan.Parse(section.Devices[x].ValidFromTime);
                TimeSpan? validTo = String.IsNullOrEmpty(section.Devices[x].ValidToTime)
                                        ? (TimeSpan?) null
                                        : TimeSpan.Parse(section.Devices[x].ValidToTime);

                for (int i = 0; i < iLevels.Length; i++) {
                    iLevels[i] = Int32.Parse(splittedLevels[i]);
                }

                // LevelInterval is in milliseconds and is parsed with the current culture by
                // Double.Parse.
                var container = new WakeUpLightDeviceContainer {
                                                DeviceName = section.Devices[x].DeviceName,
                                                Levels = iLevels,
                                                LevelInterval = Double.Parse(section.Devices[x].LevelIntervalMs),
                                                ValidFrom = validFrom,
                                                ValidTo = validTo
                                                               };

                _wakeUpDevices.Add(container);
            }
        }

        /// <summary>
        /// Matches by configured name with ordinal, case-sensitive string equality.
        /// </summary>
        private bool IsTargettedDevice(string deviceName) {
            return _wakeUpDevices.Any(d => d.DeviceName == deviceName);
        }
        #endregion

        #region ITelldusActionRequestor

        ///<summary>
        /// The method to check if a plugin reuqest an action to be made.
        ///</summary>
        ///<returns></returns>
        public bool ActionRequested() {
            // Only the head needs checking because the queue is sorted by Next.
            if (_dimEvtQueue.Count > 0) {
                if (_dimEvtQueue.Peek().Next < DateTime.Now) return true;
            }
            return false;
        }

        ///<summary>
        /// Get any data that plugins request to be passed to telldus to create actions
        ///</summary>
        ///<param name="prePopulated">Data that is pre-populated by executing telldus plugins</param>
        ///<returns></returns>
        public IDictionary<string, string> GetTelldusActionData(IDictionary<string, string> prePopulated) {            
            // Fills in the caller's dictionary and returns that same instance; at most one due
            // event is consumed per call.
            if (_dimEvtQueue.Count == 0) return prePopulated;

            //execute any events awaiting
            if (_dimEvtQueue.Peek().Next < DateTime.Now) {
                Evt evt = _dimEvtQueue.Dequeue();

                prePopulated["Action"] = "TurnOn";
                prePopulated["DeviceID"] = evt.DeviceId.ToString(CultureInfo.InvariantCulture);
                prePopulated["DimLevel"] = evt.DimLevel.ToString(CultureInfo.InvariantCulture);
                return prePopulated;
            }
            return prePopulated;
        }
        #endregion

        #region implemented abstract members of ICommandInterceptor

        /// <summary>
        /// Devices are matched by name against the configuration, but scheduled events are keyed by
        /// deviceId. Every path assigns intercepted, because it is an out parameter.
        /// </summary>
        public void OnCommand(int deviceId, string deviceName, int deviceActionId, string deviceActionName,
                              int? dimLevel, string eventSource, out bool intercepted) {
            //lets see if the devicename is a device that is configured in the plugin
            if (IsTargettedDevice(deviceName)) {
                //if the device is "turned-on", we want to dim it                
                if (deviceActionId == TurnOnActionId) {
                    // Set before any early return, so an out-of-window turn-on is passed through
                    // uncaught.
                    intercepted = false;
                    IEnumerable<Evt> leftOvers = _dimEvtQueue.Where(evt => evt.DeviceId != deviceId);
                    var evts = new List<Evt>();
                    WakeUpLightDeviceContainer deviceContainer =
                        _wakeUpDevices.FirstOrDefault(entry => entry.DeviceName == deviceName);

                    if (deviceContainer != null) {
                        // The window applies only when both bounds are set. With a window of
                        // 06:00–08:00, a turn-on at 07:15 is scheduled, while one at 09:00 returns
                        // here.
                        if(deviceContainer.ValidTo.HasValue && deviceContainer.ValidFrom.HasValue) {
                            if (DateTime.Now.TimeOfDay < deviceContainer.ValidFrom.Value || DateTime.Now.TimeOfDay > deviceContainer.ValidTo.Value) {
                                // Returning here skips the queue rebuild, so any earlier pending
                                // events for this device remain.
                                return;
                            }
                        }
                        intercepted = true;

                        // With levels {10, 40, 80} and an interval of 60000, events are due at
                        // now+60s (10), now+120s (40) and now+180s (80).
                        for (int i = 0; i < deviceContainer.Levels.Length; i++) {
                            evts.Add(new Evt() {
                                Next = DateTime.Now.AddMilliseconds((i+1)*deviceContainer.LevelInterval),
                                Action = "TurnOn",
                                DimLevel = deviceContainer.Levels[i],
                                DeviceId = deviceId
                            });
                        }
                    }

                    // Union drops field-for-field identical Evt values; OrderBy restores the
                    // ascending Next order that ActionRequested depends on.
                    _dimEvtQueue = new Queue<Evt>(leftOvers.Union(evts).OrderBy(entry => entry.Next));

                    return;
                }

                //if being "turned off" we want to clear the device from possible future dim-levels events
                if (deviceActionId == TurnOffActionId) {
                    intercepted = false;
                    // Turning the device off cancels every pending dim step for that device id.
                    _dimEvtQueue = new Queue<Evt>(_dimEvtQueue.Where(e => e.DeviceId != deviceId));    
                    return;
                } 
                
                // Configured device but neither a turn-on nor a turn-off action: the command
                // passes through unchanged.
                intercepted = false;
                return;
            }
            intercepted = false;
        }

        public RequestedActionType GetRequestedActionType() {
            return RequestedActionType.TelldusAction;
        }


        /// <summary>
        /// A value type, so Union and equality compare all four fields.
        /// </summary>
        private struct Evt {
            public DateTime Next;
            public string Action;
            public int DimLevel;
            public int DeviceId;
        }

        /// <summary>
        /// Parsed form of one configured device: dim levels in firing order, the step interval in
        /// milliseconds, and an optional time-of-day window.
        /// </summary>
        private class WakeUpLightDeviceContainer {
            public string DeviceName;
            public int[] Levels;
            public double LevelInterval;
            public TimeSpan? ValidFrom;
            public TimeSpan? ValidTo;
        }
        #endregion
    }
}
