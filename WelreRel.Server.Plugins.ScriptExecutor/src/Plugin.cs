/*
 * Host-facing command interceptor: the constructor wires one EventLogWriter to the plugin's own
 * log event and to a ScriptEngine's, then OnCommand filters commands by event source, packs them
 * into DeviceData and lets the engine run any configured script and decide whether the command is
 * intercepted.
 */
using System;
using System.Collections.Generic;
using WelreRel.Server.Plugins.Interfaces;
using WelreRel.Server.Plugins;
using WelreRel.Server.Plugins.ScriptExecutor.Diagnostics;
using WelreRel.Server.Plugins.ScriptExecutor.Events;
using WelreRel.Server.Plugins.ScriptExecutor.Containers;
using WelreRel.Server.Plugins.ScriptExecutor.Engines;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.ScriptExecutor
{
    [ServerPlugIn("Listens to device events and responds to events.")]
    public class Plugin : ICommandInterceptor
    {
        #region Constants
        /// <summary>
        /// __STATE ON
        /// </summary>
        public const int ACTION_ID__ON = 2;
        /// <summary>
        /// __STATE OFF
        /// </summary>
        public const int ACTION_ID__OFF = 1;
        /// <summary>
        /// __STATE ON. A server string indicating an on state.
        /// </summary>
        public const string ACTION_NAME__TURN_ON = "Turn On";
        /// <summary>
        /// __STATE OFF. A server string indicating an off state.
        /// </summary>
        public const string ACTION_NAME__TURN_OFF = "Turn Off";
        #endregion

        public event Events.EventLogWriteHandler EventLogWriteRequestSent;

        /// <summary>
        /// One writer serves both the plugin's and the engine's log events.
        /// </summary>
        private readonly WelreRel.Server.Plugins.ScriptExecutor.Diagnostics.EventLogWriter _logWriter = new EventLogWriter();

        /// <summary>
        /// The log handler is attached before the start message is fired; in the other order
        /// FireEventLogWriteRequestSent would find no subscriber and drop the message.
        /// </summary>
        public Plugin()
        {
            //Tie event log writer.
            EventLogWriteRequestSent += new WelreRel.Server.Plugins.ScriptExecutor.Events.EventLogWriteHandler(_logWriter.OnLogWriteRequest);

            FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType.Information, "Starting plugin ScriptExecutor");

            SetupScriptEngine();
        }

        private void SetupScriptEngine()
        {
            // Creates the engine only if none exists, but attaches the writer on every call; the
            // constructor calls this once.
            if(ScriptEng == null) ScriptEng = new WelreRel.Server.Plugins.ScriptExecutor.Engines.ScriptEngine();

            //Tie logger to plugin.
            ScriptEng.EventLogWriteRequestSent += new WelreRel.Server.Plugins.ScriptExecutor.Events.EventLogWriteHandler(_logWriter.OnLogWriteRequest);
        }

        private ScriptEngine ScriptEng { get; set; }

        private void FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType type, string msg)
        {
            if(EventLogWriteRequestSent != null)
            {
                EventLogWriteRequestSent(this, new Events.EventLogEventArgs(type,msg));
            }
        }

        /// <summary>
        /// Get data used for device number, event type and event state.
        /// </summary>
        /// <returns></returns>
        private WelreRel.Server.Plugins.ScriptExecutor.Containers.DeviceData GetDeviceData(int deviceId, string deviceNativeId, string deviceName, string deviceActionName, int? deviceActionDimLevel, Dictionary<string, object> data)
        {
            // NativeId and Data come straight from the arguments; OnCommand passes null for both.
            return new WelreRel.Server.Plugins.ScriptExecutor.Containers.DeviceData()
            {
                ActionName = deviceActionName,
                Data = data,
                DimLevel = deviceActionDimLevel,
                Id = deviceId,
                Name = deviceName,
                NativeId = deviceNativeId
            };
        }

        /// <summary>
        /// Only the event sources "PerformedAction", "StateDiff" and "SyncQueue" reach the engine,
        /// matched exactly; for any other source intercepted stays false and no script runs.
        /// </summary>
        public void OnCommand(int deviceId, string deviceName, int deviceActionId, string deviceActionName, int? dimLevel, string eventSource, out bool intercepted)
        {
            intercepted = false;

            if ("PerformedAction".Equals(eventSource) || "StateDiff".Equals(eventSource) || "SyncQueue".Equals(eventSource))
            {
                WelreRel.Server.Plugins.ScriptExecutor.Containers.DeviceData dData = GetDeviceData(deviceId, null, deviceName, deviceActionName, dimLevel, null);
                // The engine's intercept decision is handed back to the host through the same out
                // parameter.
                ScriptEng.OnCommand(dData, out intercepted);
            }
        }
            
    }
}
