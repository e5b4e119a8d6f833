/*
 * Writes messages raised through EventLogWriteHandler events to the Windows Application event log
 * under one fixed source, registering that source on first use.
 */
using WelreRel.Server.Plugins.ScriptExecutor.Events;
using System;

namespace WelreRel.Server.Plugins.ScriptExecutor.Diagnostics
{
    public class EventLogWriter
    {
        private const string EventLogSource = "WelreRelScriptExecutorPlugin";

        private void WriteToLog(System.Diagnostics.EventLogEntryType type, string msg)
        {
            // Any failure, such as lacking rights to create the source, is swallowed, so logging
            // never throws back into the plugin or engine.
            try
            {
                if (!System.Diagnostics.EventLog.SourceExists(EventLogSource)) System.Diagnostics.EventLog.CreateEventSource(EventLogSource, "Application");
                System.Diagnostics.EventLog.WriteEntry(EventLogSource, msg, type);
            }
            catch { }
        }

        public void OnLogWriteRequest(object sender, EventLogEventArgs args)
        {
            WriteToLog(args.Type, args.Message);
        }
    }
}
