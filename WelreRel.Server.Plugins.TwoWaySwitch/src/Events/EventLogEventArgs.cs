/*
 * Carries an entry type and message text from a raised log request to its handler.
 */
using System;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Events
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
}
