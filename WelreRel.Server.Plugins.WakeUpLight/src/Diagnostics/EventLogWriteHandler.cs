/*
 * Signature shared by the log-write event and its handler.
 */
namespace WelreRel.Server.Plugins.WakeUpLight.Diagnostics
{
    public delegate void EventLogWriteHandler(object sender, EventLogEventArgs args);
}
