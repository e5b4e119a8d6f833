/*
 * Writes messages to the Windows Application event log under a fixed source, and creates that
 * source the first time it is missing. OnLogWriteRequest lets it subscribe to the log events of
 * the plugin and the engine. Any failure while logging is swallowed.
 */
using System;
using System.Diagnostics;
using WelreRel.Server.Plugins.DataSourceValueWriter.Events;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Diagnostics
{
	public sealed class EventLogWriter
	{
		private const string EVENT_LOG_SOURCE = "WelreRelDataSourceValueWriterPlugin";

		public void WriteToLog(EventLogEntryType type, string msg)
		{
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

		public void OnLogWriteRequest(object sender, EventLogEventArgs args)
		{
			WriteToLog(args.Type, args.Message);
		}

	}
}
