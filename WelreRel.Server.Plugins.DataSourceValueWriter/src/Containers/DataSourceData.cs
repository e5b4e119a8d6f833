/*
 * Carries one saved value and its timestamps from the server callback into WriterEngine's line
 * formatting.
 */
using System;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Containers
{
	public struct DataSourceData
	{
		public int Id;
		public string Value;
		public DateTime Timestamp;
		public DateTime LocalTimestamp;
		public DateTime Expires;
		public bool IsFailureValue;
	}
}
