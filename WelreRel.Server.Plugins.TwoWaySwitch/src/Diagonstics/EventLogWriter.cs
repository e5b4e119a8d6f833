/*
 * Writes messages to the Windows Application event log under a fixed source, creating that source
 * when it is missing, and can be hooked to log-request events.
 */
using System.Diagnostics;
using WelreRel.Server.Plugins.TwoWaySwitch.Events;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Diagonstics
{
    public sealed class EventLogWriter
    {
        private const string EventLogSource = "WelreRelTwoWaySwitchPlugin";

        public void WriteToLog(EventLogEntryType type, string msg)
        {
            // Any exception from the source check, creation or write is swallowed, so the message
            // is lost silently and the caller never sees a failure.
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, "Application");
                EventLog.WriteEntry(EventLogSource, msg, type);
            }
            catch
            {
            }
        }

        public void OnLogWriteRequest(object sender, EventLogEventArgs args)
        {
            WriteToLog(args.Type, args.Message);
        }
    }
}
