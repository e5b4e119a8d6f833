using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using WelreRel.Server.Plugins;

namespace WelreRel.Server.BusinessAccess.Plugins.Engines
{
    /// <summary>
    /// Lets plugins request actions on data sources through a string dictionary.
    /// </summary>
    public static class DataSourceActionRequestorEvents
    {
        #region Private static data members

        private enum Action
        {
            Collect
        }

        #endregion
        
        #region Static engine methods

        /// <summary>
        /// Polls every registered requestor plugin. Returns true if at least one of them returned
        /// an entry with a non-null value.
        /// </summary>
        public static bool HandleDataSourceActionRequest()
        {
            if (PluginHost.DataSourceActionRequestorPlugins == null)
                return false;

            var result = false;

            // Every plugin receives a dictionary of its own, so values filled in by one plugin
            // are not taken as the next one's request.
            for (var i = 0; i < PluginHost.DataSourceActionRequestorPlugins.Count; i++)
            {
                var fullDict = CreatePrePopulatedDict();
                var evtData = PluginHost.DataSourceActionRequestorPlugins[i].GetDataSourceActionData(fullDict);
                // A null result, or one with all values null, means this plugin made no request.
                if (evtData == null || !evtData.Any(entry => entry.Value != null))
                    continue;

                HandleDataSourceActionRequestData(evtData);

                result = true;
            }

            return result;
        }

        /// <summary>
        /// Handles a single requestor. Unlike the overload above, a null requestor is not checked.
        /// </summary>
        public static bool HandleDataSourceActionRequest(Server.Plugins.Interfaces.ActionRequests.IDataSourceActionRequestor actionRequestor)
        {
            var fullDict = CreatePrePopulatedDict();

            var evtData = actionRequestor.GetDataSourceActionData(fullDict);
            if (evtData != null && evtData.Any(entry => entry.Value != null))
            {
                HandleDataSourceActionRequestData(evtData);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-fills the keys that plugins are expected to set. Null means not requested.
        /// </summary>
        private static IDictionary<string, string> CreatePrePopulatedDict()
        {
            var dict = new Dictionary<string, string>(3);
            dict.Add("DataSourceId", null);
            dict.Add("DataSourceName", null);
            dict.Add("Action", null);
            return dict;
        }

        /// <summary>
        /// Parses the given data dictionary and takes action of parsed action request data.
        /// </summary>
        /// <param name="evtData">Dictionary containing instructions to handle.</param>
        private static void HandleDataSourceActionRequestData(IDictionary<string, string> evtData)
        {
            if (evtData == null || evtData.Count == 0)
                return;

            try
            {
                // int.MinValue marks a missing id. A non-numeric id throws FormatException, which
                // is caught and logged below.
                var dsId = evtData.ContainsKey("DataSourceId") && evtData["DataSourceId"] != null ? int.Parse(evtData["DataSourceId"]) : int.MinValue;
                var dsName = evtData.ContainsKey("DataSourceName") ? evtData["DataSourceName"] : null;
                var ds = GetDataSource(dsId, dsName);


                // The data source is resolved before the action is validated, so a bad data source
                // is reported first.
                if (!evtData.ContainsKey("Action")) throw new PluginException("No action requested for data source.");

                Action action;
                try
                {
                    // Enum.Parse is case-sensitive here and also accepts numeric strings such as
                    // "0".
                    action = (Action)Enum.Parse(typeof(Action), evtData["Action"]);
                }
                catch
                {
                    throw new PluginException(string.Format("Invalid action requested for data source ({0}).", evtData["Action"]));
                }
                

                HandleParsedEventData(ds, action);
            }
            catch (Exception ex)
            {
                // All failures are logged and not rethrown, so one bad request does not stop the
                // other plugins.
                LogHelper.Logger.LogWarning("BusinessAccess - Plugins", string.Format("Failed to perform event requested by plugin. Error:{0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        /// <summary>
        /// Get the data source that is designated for the plugin request.
        /// </summary>
        /// <param name="dataSourceId">The id of the data source that was requested. May be <see cref="int.MinValue"/> indicating that no id was found and instead the name should be used.</param>
        /// <param name="dataSourceName">The name of the data source that was requested. May be <see cref="string.Empty"/> in which case the id should be used.</param>
        /// <returns>The data source which was requested using id or name.</returns>
        private static DataSource GetDataSource(int dataSourceId, string dataSourceName)
        {
            // The id takes priority over the name whenever an id is supplied.
            DataSource ds;
            // First try the id.
            if (dataSourceId != int.MinValue)
            {
                ds = DataCollection.BusinessInstances.DataSource.GetDataSourceById(dataSourceId, false);
                // When both an id and a name are given, they must agree. The name check is skipped
                // if either name is empty or null.
                if (ds != null && !string.IsNullOrEmpty(ds.Name) && dataSourceName != null && !ds.Name.Equals(dataSourceName))
                    throw new PluginException(string.Format("A plugin requested an action for the data source with id {0} and name {1} but the data source with the given id had a name of {2}.", dataSourceId, dataSourceName, ds.Name));

                // May return null if no data source has that id. Only the name path throws in that
                // case.
                return ds;
            }

            // else try the name.
            ds = DataCollection.BusinessInstances.DataSource.GetDataSourceByName(dataSourceName, false);
            // No data source was found under the name, including when the name is null.
            if (ds == null)
                throw new PluginException(string.Format("A plugin requested an action for the data source with name {0} but no data source with the given name exists.", dataSourceName));

            return ds;
        }

        private static void HandleParsedEventData(DataSource ds, Action action)
        {
            // Only Collect exists. The default case guards against new enum values that are not
            // yet handled.
            switch(action)
            {
                case Action.Collect:
                    DataCollectorEngine.Instance.Collect(ds);
                    break;

                default:
                    throw new PluginException(string.Format("Action {0} is not supported.", action.ToString()));
            }
        }

        #endregion
    }
}
