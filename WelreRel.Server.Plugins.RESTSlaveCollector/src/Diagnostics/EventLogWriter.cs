/*
 * Writes messages to the Windows Application event log under one fixed source, creating that
 * source on first use. OnLogWriteRequest fits an event handler signature and forwards the entry
 * type and message from EventLogEventArgs.
 */
using System;
using System.Diagnostics;
using WelreRel.Server.Plugins.RESTSlaveCollector.Events;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.Diagnostics
{
    public class EventLogWriter
    {
        private const string EventLogSource = "WelreRelRESTSlaveCollectorPlugin";

        public EventLogWriter()
        {
        }

        private void WriteToLog(EventLogEntryType type, string msg)
        {
            // Any exception from the source check, source creation or write is caught and dropped,
            // so a failed log write never reaches the caller.
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                {
                    EventLog.CreateEventSource(EventLogSource, @"Application");
                }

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
