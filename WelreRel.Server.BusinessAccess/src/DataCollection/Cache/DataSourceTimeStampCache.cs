/*
 * Keeps two process-wide caches used during data collection. The first maps a scenario id to a
 * timestamp. That timestamp can be set directly, or refreshed by evaluating the scenario's entity
 * rule sets and walking their rules recursively to find the newest past value timestamp of the
 * data sources they reference. The second maps a data source id to the latest expiry among its
 * values. UpdateDataSourceValueExpirationInfo rebuilds it wholesale, and the query and removal
 * methods read or trim it under one shared lock, logging each lock take and release. StaticStore
 * separately holds a static list of file system watcher containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection.Brokers;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using DataSourceAccess;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Cache
{

    #region public static class DataSourceTimeStampCache

    public static class DataSourceTimeStampCache
    {
        /// <summary>
        /// Used only as the label passed to the lock logging calls; the object actually locked is
        /// DataSourceValueExpirationSyncLock.
        /// </summary>
        private const string LockName = "DataSourceValueExpiration";

        // Keys are Id of Trigger
        private static Dictionary<int, DateTime?> _scenarioDataSourceTimeStampCache = new Dictionary<int, DateTime?>();

        // Keys are Id of DataSource
        private static Dictionary<int, DateTime> _dataSourceValueExpirationCache = new Dictionary<int, DateTime>();

        // Lock to protect access to _dataSourceValueExpirationCache from multiple threads
        private static readonly object DataSourceValueExpirationSyncLock = new object();

        #region Scenario Trigger DataSource TimeStamp Cache Methods

        /// <summary>
        /// Returns null both for an unknown id and for an id stored with a null timestamp, so
        /// callers cannot tell the two apart from the result.
        /// </summary>
        public static DateTime? GetTimeStampForScenarioTrigger( int scenarioId )
        {
            return _scenarioDataSourceTimeStampCache.ContainsKey( scenarioId ) ? _scenarioDataSourceTimeStampCache[ scenarioId ] : null;
        }

        /// <summary>
        /// Removing an id that is not cached is a no-op.
        /// </summary>
        public static void ClearTimeStampForScenarioTrigger( int scenarioId )
        {
            if ( !_scenarioDataSourceTimeStampCache.ContainsKey( scenarioId ) )
                return;

            _scenarioDataSourceTimeStampCache.Remove( scenarioId );
        }

        /// <summary>
        /// Upsert: adds the id if it is new, otherwise overwrites it; a null value is stored as is
        /// rather than removing the entry.
        /// </summary>
        public static void UpdateTimeStampForScenarioTrigger( int scenarioId, DateTime? value )
        {
            if ( !_scenarioDataSourceTimeStampCache.ContainsKey( scenarioId ) )
                _scenarioDataSourceTimeStampCache.Add( scenarioId, value );
            else
                _scenarioDataSourceTimeStampCache[ scenarioId ] = value;
        }

        /// <summary>
        /// The keys are copied into a list first so the loop writes to the dictionary without
        /// enumerating it at the same time. Only ids already cached are changed; none are added.
        /// </summary>
        public static void UpdateTimeStampsForAllScenarioTriggers( DateTime? value )
        {
            List<int> inList = _scenarioDataSourceTimeStampCache.Keys.ToList();

            for ( int i = 0; i < inList.Count; i++ )
            {
                _scenarioDataSourceTimeStampCache[ inList[ i ] ] = value;
            }
        }

        /// <summary>
        /// For each cached id, loads the entity rule sets attached to the Scenario with that id and
        /// evaluates each one. For every fulfilled set that yields a timestamp, the cached value is
        /// overwritten, so when several sets are fulfilled the last one in list order wins, not the
        /// latest time. Ids with no fulfilled set, or no timestamp, keep their previous value.
        /// </summary>
        public static void UpdateTimeStampsForAllScenarioTriggersToTheirLatestDataSourceValue()
        {
            List<int> inList = _scenarioDataSourceTimeStampCache.Keys.ToList();

            for ( int i = 0; i < inList.Count; i++ )
            {
                List<EntityRuleSet> ersList = BusinessInstances.EntityRuleSet.GetEntityRuleSetsByEntityIdAndEntityTypeName( inList[ i ], typeof( Scenario ).FullName );

                // Get a fresh copy of deep loaded data source and data source value
                DataSourceEntity dsAccess = BusinessInstances.DataSource;
                // Both access objects are passed by ref to Evaluate, which may replace them. The
                // same instances are then reused for this scenario's later rule sets and handed to
                // the timestamp lookup.
                DataSourceValueEntity dsvAccess = BusinessInstances.DataSourceValue;

                // Start evaluation
                for ( int j = 0; j < ersList.Count; j++ )
                {
                    bool ruleHasFulfilled = BusinessInstances.RuleSetEvaluation.Evaluate( ersList[ j ], ref dsAccess, ref dsvAccess ).Fulfilled;

                    if ( ruleHasFulfilled )
                    {
                        // The lookup runs only for fulfilled sets and uses the same data source
                        // and value access objects the evaluation just used.
                        DateTime? triggerTimeStamp = GetTimeStampForTriggerControllingValue( ersList[ j ], dsAccess, dsvAccess );
                        if ( triggerTimeStamp.HasValue )
                            UpdateTimeStampForScenarioTrigger( inList[ i ], triggerTimeStamp );
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the two access objects in the list EntityValueBroker expects. It then maps the
        /// DateTime.MinValue sentinel, which means no usable value was found, to null so the caller
        /// skips the update.
        /// </summary>
        private static DateTime? GetTimeStampForTriggerControllingValue( EntityRuleSet ers, DataSourceEntity dsAccess, DataSourceValueEntity dsvAccess )
        {
            List<AbstractEntityAccess> ae = new List<AbstractEntityAccess>();
            ae.Add( dsAccess );
            ae.Add( dsvAccess );
            EntityValueBroker valueBroker = new EntityValueBroker( ref ae );
            DateTime result = GetTimeStampForTriggerControllingValue( ers, valueBroker );
            return ( result == DateTime.MinValue ? (DateTime?) null : result );
        }

        /// <summary>
        /// A rule set with direct rules is judged by those rules alone; its nested rule sets are
        /// only consulted when Rules is empty. For example, a set with one rule and two child sets
        /// looks only at that rule.
        /// </summary>
        private static DateTime GetTimeStampForTriggerControllingValue( EntityRuleSet ers, EntityValueBroker valueBroker )
        {
            return ers.Rules.Count > 0
                       ? GetTimeStampForTriggerControllingValue( ers.Rules, valueBroker )
                       : GetTimeStampForTriggerControllingValue( ers.RuleSets, valueBroker );
        }

        /// <summary>
        /// Takes the maximum over the child sets, starting from MinValue, so an empty list yields
        /// MinValue. For example, children returning 10:00, MinValue and 09:30 give 10:00.
        /// </summary>
        private static DateTime GetTimeStampForTriggerControllingValue( List<EntityRuleSet> entityRuleSets, EntityValueBroker valueBroker )
        {
            DateTime result = DateTime.MinValue;

            for ( int i = 0; i < entityRuleSets.Count; i++ )
            {
                DateTime timestamp = GetTimeStampForTriggerControllingValue( entityRuleSets[ i ], valueBroker );
                if ( timestamp > result )
                    result = timestamp;
            }

            return result;
        }

        /// <summary>
        /// Same maximum as for rule sets, over individual rules; an empty list yields MinValue.
        /// </summary>
        private static DateTime GetTimeStampForTriggerControllingValue( List<EntityRule> entityRules, EntityValueBroker valueBroker )
        {
            DateTime result = DateTime.MinValue;

            for ( int i = 0; i < entityRules.Count; i++ )
            {
                DateTime timestamp = GetTimeStampForTriggerControllingValue( entityRules[ i ], valueBroker );
                if ( timestamp > result )
                    result = timestamp;
            }

            return result;
        }

        /// <summary>
        /// Rules missing a type name or entity id contribute MinValue. Only DataSource rules are
        /// handled, and any other type throws NotSupportedException, which propagates out of the
        /// refresh and stops the remaining scenarios. For a data source, the broker supplies its
        /// values and the greatest timestamp strictly before now is taken. With values at 08:00,
        /// 09:00 and 11:00 and now at 10:00, the result is 09:00. If every value is in the future,
        /// FirstOrDefault gives default(DateTime), which equals MinValue.
        /// </summary>
        private static DateTime GetTimeStampForTriggerControllingValue( EntityRule er, EntityValueBroker valueBroker )
        {
            if ( string.IsNullOrEmpty( er.EntityTypeName ) || string.IsNullOrEmpty( er.EntityId ) )
                return DateTime.MinValue;

            if ( er.EntityTypeName.Equals( typeof( DataSource ).FullName ) )
            {
                List<DataSourceValue> valueList = valueBroker.BrokeValues( ref er );
                if ( valueList != null && valueList.Count > 0 )
                {
                    DateTime result = valueList.OrderByDescending( v => v.Timestamp ).Where( v => v.Timestamp < DateTime.Now ).Select( v => v.Timestamp ).FirstOrDefault();
                    return result;
                }

                return DateTime.MinValue;
            }

            throw new NotSupportedException( string.Format( "EntityTypeName {0} not supported.", er.EntityTypeName ) );
        }

        #endregion

        /// <summary>
        /// Updates the list of data source value aggregation expiration date/timestamps.
        /// </summary>
        /// <param name="dataSourceValues">The values that should be readded in the list.</param>
        public static void UpdateDataSourceValueExpirationInfo( DataSourceValue[] dataSourceValues )
        {
            // The take is logged before the lock is actually acquired, so a wait on the lock
            // happens after this log entry.
            LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

            lock ( DataSourceValueExpirationSyncLock )
            {
                DateTime now = DateTime.Now;
                // Groups by DataSourceID and, for each source, keeps the value with the latest
                // Expires, despite the NextToExpire name. For example, source 5 with values
                // expiring at 12:00 and 14:00 keeps 14:00. The query is deferred and only reads
                // the passed array, so running it after the Clear below is fine.
                var groupedNextValueToExpireList = dataSourceValues.GroupBy( v => new { v.DataSourceID }, v => v ).Select( g => new { DataSourceID = g.Key.DataSourceID, NextToExpire = g.Select( subv => subv ).OrderByDescending( val => val.Expires ).FirstOrDefault() } );

                // The cache is rebuilt from the passed array alone, so data sources absent from it
                // lose their entry.
                _dataSourceValueExpirationCache.Clear();

                foreach ( var groupedNextValueToExpire in groupedNextValueToExpireList )
                {
                    // Only keep values that have not expired yet
                    if ( groupedNextValueToExpire.NextToExpire.Expires > now )
                    {
                        // Check if this kind of entity is already in the list
                        if ( _dataSourceValueExpirationCache.ContainsKey( groupedNextValueToExpire.DataSourceID ) )
                        {
                            DateTime existingExpiration = _dataSourceValueExpirationCache[ groupedNextValueToExpire.DataSourceID ];

                            LogHelper.Logger.LogWarning( "BusinessAccessDataCollection - Collection", string.Format( "DataSourceValueExpiration cache already contains value for data source with ID {0}. Expiration cache contains {1} but proposed value was {2}.", groupedNextValueToExpire.DataSourceID, existingExpiration, groupedNextValueToExpire.NextToExpire.Expires ) );

                            // Remove the value and readd it. We need to get correct date values in the system.
                            try
                            {
                                _dataSourceValueExpirationCache.Remove( groupedNextValueToExpire.DataSourceID );
                                _dataSourceValueExpirationCache.Add( groupedNextValueToExpire.DataSourceID, groupedNextValueToExpire.NextToExpire.Expires );

                                LogHelper.Logger.LogWarning( "BusinessAccessDataCollection - Collection", string.Format( "Readd of value was successfull." ) );
                            }
                            catch ( Exception )
                            {
                                LogHelper.Logger.LogWarning( "BusinessAccessDataCollection - Collection", string.Format( "Second attempt failed." ) );
                            }
                        }
                        else
                            _dataSourceValueExpirationCache.Add( groupedNextValueToExpire.DataSourceID, groupedNextValueToExpire.NextToExpire.Expires );
                    }
                }
            }

            LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
        }

        /// <summary>
        /// Determines whether any data source value has expired.
        /// </summary>
        public static bool DataSourceValueHasExpired
        {
            get
            {
                try
                {
                    // Because the update only stores expiries that were in the future, this
                    // becomes true once the clock passes any stored expiry. It stays true until
                    // that entry is removed or the cache is rebuilt.
                    LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

                    bool returnMe;

                    lock ( DataSourceValueExpirationSyncLock )
                    {
                        // An empty cache reports false without scanning.
                        if ( _dataSourceValueExpirationCache.Count == 0 )
                            returnMe = false;
                        else
                            returnMe = _dataSourceValueExpirationCache.Values.Any( v => v < DateTime.Now );
                    }

                    LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
                    return returnMe;
                }
                catch ( NullReferenceException ex )
                {
                    // On a NullReferenceException the result is false; the lock release is not
                    // logged on this path.
                    LogHelper.Logger.LogError( "BusinessAccessDataCollection - ValueEvaluation", string.Format( "Failed to check data source expiration. Error: {0}", LogHelper.BuildExceptionString( ex ) ) );
                    return false;
                }
            }
        }

        /// <summary>
        /// Determines whether the value of a specific data source has expired.
        /// </summary>
        public static bool DataSourceValueHasExpiredByDataSourceId( int dsId )
        {
            try
            {
                LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

                lock ( DataSourceValueExpirationSyncLock )
                {
                    // Returns true only if dsId is present and its expiry is before now; an
                    // unknown id gives false. The finally block logs the release on every path,
                    // including these early returns.
                    if ( _dataSourceValueExpirationCache.Count == 0 )
                        return false;

                    // Get dsId with value.ToExpire and check if its expired already
                    if ( _dataSourceValueExpirationCache.Any( kvp => kvp.Key == dsId && kvp.Value < DateTime.Now ) )
                        return true;

                    return false;
                }
            }
            catch ( NullReferenceException ex )
            {
                LogHelper.Logger.LogError( "BusinessAccessDataCollection - ValueEvaluation", string.Format( "Failed to check data source expiration. Error: {0}", LogHelper.BuildExceptionString( ex ) ) );
                return false;
            }
            finally
            {
                LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
            }
        }

        /// <summary>
        /// Gets the data source ids with expired values.
        /// </summary>
        /// <returns></returns>
        public static List<KeyValuePair<int, DateTime>> GetDataSourceIdsWithExpiredValues()
        {
            LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

            try
            {
                lock ( DataSourceValueExpirationSyncLock )
                {
                    // ToList runs inside the lock, so the caller gets a snapshot of id and expiry
                    // pairs that later cache changes do not affect.
                    return _dataSourceValueExpirationCache.Where( v => v.Value < DateTime.Now ).ToList();
                }
            }
            finally
            {
                LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
            }
        }

        /// <summary>
        /// Removes a data source with a specific id from the expiration list.
        /// </summary>
        /// <param name="dataSourceId"></param>
        public static void RemoveDataSourceIdFromExpirationList( int dataSourceId )
        {
            LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

            lock ( DataSourceValueExpirationSyncLock )
            {
                // Remove returns false for an id that is not cached; that case only logs a warning
                // and changes nothing.
                if ( !_dataSourceValueExpirationCache.Remove( dataSourceId ) )
                    LogHelper.Logger.LogWarning( "BusinessAccessDataCollection - ValueEvaluation",
                                                 string.Format( "Failed to remove data source with id {0} from expiration list. Data source is not stored in list.", dataSourceId ) );
            }

            LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
        }

        /// <summary>
        /// Gets the next data source value expiration.
        /// If nothing is known, DateTime.MaxValue is returned.
        /// </summary>
        /// <returns>Date timestamp containing next value expiration.</returns>
        public static DateTime GetNextDataSourceValueExpiration()
        {
            // Returns the earliest expiry still in the future. With entries at 09:00, 11:00 and
            // 13:00 and now at 10:00, the result is 11:00. MaxValue is returned when the cache is
            // empty or every entry has already expired.
            LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), LockName );

            try
            {
                lock ( DataSourceValueExpirationSyncLock )
                {
                    if ( _dataSourceValueExpirationCache.Count == 0 )
                        return DateTime.MaxValue;

                    DateTime now = DateTime.Now;

                    List<DateTime> dateList = _dataSourceValueExpirationCache.Where( entry => entry.Value > now ).Select( entry => entry.Value ).ToList();
                    if ( !dateList.Any() )
                        return DateTime.MaxValue;

                    DateTime minimum = dateList.Min();
                    return minimum.Ticks == 0 ? DateTime.MaxValue : minimum;
                }
            }
            finally
            {
                LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), LockName );
            }
        }
    }

    #endregion

    #region public sealed class StaticStore
    /// <summary>
    /// The constructor does nothing and the only member is static, so every caller shares the same
    /// list no matter how many instances exist.
    /// </summary>
    public sealed class StaticStore
    {
        public StaticStore()
        {
        }

        /// <summary>
        /// An auto-property with no initializer, so it stays null until some caller assigns a list.
        /// </summary>
        public static List<FileSystemWatcherEngine.FileSystemWatcherContainer> FileSystemWatcherContainers
        {
            get;
            set;
        }        
    }

    #endregion
}
