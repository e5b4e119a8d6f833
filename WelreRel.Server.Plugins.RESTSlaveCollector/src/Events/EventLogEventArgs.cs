/*
 * Carries an event log entry type and message text from whoever raises the event to handlers such
 * as OnLogWriteRequest, which pass both on unchanged.
 */
using System;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.Events
{
    public sealed class EventLogEventArgs : EventArgs
    {
        public EventLogEventArgs(EventLogEntryType type, string msg)
        {
            Type = type;
            Message = msg;
        }

        public EventLogEntryType Type
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }
    }
}
