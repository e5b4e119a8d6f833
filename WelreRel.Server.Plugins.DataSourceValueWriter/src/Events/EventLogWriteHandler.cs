/*
 * The signature shared by both log-request events, which EventLogWriter.OnLogWriteRequest matches.
 */
namespace WelreRel.Server.Plugins.DataSourceValueWriter.Events
{
	public delegate void EventLogWriteHandler(object sender, EventLogEventArgs args);
}
