/*
 * Signature of the log-request events that Plugin raises and EventLogWriter handles.
 */
namespace WelreRel.Server.Plugins.TwoWaySwitch.Events
{
    public delegate void EventLogWriteHandler(object sender, EventLogEventArgs args);
}
