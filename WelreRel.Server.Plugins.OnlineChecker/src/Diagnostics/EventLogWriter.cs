using System.Diagnostics;

namespace WelreRel.Server.Plugins.OnlineChecker.Diagnostics
{
    public static class EventLogWriter
    {
        private const string EVENT_LOG_SOURCE = "WelreRelOnlineCheckerPlugin";

        /// <summary>
        /// Never throws, so logging cannot take down the host process.
        /// </summary>
        public static void WriteToLog(EventLogEntryType type, string msg)
        {
            try
            {
                // Creating an event source needs administrative rights; without them this throws
                // and the message is silently dropped.
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE))
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE, "Application");

                EventLog.WriteEntry(EVENT_LOG_SOURCE, msg, type);
            }
            catch
            {
                //Don't want to crash the app. Shouldn't need to do any more than this.
                return;
            }
        }
    }
}
