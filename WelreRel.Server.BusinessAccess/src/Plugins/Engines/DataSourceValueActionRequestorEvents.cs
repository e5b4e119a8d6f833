/*
 * Turns key/value dictionaries filled in by data-source-value action requestor plugins into stored
 * data source values. Each request is polled from a plugin and parsed into a data source lookup,
 * an action and a DataSourceValue, which is then saved with the plugin as its source type. Save is
 * the only action. Parse and lookup errors are caught and logged as warnings rather than passed
 * back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.Plugins;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;
using WelreRel.Wrappers.Telldus;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.Plugins.Engines
{
	public static class DataSourceValueActionRequestorEvents
	{
		public static bool HandleDataSourceValueActionRequest()
		{
			if (PluginHost.DataSourceValueActionRequestorPlugins == null) return false;

			bool shouldReturn = false;

			// Every registered plugin is polled, even after an earlier one produced data, and each
			// gets its own fresh dictionary. The result is true if at least one plugin filled in a
			// value.
			for (int i = 0; i < PluginHost.DataSourceValueActionRequestorPlugins.Count; i++)
			{
				var prepopulatedDict = CreatePrePopulatedDict();
				var evtData = PluginHost.DataSourceValueActionRequestorPlugins[i].GetDataSourceValueActionData(prepopulatedDict);

				// An unchanged pre-populated dictionary has only null values, so it counts as no
				// request.
				if (evtData != null && evtData.Any(entry => entry.Value != null))
				{
					HandleDataSourceValueActionRequestData(evtData);
					shouldReturn = true;
				}
			}

			return shouldReturn;
		}

		public static bool HandleDataSourceValueActionRequest(IDataSourceValueActionRequestor actionRequestor)
		{
			var prepopulatedDict = CreatePrePopulatedDict();
			var evtData = actionRequestor.GetDataSourceValueActionData(prepopulatedDict);

			if (evtData != null && evtData.Any(entry => entry.Value != null))
			{
				// Processing failures are logged inside, so true here means data was supplied, not
				// that it was saved.
				HandleDataSourceValueActionRequestData(evtData);

				return true;
			}

			return false;
		}

		private static IDictionary<string, string> CreatePrePopulatedDict()
		{
			// Plugins fill these keys in place. "Value" and "Timestamp" are not pre-populated and
			// are read only if the plugin adds them.
			IDictionary<string, string> d = new Dictionary<string, string>(3);
			d.Add("DataSourceId", null);
			d.Add("DataSourceName", null);
			d.Add("Action", null);
			d.Add("Expires", null);

			return d;
		}

		private static void HandleDataSourceValueActionRequestData(IDictionary<string, string> evtData)
		{
			if (evtData == null || evtData.Count == 0) return;

			try
			{
				// Int32.MinValue marks that no id was given, which makes GetDataSource fall back
				// to a lookup by name.
				int dataSourceId = evtData.ContainsKey("DataSourceId") && evtData["DataSourceId"] != null ? Int32.Parse(evtData["DataSourceId"]) : Int32.MinValue;
				string dataSourceName = evtData.ContainsKey("DataSourceName") ? evtData["DataSourceName"] : null;
				DataSource ds = GetDataSource(dataSourceId, dataSourceName);

				if (!evtData.ContainsKey("Action")) throw new PluginException("No action requested for data source value.");

				Action action;

				try
				{
					// Enum.Parse matches the member name case-sensitively and also accepts numeric
					// text. "Save" or "0" gives Save, while "5" gives an undefined value that
					// GetDataSourceValue rejects as unsupported.
					action = (Action)Enum.Parse(typeof(Action), evtData["Action"]);
				}
				catch
				{
					throw new PluginException(string.Format("Invalid action requested for scenario ({0}).", evtData["Action"]));
				}

				var dataSourceValue = GetDataSourceValue(evtData, action, ds);

				HandleParsedEventData(dataSourceValue, action);
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__PLUGINS,
					string.Format("Failed to perform event requested by plugin. Error:{0}",
						LogHelper.BuildExceptionString(ex)));
			}
		}

		private static DataSourceValue GetDataSourceValue(IDictionary<string, string> evtData, Action action, DataSource ds)
		{
			switch(action)
			{
				case Action.Save:
					{
						// A present key with a null value passes this check and is stored as a
						// null value.
						if (!evtData.ContainsKey("Value")) throw new PluginException("Plugin dictionary is missing value key.");

						DateTime expires = GetExpirationDateTime(evtData, ds);
						DateTime localTimestamp = DateTime.Now;
						DateTime timestamp = GetTimestamp(evtData);
						string value = evtData["Value"];
						
						return new DataSourceValue
						{
							AdditionalData = "Provided by plugin",
							DataSourceID = ds.ID,
							Expires = expires,
							LocalTimestamp = localTimestamp,
							Timestamp = timestamp,
							Value = value
						};
					}
			}

			throw new PluginException(String.Format("Action {0} is not supported.", action.ToString()));
		}

		private static DateTime GetTimestamp(IDictionary<string, string> evtData)
		{
			if (evtData.ContainsKey("Timestamp") && evtData["Timestamp"] != null) return DateTime.Parse(evtData["Timestamp"]);
			else return DateTime.Now;
		}

		private static DateTime GetExpirationDateTime(IDictionary<string, string> evtData, DataSource ds)
		{
			if (evtData.ContainsKey("Expires") && evtData["Expires"] != null) return DateTime.Parse(evtData["Expires"]);
			else
			{
				// Adding a maximal limit to the current time would run past DateTime.MaxValue and
				// throw, so such limits map straight to MaxValue. Otherwise a 10-minute limit
				// gives now plus 10 minutes.
				if (ds.ExpirationLimit.RepresentsMaxValue()) return DateTime.MaxValue;
				return DateTime.Now.Add(ds.ExpirationLimit);
			}
		}

		private static DataSource GetDataSource(int dataSourceId, string dataSourceName)
		{
			DataSource ds;

			// When an id is given, the name only serves as a cross-check, and a mismatch is
			// rejected only when both the stored and the requested names are present.
			if (dataSourceId != Int32.MinValue)
			{
				ds = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource.GetDataSourceById(dataSourceId, false);

				if (ds != null && !string.IsNullOrEmpty(ds.Name) && dataSourceName != null && !ds.Name.Equals(dataSourceName))
					throw new PluginException(
						string.Format("A plugin requested an action for the data source with id {0} and name {1} but the data source with the given id had a name of {2}.",
										dataSourceId, dataSourceName, ds.Name));

				return ds;
			}
			
			ds = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource.GetDataSourceByName(dataSourceName, false);

			if (ds == null)
				throw new PluginException(
					String.Format("A plugin requested an action for the data source with name {0} but no data source with the given name exists.",
						dataSourceName));

			return ds;
		}

		private static void HandleParsedEventData(DataSourceValue dsv, Action action)
		{
			switch (action)
			{
				case Action.Save:
					{
						WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(dsv, SourceType.Plugin);
						return;
					}
			}

			throw new PluginException(String.Format("Action {0} is not supported.", action.ToString()));
		}

		private enum Action
		{
			Save = 0,
		}
	}
}
