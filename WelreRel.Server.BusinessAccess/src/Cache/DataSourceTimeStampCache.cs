using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.DataCollection.Brokers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WelreRel.Server.BusinessAccess.Cache
{
    /// <summary>
    /// Provides static access to safely modify the timestamp that is used by the TimeStamp comparison class to check whether a data source value has updated since the last trigger evaluation.
    /// </summary>
    public static class DataSourceTimeStampCache
    {
        #region fields

        /// <summary>
        /// The name of the lock used.
        /// </summary>
        private const string LockName = "DataSourceValueExpiration";

        /// <summary>
        /// A dictionary that holds the dataSource value expiration acess
        /// </summary>
        private static readonly Dictionary<int, DateTime?> ScenarioDataSourceTimeStampCache
            = new Dictionary<int, DateTime?>();

        /// <summary>
        /// A list of data sources are referenced for triggering as well as the expiration date of 
        /// the current normal value.
        /// </summary>
        private static readonly Dictionary<int, DateTime> DataSourceValueExpirationCache
            = new Dictionary<int, DateTime>();


        /// <summary>
        /// Sync lock object.
        /// </summary>
        private static readonly object DataSourceValueExpirationSyncLock = new object();

        #endregion

        #region public methods


        /// <summary>
        /// Gets the TimeStamp stored in cache for a certain Scenario Trigger.
        /// </summary>
        /// <param name="scenarioId">Id of the Scenario signaling the trigger.</param>
        /// <returns>TimeStamp as a nullable DateTime.</returns>
        public static DateTime? GetTimeStampForScenarioTrigger(int scenarioId)
        {
            // Returns null both for an unknown scenario and for one stored with a null timestamp.
            if (!ScenarioDataSourceTimeStampCache.ContainsKey(scenarioId))
                return null;
            return ScenarioDataSourceTimeStampCache[scenarioId];
        }

        /// <summary>
        /// Clears any existing TimeStamp stored for a certian Scenario Trigger.
        /// </summary>
        /// <param name="scenarioId">Id of the Scenario signaling the trigger.</param>
        public static void ClearTimeStampForScenarioTrigger(int scenarioId)
        {
            if (!ScenarioDataSourceTimeStampCache.ContainsKey(scenarioId))
                return;
            ScenarioDataSourceTimeStampCache.Remove(scenarioId);
        }

        /// <summary>
        /// Updates any cached TimeStamp for a certain trigger source with the provided value.
        /// </summary>
        /// <param name="scenarioId">Id of the Scenario signaling the trigger.</param>
        /// <param name="value">The update TimeStamp value as a nullable DateTime.</param>
        public static void UpdateTimeStampForScenarioTrigger(int scenarioId, DateTime? value)
        {
            // Add or overwrite. A null value is still stored as an entry, so the scenario stays
            // among the keys the bulk updates walk.
            if (!ScenarioDataSourceTimeStampCache.ContainsKey(scenarioId))
                ScenarioDataSourceTimeStampCache.Add(scenarioId, value);
            else
                ScenarioDataSourceTimeStampCache[scenarioId] = value;
        }

        /// <summary>
        /// Updates cached TimeStamps for all trigger sources to the provided value.
        /// </summary>
        /// <param name="value">The update TimeStamp value as a nullable DateTime.</param>
        public static void UpdateTimeStampsForAllScenarioTriggers(DateTime? value)
        {
            // Keys are copied first because writing through the indexer while enumerating Keys
            // would invalidate the enumerator. Only scenarios already cached are touched; none are
            // added.
            List<int> keys = ScenarioDataSourceTimeStampCache.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
                ScenarioDataSourceTimeStampCache[keys[i]] = value;
        }

        /// <summary>
        /// Updates cached TimeStamps for all trigger sources to take the value of the latest 
        /// registered DataSource value.
        /// </summary>
        public static void UpdateTimeStampsForAllScenarioTriggersToTheirLatestDataSourceValue()
        {
            // A single reference time is used for every evaluation, so all rule sets are judged at
            // the same instant.
            DateTime now = DateTime.Now;

            // Traverse all Scenario entries in cache and retrieve the individual EntityRuleSets
            List<int> keys = ScenarioDataSourceTimeStampCache.Keys.ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                //// Using timestamps since the last evaluation is not applicable here. 
                List<EntityRuleSet> ers = BusinessInstances.EntityRuleSet
                    .GetEntityRuleSetsByEntityIdAndEntityTypeName(keys[i], typeof(Scenario).FullName);

                // Traverse and check individual EntityRuleSets
                DataSourceAccess.DataSourceEntity dataSourceAccess = DataCollection.BusinessInstances.DataSource;
                DataSourceAccess.DataSourceValueEntity dataSourceValueAccess = DataCollection.BusinessInstances.DataSourceValue;
                // Evaluate takes both accessors by ref, so the timestamp lookup below uses
                // whatever instances it left in them.
                for (int j = 0; j < ers.Count; j++)
                {
                    // Check whether the entity rule set has become fulfilled
                    bool isFulfilled = 
                        DataCollection.BusinessInstances.RuleSetEvaluation.Evaluate(ers[j], now, ref dataSourceAccess, ref dataSourceValueAccess)
                            .Fulfilled;

                    // If not continue to next rule set
                    if (!isFulfilled)
                        continue;

                    // Update the TimeStamp for the Scenario trigger
                    DateTime? controllingValueTimeStamp = 
                        GetTimeStampForTriggerControllingValue(ers[j], dataSourceAccess, dataSourceValueAccess, now);
                    // A fulfilled rule set without any DataSource-controlled value leaves the
                    // stored timestamp as it was. When several rule sets are fulfilled, the last
                    // one with a timestamp wins, not the newest timestamp.
                    if (controllingValueTimeStamp.HasValue)
                    {
                        UpdateTimeStampForScenarioTrigger(keys[i], controllingValueTimeStamp);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the timestamp for a trigger controlling value in an entity rule set.
        /// </summary>
        /// <param name="ers">Entity rule set to investigate.</param>
        /// <param name="dsAccess">Used DataSource access.</param>
        /// <param name="dsvAccess">User DataSourceValue access.</param>
        /// <param name="reference">Date time to work from, should always be now.</param>
        /// <returns>Time stamp as DateTime, null if not trigger is controlling.</returns>
        private static DateTime? GetTimeStampForTriggerControllingValue(
            EntityRuleSet ers,
            DataSourceAccess.DataSourceEntity dsAccess,
            DataSourceAccess.DataSourceValueEntity dsvAccess,
            DateTime reference)
        {
            List<AbstractEntityAccess> entityAccessses = new List<AbstractEntityAccess>() { dsAccess, dsvAccess };

            EntityValueBroker valueBroker = new EntityValueBroker(ref entityAccessses);
            DateTime val = GetTimeStampForTriggerControllingValue(ers, valueBroker, reference);
            // DateTime.MinValue is the internal result for no controlling value; callers see it as
            // null.
            return val != DateTime.MinValue ? (DateTime?)val : null;
        }

        /// <summary>
        /// Gets the timestamp of the latest DataSource value used for conclusive decision in the provided EntityRuleSet.
        /// </summary>
        /// <param name="ers">Target EntityRuleSet.</param>
        /// <param name="valueBroker">Entity value broker.</param>
        /// <param name="reference">Reference point in time.</param>
        /// <returns>TimeStamp as a DateTime.</returns>
        private static DateTime GetTimeStampForTriggerControllingValue(EntityRuleSet ers, EntityValueBroker valueBroker, DateTime reference)
        {
            // Nested rule sets are only consulted when Rules is empty; a rule set holding both
            // uses its rules alone.
            if (ers.Rules.Count > 0)
                return GetTimeStampForTriggerControllingValue(ers.Rules, valueBroker, reference);
            else
                return GetTimeStampForTriggerControllingValue(ers.RuleSets, valueBroker, reference);
        }

        /// <summary>
        /// Gets the timestamp of the latest DataSource value used for conclusive decision in the provided EntityRuleSets.
        /// </summary>
        /// <param name="entityRuleSets">Target EntityRuleSets.</param>
        /// <param name="valueBroker">Entity value broker.</param>
        /// <param name="reference">Reference point in time.</param>
        /// <returns>TimeStamp as a DateTime.</returns>
        private static DateTime GetTimeStampForTriggerControllingValue(List<EntityRuleSet> entityRuleSets, EntityValueBroker valueBroker, DateTime reference)
        {
            // MinValue doubles as the nothing-found result: an empty list returns it, and the
            // public-facing overload turns it into null.
            DateTime latest = DateTime.MinValue;
            for (int i = 0; i < entityRuleSets.Count; i++)
            {
                DateTime tmp = GetTimeStampForTriggerControllingValue(entityRuleSets[i], valueBroker, reference);
                if (tmp > latest)
                    latest = tmp;
            }
            return latest;
        }


        /// <summary>
        /// Gets the timestamp of the latest DataSource value used for conclusive decision in the provided EntityRules.
        /// </summary>
        /// <param name="entityRules">Target EntityRules.</param>
        /// <param name="valueBroker">Entity value broker.</param>
        /// <param name="reference">Reference point in time.</param>
        /// <returns>TimeStamp as a DateTime.</returns>
        private static DateTime GetTimeStampForTriggerControllingValue(List<EntityRule> entityRules, EntityValueBroker valueBroker, DateTime reference)
        {
            DateTime latest = DateTime.MinValue;
            for (int i = 0; i < entityRules.Count; i++)
            {
                DateTime tmp = GetTimeStampForTriggerControllingValue(entityRules[i], valueBroker, reference);
                if (tmp > latest)
                    latest = tmp;
            }
            return latest;
        }

        /// <summary>
        /// Gets the timestamp of the latest DataSource value used for conclusive decision in the provided EntityRule.
        /// </summary>
        /// <param name="er">Target EntityRule.</param>
        /// <param name="valueBroker">Broker to retrieve values from.</param>
        /// <param name="reference">Reference point in time.</param>
        /// <returns>TimeStamp as a DateTime or DateTime.MinValue if no conclusive decision was made by the rule.</returns>
        private static DateTime GetTimeStampForTriggerControllingValue(EntityRule er, EntityValueBroker valueBroker, DateTime reference)
        {
            // Check whether the provided entity has a type and id
            if (string.IsNullOrEmpty(er.EntityTypeName) ||
                string.IsNullOrEmpty(er.EntityId))
                return DateTime.MinValue;

            // Only the values of DataSource type entities are handled.
            if (er.EntityTypeName.Equals(typeof(DataSource).FullName))
            {
                // Retrieve the latest value for the entity
                List<DataSourceValue> values = valueBroker.BrokeValues(ref er, reference);

                if (values != null && values.Count > 0)
                {
                    // Takes the newest timestamp strictly before DateTime.Now, not before
                    // reference, so values stamped in the future do not count. Example: values at
                    // 10:00, 10:05 and 10:20 checked at 10:10 give 10:05.
                    DateTime latest =
                        values
                        .OrderByDescending(v => v.Timestamp)
                        .Where(v => v.Timestamp < DateTime.Now)
                        .Select(v => v.Timestamp)
                        .FirstOrDefault();
                    return latest;
                }

                // No values, or a null list from the broker, yields the MinValue sentinel.
                return DateTime.MinValue;
            }
            else
                throw new NotSupportedException(string.Format("EntityTypeName {0} not supported.", er.EntityTypeName));
        }

        /// <summary>
        /// Updates the data source value expiration cache using collection of data source values
        /// which are separated based on their data source id. The function then picks the next
        /// value that will succeeded by latests timestamp for all data sources referenced by the
        /// values.
        /// </summary>
        /// <param name="dataSourceValues">
        /// Collection of data source values which are mixed and matched based on different criterias.
        /// </param>
        public static void UpdateDataSourceValueExpirationInfo(IEnumerable<DataSourceValue> dataSourceValues)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
            lock (DataSourceValueExpirationSyncLock)
            {
                // Every group is compared against this one instant.
                DateTime now = DateTime.Now;

                // Select a timestamp and data source value for all data sources referenced by the
                // provided data source values.
                var dataSourceIDsToExpiration =
                    dataSourceValues.GroupBy(v => new { v.DataSourceID }).Select(
                        g => new
                                 {
                                     g.Key.DataSourceID,
                                     NextToExpire =
                                        g.Select(subv => subv).OrderByDescending(val => val.Expires).FirstOrDefault()
                                 });

                // Clear the cache and update expiration times with the next to expire data source values
                DataSourceValueExpirationCache.Clear();
                // The cache was cleared above, so it is rebuilt only from these values and any
                // data source missing from the input loses its entry. NextToExpire holds the value
                // with the latest Expires in its group, not the earliest.
                foreach (var kvp in dataSourceIDsToExpiration)
                {
                    // Only expirations still in the future are stored, so a data source whose
                    // latest value has already expired gets no entry and is not reported by the
                    // expiry checks.
                    if (kvp.NextToExpire.Expires > now)
                    {
                        if (DataSourceValueExpirationCache.ContainsKey(kvp.DataSourceID))
                        {
                            var val = DataSourceValueExpirationCache[kvp.DataSourceID];

                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("DataSourceValueExpiration cache already contains value for data source with ID {0}. Expiration cache contains {1} but proposed value was {2}.", kvp.DataSourceID, val, kvp.NextToExpire.Expires));
                            try
                            {
                                DataSourceValueExpirationCache.Remove(kvp.DataSourceID);
                                DataSourceValueExpirationCache.Add(kvp.DataSourceID, kvp.NextToExpire.Expires);
                                LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("Readd of value was successfull."));
                            }
                            catch
                            { LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("Second attempt failed.")); }
                        }
                        else
                        {
                            DataSourceValueExpirationCache.Add(kvp.DataSourceID, kvp.NextToExpire.Expires);
                        }
                    }
                }
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
        }


        /// <summary>
        /// Updates the data source value expiration cache using DataSource and its values.
        /// </summary>
        /// <param name="dataSource">Target DataSource.</param>
        /// <param name="dataSourceValues">Values to updated cache with.</param>
        public static void UpdateDataSourceValueExpirationInfo(DataSource dataSource, IEnumerable<DataSourceValue> dataSourceValues)
        {
            if (dataSource == null)
                throw new System.ArgumentNullException("dataSource");

            UpdateDataSourceValueExpirationInfo(dataSource.ID, dataSourceValues);
        }

        /// <summary>
        /// Updates the data source value expiration cache of with values of an data source id.
        /// </summary>
        /// <param name="dataSourceId">Target DataSource id.</param>
        /// <param name="dataSourceValues">Values to update cache with.</param>
        public static void UpdateDataSourceValueExpirationInfo(int dataSourceId, IEnumerable<DataSourceValue> dataSourceValues)
        {
            // A null sequence throws; an empty one only clears this data source's entry.
            if (dataSourceValues == null)
                throw new System.ArgumentNullException("dataSourceValues");

            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
            lock (DataSourceValueExpirationSyncLock)
            {
                DateTime now = DateTime.Now;

                // FirstOrDefault gives null for an empty sequence, which the check below handles.
                // Example: values expiring at 10:30 and 11:00 store 11:00.
                var dataSourceNextToExpire = dataSourceValues.Select(subv => subv).OrderByDescending(val => val.Expires).FirstOrDefault();

                // The old entry goes first, so an empty sequence, or one whose latest value has
                // already expired, leaves this data source without an entry.
                if(DataSourceValueExpirationCache.ContainsKey(dataSourceId))
                    DataSourceValueExpirationCache.Remove(dataSourceId);

                if (dataSourceNextToExpire != null && dataSourceNextToExpire.Expires > now)
                {
                    if (DataSourceValueExpirationCache.ContainsKey(dataSourceId))
                    {
                        var val = DataSourceValueExpirationCache[dataSourceId];

                        LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("DataSourceValueExpiration cache already contains value for data source with ID {0}. Expiration cache contains {1} but proposed value was {2}.", dataSourceId, val, dataSourceNextToExpire.Expires));
                        try
                        {
                            DataSourceValueExpirationCache.Remove(dataSourceId);
                            DataSourceValueExpirationCache.Add(dataSourceId, dataSourceNextToExpire.Expires);
                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("Readd of value was successfull."));
                        }
                        catch
                        { LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("Second attempt failed.")); }
                    }
                    else
                    {
                        DataSourceValueExpirationCache.Add(dataSourceId, dataSourceNextToExpire.Expires);
                    }
                }
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
        }


        /// <summary>
        /// Checks whether or not any data source has expired based on the internal expiration cache.
        /// </summary>
        public static bool DataSourceValueHasExpired
        {
            get
            {
                try
                {
                    LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                    bool result;
                    lock (DataSourceValueExpirationSyncLock)
                    {
                        // An empty cache reports false. Entries are stored only with future
                        // expirations, so true means at least one stored expiry has passed since
                        // it was stored.
                        result = DataSourceValueExpirationCache.Count == 0 ? false
                                     : DataSourceValueExpirationCache.Values.Any(v => v < DateTime.Now);
                    }
                    LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
                    return result;
                }
                catch (System.NullReferenceException e)
                {
                    // Only NullReferenceException is caught and reported as not expired; other
                    // exceptions reach the caller.
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - ValueEvaluation", string.Format("Failed to check data source expiration. Error: {0}", LogHelper.BuildExceptionString(e)));
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks whether or not the expiration time for a specific data source has become expired indicating a necessary evaluation.
        /// </summary>
        /// <param name="dsId">Id of data source to check.</param>
        /// <returns>True if necessary, otherwise false.</returns>
        public static bool DataSourceValueHasExpiredByDataSourceId(int dsId)
        {
            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);
                lock (DataSourceValueExpirationSyncLock)
                {
                    // An id that is not cached reports false.
                    if (DataSourceValueExpirationCache.Count == 0)
                        return false;
                    else if (DataSourceValueExpirationCache.Any(kvp => kvp.Key == dsId && kvp.Value < DateTime.Now))
                        return true;
                    return false;
                }
            }
            catch (System.NullReferenceException e)
            {
                LogHelper.Logger.LogError("BusinessAccessDataCollection - ValueEvaluation", string.Format("Failed to check data source expiration. Error: {0}", LogHelper.BuildExceptionString(e)));
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns inside the lock.
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        /// <summary>
        /// Gets all data source ids that have expired values.
        /// </summary>
        /// <returns>List of data source ids with expired values.</returns>
        public static List<KeyValuePair<int, DateTime>> GetDataSourceIdsWithExpiredValues()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            List<KeyValuePair<int, DateTime>> result;
            try
            {
                lock (DataSourceValueExpirationSyncLock)
                {
                    // ToList copies the matches while the lock is held, so the caller can iterate
                    // after it is released. Expired entries stay cached, and repeated calls return
                    // them again until they are removed or replaced.
                    result = DataSourceValueExpirationCache.Where(v => v.Value < DateTime.Now).ToList();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            return result;
        }

        /// <summary>
        /// Removes an data source id from the value expiration list, which should be done when locally initiating an update for a DataSource.
        /// </summary>
        /// <param name="dataSourceId">Id of target data source.</param>
        public static void RemoveDataSourceIdFromExpirationList(int dataSourceId)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            lock (DataSourceValueExpirationSyncLock)
            {
                // Removing an id that is not cached is not an error; it is only logged.
                if (!DataSourceValueExpirationCache.Remove(dataSourceId))
                    LogHelper.Logger.LogWarning("BusinessAccessDataCollection - ValueEvaluation", string.Format("Failed to remove data source with id {0} from expiration list. Data source is not stored in list.", dataSourceId));
            }

            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
        }

        /// <summary>
        /// Gets the next data source value expiration time.
        /// </summary>
        /// <returns>DateTime.MaxValue if no value is expiring otherwise value expiration date.</returns>
        public static DateTime GetNextDataSourceValueExpiration()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            DateTime nextToExpire;
            try
            {
                // Lock and do work
                lock (DataSourceValueExpirationSyncLock)
                {
                    if (DataSourceValueExpirationCache.Count == 0)
                        return DateTime.MaxValue;

                    DateTime now = DateTime.Now;
                    // Past expirations are filtered out, so a time already passed is never
                    // returned and MaxValue means nothing is pending. Example: entries at 09:50,
                    // 10:20 and 10:40 checked at 10:00 give 10:20.
                    List<DateTime> futureExpirations
                        = DataSourceValueExpirationCache.Where(entry => entry.Value > now).Select(entry => entry.Value).ToList();

                    if (!futureExpirations.Any())
                        return DateTime.MaxValue;

                    DateTime val = futureExpirations.Min();
                    nextToExpire = val.Ticks == 0 ? DateTime.MaxValue : val;
                }
            }
            finally
            {
                // Unlock
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }

            return nextToExpire;
        }

        #endregion
    }
}
