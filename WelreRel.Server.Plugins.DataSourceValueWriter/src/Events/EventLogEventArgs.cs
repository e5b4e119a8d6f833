/*
 * Carries the severity and text of one log request from the plugin or the engine to
 * EventLogWriter.
 */
using System;
using System.Diagnostics;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Events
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
