/*
 * Writes messages to the Windows Application event log under a fixed source. OnLogWriteRequest
 * adapts that to the event-handler signature.
 */
#region
using System;
using System.Diagnostics;
#endregion

namespace WelreRel.Server.Plugins.WakeUpLight.Diagnostics
{
    public sealed class EventLogWriter
    {
        private const string EventLogSource = "WelreRelWakeUpLightPlugin";

        public void WriteToLog(EventLogEntryType type, string msg)
        {
            try
            {
                // Creates the source on first use if it is missing. Any exception is swallowed, so
                // a logging failure never reaches the caller.
                if (!EventLog.SourceExists(EventLogSource)) EventLog.CreateEventSource(EventLogSource, "Application");
                EventLog.WriteEntry(EventLogSource, msg, type);
            }
            catch
            {
                // ignored
            }
        }

        public void OnLogWriteRequest(Object sender, EventLogEventArgs args)
        {
            WriteToLog(args.Type, args.Message);
        }
    }
}
