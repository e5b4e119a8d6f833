using System.Diagnostics;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Diagnostics
{
    /// <summary>
    /// This class provides Windows Event Log saving operations
    /// functionality to the plugin.
    /// </summary>
    public sealed class EventLogWriter
    {
        /// <summary>
        /// Creating an event source needs administrative rights; when that fails, the catch below
        /// drops the log entry.
        /// </summary>
        private const string EVENT_LOG_SOURCE = "AutoResetValuePlugin";

        /// <summary>
        /// Writes a message to the "Application" Windows Application Event Log using
        /// the defined event log source.
        /// </summary>
        /// <param name="type">The entry type, e.g. Information, Error, etc.</param>
        /// <param name="msg">The text message to record.</param>
        public void WriteToLog(EventLogEntryType type, string msg)
        {
            // Every failure is swallowed, so logging can never throw into the plugin or its
            // constructor; failed writes are lost without notice.
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE))
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE, "Application");

                EventLog.WriteEntry(EVENT_LOG_SOURCE, msg, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The OnLogWriteRequest method represents the event handler for the event
        /// sent by the Plugin.EventLogWriteRequestSent event broadcaster.
        /// </summary>
        /// <param name="sender">The Plugin instance.</param>
        /// <param name="args">The event log entry parameters.</param>
        public void OnLogWriteRequest(object sender, EventLogEventArgs args)
        {
            // Writes synchronously on the thread that raised the event, which may be inside the
            // plugin constructor.
            WriteToLog(args.Type, args.Message);
        }
    }
}
