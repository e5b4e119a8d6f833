/*
 * Connects the server's value-saved notifications to WriterEngine. The constructor wires both its
 * own log event and the engine's log event to one EventLogWriter, logs a startup message, and then
 * creates the engine. After that, each saved value is copied into a DataSourceData and handed to
 * the engine, which writes it to a file. The saving hook passes every value through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WelreRel.Server.Plugins.DataSourceValueWriter.Configuration;
using WelreRel.Server.Plugins.DataSourceValueWriter.Containers;
using WelreRel.Server.Plugins.DataSourceValueWriter.Diagnostics;
using WelreRel.Server.Plugins.DataSourceValueWriter.Events;
using WelreRel.Server.Plugins.DataSourceValueWriter.Engines;
using WelreRel.Server.Plugins.Interfaces;
using File=System.IO.File;


namespace WelreRel.Server.Plugins.DataSourceValueWriter
{
/// <summary>
/// Class that implements the IDataSourceValueEventListener interface and can save values to disk.
/// </summary>
/// <remarks>
/// This DSVWriter plugin demonstrates that a plugin can have several classes and namespaces nested inside the plugin namespace.
/// </remarks>
	[ServerPlugInAttribute("Listens to when the server saves values to the database and saves stored values to disk.")]
	public class Plugin : IDataSourceValueEventListener
	{
		public event EventLogWriteHandler EventLogWriteRequestSent;
		private readonly EventLogWriter _logWriter = new EventLogWriter();
						
	 public Plugin()
	 {
		 // The handler is subscribed before the first message is fired; with the order reversed,
		 // the startup message would have no subscriber and would be lost.
		 EventLogWriteRequestSent += _logWriter.OnLogWriteRequest;
		 FireEventLogWriteRequestSent(EventLogEntryType.Information, "Starting plugin DSVWriter");
		 SetupWriterEngine();
	 }
	 
	 /// <summary>
	 /// The configuration lookup and the file write both run synchronously before this returns to
	 /// the server.
	 /// </summary>
	 public void OnDataSourceValueSaved(int dataSourceId, string value, DateTime timestamp, DateTime localTimestamp, DateTime expires, bool isFailureValue, List<object> entityParams)
	 {
		 var data = GetDataSourceData(dataSourceId, value, isFailureValue, timestamp, localTimestamp, expires);
		 WriterEng.OnDataSourceValueSaved(data);
	 }
		
		/// <summary>
		/// This method is from the IDataSourceValueEventListener interface and should simply be returning false to indicate no modification is needed.
		/// </summary>		
	 public bool OnDataSourceValueSaving(int dataSourceId, string value, DateTime timestamp, DateTime localTimestamp, DateTime expires, bool isFailureValue, List<object> entityParams, out int dataSourceIdOut, out string valueOut, out DateTime timestampOut, out DateTime localTimestampOut, out DateTime expiresOut, out bool isFailureValueOut)
	 {
		 // Every out parameter must be assigned before returning, and echoing the inputs leaves
		 // the value exactly as given.
		 dataSourceIdOut = dataSourceId;
		 valueOut = value;
		 timestampOut = timestamp;
		 localTimestampOut = localTimestamp;
		 expiresOut = expires;
		 isFailureValueOut = isFailureValue;
		
		 return false;
	 }

		private void SetupWriterEngine()
		{
			// This runs once, from the constructor. Each call adds another subscription to the
			// engine's log event, even when the engine already exists.
			if (WriterEng == null)
				WriterEng = new WriterEngine();

			WriterEng.EventLogWriteRequestSent += _logWriter.OnLogWriteRequest;
		}

		private WriterEngine WriterEng { get; set; }

		private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg)
		{
			if (EventLogWriteRequestSent != null)
			{
				EventLogWriteRequestSent(this, new EventLogEventArgs(type, msg));
			}
		}

		/// <summary>
		/// The parameter order differs from OnDataSourceValueSaved's, since isFailureValue comes
		/// third here, so callers must follow this order.
		/// </summary>
		private DataSourceData GetDataSourceData(int dataSourceId, string value, bool isFailureValue, DateTime timestamp, DateTime localTimestamp, DateTime expires)
		{
			return new DataSourceData { Id = dataSourceId, Expires = expires, IsFailureValue = isFailureValue, LocalTimestamp = localTimestamp, Timestamp = timestamp, Value = value};
		}
}
}
