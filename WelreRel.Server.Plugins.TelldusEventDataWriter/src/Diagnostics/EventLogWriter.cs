/*
 * Writes messages to the Windows Application event log under one fixed source name, and registers
 * that source the first time it is missing.
 */
using System.Diagnostics;

namespace WelreRel.Server.Plugins.TelldusEventDataWriter.Diagnostics
{
    public static class EventLogWriter
    {
        private const string EVENT_LOG_SOURCE = "WelreRelTelldusEventDataWriterPlugin";

        public static void WriteToLog(EventLogEntryType type, string msg)
        {
            // Any failure is swallowed, so logging never throws to the caller, including when the
            // process lacks rights to register the source.
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE))
                {
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE, "Application");
                }

                EventLog.WriteEntry(EVENT_LOG_SOURCE, msg, type);
            }
            catch { }
        }
    }
}
