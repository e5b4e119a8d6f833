/*
 * Defines the handler signature and argument type that carry an event log entry type and message
 * from Plugin and ScriptEngine to EventLogWriter.
 */
using System;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.ScriptExecutor.Events
{
    public delegate void EventLogWriteHandler(object sender, EventLogEventArgs args);

    public sealed class EventLogEventArgs : EventArgs
    {
        public EventLogEventArgs(System.Diagnostics.EventLogEntryType type, string msg)
        {
            this.Type = type;
            this.Message = msg;
        }

        public System.Diagnostics.EventLogEntryType Type { get; set; }
        public string Message { get; set; }
    }
}
