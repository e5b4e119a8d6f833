/*
 * Carries an event-log entry type and message from the plugin to any log-write handler.
 */
#region
using System;
using System.Diagnostics;
#endregion

namespace WelreRel.Server.Plugins.WakeUpLight.Diagnostics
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
