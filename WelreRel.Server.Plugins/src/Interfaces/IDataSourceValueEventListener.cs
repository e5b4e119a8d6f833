/*
 * Two callbacks over the same data-source value fields. OnDataSourceValueSaving must assign every
 * field to its matching out parameter, so an implementation either passes each one through or
 * changes it, and it also returns a bool. OnDataSourceValueSaved receives the fields without out
 * parameters.
 */
using System;
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces
{
	public interface IDataSourceValueEventListener
	{
		void OnDataSourceValueSaved(int dataSourceId, string value, DateTime timestamp, DateTime localTimestamp, DateTime expires, bool isFailureValue, List<object> entityParams);
		bool OnDataSourceValueSaving(int dataSourceId, string value, DateTime timestamp, DateTime localTimestamp, DateTime expires, bool isFailureValue, List<object> entityParams,
			out int dataSourceIdOut, out string valueOut, out DateTime timestampOut, out DateTime localTimestampOut, out DateTime expiresOut, out bool isFailureValueOut);
	}
}
