/*
 * Writes messages to the Windows Application event log under a fixed source name, creating that
 * source on first use.
 */
using System;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.PingChecker.Diagnostics
{
    public sealed class EventLogEventArgs : EventArgs
    {
        public EventLogEventArgs(EventLogEntryType type, string msg)
        {
            Type = type;
            Message = msg;
        }

        public EventLogEntryType Type { get; set; }
        public string Message { get; set; }
    }

    public class EventLogWriter
    {
        private const string EVENT_LOG_SOURCE = "WelreRelPingCheckerPlugin";

        public void WriteToLog(System.Diagnostics.EventLogEntryType type, string msg)
        {
            try
            {
                // Any failure in the existence check, the registration or the write is swallowed,
                // so a call to WriteToLog never throws into the plugin.
                if (!System.Diagnostics.EventLog.SourceExists(EVENT_LOG_SOURCE))
                    System.Diagnostics.EventLog.CreateEventSource(EVENT_LOG_SOURCE, "Application");

                System.Diagnostics.EventLog.WriteEntry(EVENT_LOG_SOURCE,
                    msg, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches EventLogWriteHandler, so Plugin can subscribe it to its EventLogWriteRequestSent
        /// event.
        /// </summary>
        public void OnLogWriteRequest(object sender, EventLogEventArgs args)
        {
            WriteToLog(args.Type, args.Message);
        }
    }
}
