/*
 * Signature of the log requests that Plugin raises and EventLogWriter handles.
 */
namespace WelreRel.Server.Plugins.PingChecker.Diagnostics
{
    public delegate void EventLogWriteHandler(object sender, EventLogEventArgs args);
}
