/*
 * Manages data sources, their groups and their collected values between callers and the
 * data-access classes that return typed dataset rows. Each nested entity class reads from the
 * shared entity pool, or from the database when that kind's pool status is not OpenForBusiness or
 * its entity marker is invalid, and then refills the pool and stamps its marker. Writes reach the
 * database first and then, mostly in finally blocks, update markers, write an entity log entry,
 * refresh value caches and force rule evaluation. Pool statuses are static and shared, and
 * InitializePools runs from whichever constructor first sees the collection status Uninitialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using WelreRel.Common;
using WelreRel.Common.Abstract;
using WelreRel.Common.EntityMapping;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.DataAccess.ExternalData.DataSources;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;
using DataSource = WelreRel.Common.Entities.DataSource;

namespace WelreRel.Server.BusinessAccess.DataCollection
{
    /// <summary>
    /// The outer object mainly owns pool start-up. The data work lives in the nested
    /// DataSourceEntity, DataSourceGroupEntity and DataSourceValueEntity classes. They read the
    /// static status fields declared here and call InitializePools through a new DataSourceAccess
    /// when those fields are still Uninitialized.
    /// </summary>
    public sealed class DataSourceAccess : AbstractAccess
    {
        /// <summary>
        /// Holds one pool status per entity kind. Each Get method reads its status to choose
        /// between the pool and the database, and then writes back whatever FlagAndUpdatePool
        /// returns. Because the fields are static, a status change made by one accessor instance is
        /// seen by all others.
        /// </summary>
        internal class PoolStatusProperties
        {
            /// <summary>
            /// Volatile makes status changes visible across threads, but the check-then-set in
            /// InitializePools is not atomic.
            /// </summary>
            static volatile PoolStatus _dataSourcePoolStatus = PoolStatus.Uninitialized;
            /// <summary>
            /// When pooling is switched off globally, InitializePools sets this to Disabled.
            /// Otherwise InitializePools never touches it, so it moves on only through
            /// GetDataSourceValues.
            /// </summary>
            static volatile PoolStatus _dataSourceValuePoolStatus = PoolStatus.Uninitialized;
            /// <summary>
            /// Set to Initializing, OpenForBusiness or Disabled by InitializePools. After that it
            /// changes only through the value returned by FlagAndUpdatePool in GetDataSourceGroups.
            /// </summary>
            static volatile PoolStatus _dataSourceGroupPoolStatus = PoolStatus.Uninitialized;

            internal static PoolStatus DataSources
            {
                get { return _dataSourcePoolStatus; } 
                set { _dataSourcePoolStatus = value; }
            }

            internal static PoolStatus DataSourceValues 
            {
                get { return _dataSourceValuePoolStatus; }
                set { _dataSourceValuePoolStatus = value; }
            }

            internal static PoolStatus DataSourceGroups
            {
                get { return _dataSourceGroupPoolStatus; }
                set { _dataSourceGroupPoolStatus = value; }
            }

            /// <summary>
            /// Resets the three per-kind statuses so that the next read of each kind goes to the
            /// database. PoolCollectionStatus is left as it is, so this alone does not cause
            /// InitializePools to run again.
            /// </summary>
            internal static void SetAllToUninitialized()
            {
                DataSources = PoolStatus.Uninitialized;
                DataSourceValues = PoolStatus.Uninitialized;
                DataSourceGroups = PoolStatus.Uninitialized;
            }
        }

        /// <summary>
        /// Holds the three data-access objects that every database call in this file goes through.
        /// Each one is kept in a static field and is created on first use, so all nested entity
        /// classes share the same instances.
        /// </summary>
        internal sealed class DataInstances
        {
            static DataSourceDataAccess _dataSourceDataAccess;
            static DataSourceValueDataAccess _dataSourceValueDataAccess;
            static DataSourceGroupDataAccess _dataSourceGroupDataAccess;

            internal static DataSourceDataAccess DataSource
            {
                // Lazy creation without a lock. Concurrent first calls may each create an
                // instance, and the last one written is kept.
                get { return _dataSourceDataAccess ?? (_dataSourceDataAccess = new DataSourceDataAccess()); }
            }

            internal static DataSourceValueDataAccess DataSourceValue
            {
                get { return _dataSourceValueDataAccess ?? (_dataSourceValueDataAccess = new DataSourceValueDataAccess()); }
            }

            internal static DataSourceGroupDataAccess DataSourceGroup
            {
                get { return _dataSourceGroupDataAccess ?? (_dataSourceGroupDataAccess = new DataSourceGroupDataAccess()); }
            }
        }

        /// <summary>
        /// Runs once, before DataSourceAccess is first used. Creating the instance already runs
        /// InitializePools through the instance constructor's own check, so the explicit call that
        /// follows returns at once. If initialization throws here, the runtime wraps the exception
        /// in a TypeInitializationException, and every later use of the type in the process fails
        /// the same way.
        /// </summary>
        static DataSourceAccess()
        {
            try
            {
                // Pools are built once per process. Both constructors check the status so
                // whichever access path runs first starts initialization.
                if (DataSourceAccess.PoolCollectionStatus == PoolStatus.Uninitialized)
                    new DataSourceAccess().InitializePools();
            }
            catch (Exception ex)
            {
                // The exception is logged with its full text before being rethrown. The bare throw
                // keeps the original stack trace for whoever catches it.
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>
        /// When initialization fails, it is logged and rethrown, so the caller gets the exception
        /// instead of an instance. Once the status has left Uninitialized, constructing the object
        /// costs only the status check.
        /// </summary>
        public DataSourceAccess()
        {
            try
            {
                if (DataSourceAccess.PoolCollectionStatus == PoolStatus.Uninitialized)
                    InitializePools();
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>
        /// Overall status of the pool collection, separate from the three per-kind statuses. It
        /// gates InitializePools and is read by all four constructors. It reaches OpenForBusiness
        /// only on the pooling-enabled path. If pooling is disabled, or if loading throws part way
        /// through, it stays Initializing, and InitializePools is not attempted again.
        /// </summary>
        static volatile PoolStatus poolCollectionStatus = PoolStatus.Uninitialized;
        internal static PoolStatus PoolCollectionStatus
        {
            get
            {
                return poolCollectionStatus;
            }
            set
            {
                poolCollectionStatus = value;
            }
        }

        /// <summary>
        /// Loads data sources and groups into the entity pool when pooling is enabled for them,
        /// then opens the collection. Each kind is loaded through its own entity accessor. Because
        /// that kind's status is already Initializing, the accessor goes to the database. The
        /// loaded array then replaces the pool contents, and the pool is stamped with the marker
        /// read from the database.
        /// </summary>
        protected override void InitializePools()
        {
            // Only an uninitialized collection proceeds. A second caller during Initializing
            // returns at once and reads from the database until the status is OpenForBusiness.
            if (PoolCollectionStatus != PoolStatus.Uninitialized)
                return;

            // This is set before any entity accessor is created below. Their constructors test for
            // Uninitialized, so without it each one would call back into InitializePools.
            PoolCollectionStatus = PoolStatus.Initializing;

            // Used only to name the access class in the log messages.
            string accessInstanceName = GetType().Name;

            // Pooling is switched on or off globally first, then separately for each entity type.
            if (Cache.EntityPool.PoolingEnabled)
            {
                if (Cache.EntityPool.PoolingOfSpecificEntityEnabled(typeof(WelreRel.Common.Entities.DataSource)))
                {
                    PoolStatusProperties.DataSources = PoolStatus.Initializing;

                    // Passing false skips PopulateWithValueData, so no values are read while the
                    // pool is being built.
                    DataSourceAccess.DataSourceEntity access_ds = new DataSourceAccess.DataSourceEntity();
                    WelreRel.Common.Entities.DataSource[] dataSources = access_ds.GetDataSources(false);
                    // With no rows the pool is not filled or marked, but the status still becomes
                    // OpenForBusiness. GetDataSources then relies on the marker check to reload.
                    if (dataSources.Length > 0)
                    {
                        // Reading dataSources[0] here is safe because the Length check above
                        // guarantees at least one element. It only supplies the entity type name
                        // for the log.
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", accessInstanceName, dataSources[0].GetType().Name));
                        // FreeAndRefillPool replaces whatever the pool held for DataSource with
                        // the freshly loaded array. The marker stamped on the next line is what
                        // later EntityMarkerValid checks compare against before the pool is
                        // trusted.
                        EntityPool.FreeAndRefillPool(dataSources, typeof(WelreRel.Common.Entities.DataSource));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(WelreRel.Common.Entities.DataSource), GetEntityMarkerFromDB(typeof(WelreRel.Common.Entities.DataSource)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", accessInstanceName, dataSources[0].GetType().Name));
                    }
                	
                    PoolStatusProperties.DataSources = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DataSources = PoolStatus.Disabled;
                }

                // Groups follow the same pattern as data sources. They are loaded through
                // DataSourceGroupEntity while their status is Initializing, so the first load
                // comes from the database.
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(WelreRel.Common.Entities.DataSourceGroup)))
                {
                    PoolStatusProperties.DataSourceGroups = PoolStatus.Initializing;

                    DataSourceAccess.DataSourceGroupEntity dataSourceGroupAccess = new DataSourceAccess.DataSourceGroupEntity();
                    // GetDataSourceGroups also writes the group status and marker itself. The
                    // refill and stamp below repeat that with the same array.
                    WelreRel.Common.Entities.DataSourceGroup[] dataSourceGroups = dataSourceGroupAccess.GetDataSourceGroups();
                    if (dataSourceGroups.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", accessInstanceName, dataSourceGroups[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(dataSourceGroups, typeof(WelreRel.Common.Entities.DataSourceGroup));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(WelreRel.Common.Entities.DataSourceGroup), GetEntityMarkerFromDB(typeof(WelreRel.Common.Entities.DataSourceGroup)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", accessInstanceName, dataSourceGroups[0].GetType().Name));
                    }
                	
                    PoolStatusProperties.DataSourceGroups = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DataSourceGroups = PoolStatus.Disabled;
                }

                // Values are not preloaded here. Their pool stays Uninitialized until the first
                // GetDataSourceValues reads the database.
                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            }
            else
            {
                // With pooling off globally, all three kinds are marked Disabled. From then on,
                // every Get method reads from the database on every call.
                PoolStatusProperties.DataSources = PoolStatus.Disabled;
                PoolStatusProperties.DataSourceGroups = PoolStatus.Disabled;
                PoolStatusProperties.DataSourceValues = PoolStatus.Disabled;
                LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", accessInstanceName));
            }
        }

        /// <summary>
        /// Reads, saves and deletes data sources, and answers value questions for a single source,
        /// such as the latest or in-range value and the values within a period. It implements
        /// IEntityRepository through GetAll and GetAllKeys at the end of the class.
        /// </summary>
        public sealed class DataSourceEntity : AbstractEntityAccess, IEntityRepository<WelreRel.Common.Entities.DataSource, int>
        {
            /// <summary>
            /// The constructor is internal. Instances are obtained through
            /// BusinessInstances.DataSource, as the calls elsewhere in this file show.
            /// </summary>
            internal DataSourceEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                    new DataSourceAccess().InitializePools();
            }

            public WelreRel.Common.Entities.DataSource[] GetDataSources(bool includeValueData)
            {
                // The database is read when the pool is not open or its marker is stale. Otherwise
                // a copy of the pool array is returned.
                if (PoolStatusProperties.DataSources == PoolStatus.Initializing || 
                    PoolStatusProperties.DataSources == PoolStatus.Disabled || 
                    PoolStatusProperties.DataSources == PoolStatus.Uninitialized || 
                    AbstractAccess.EntityMarkerValid(typeof(WelreRel.Common.Entities.DataSource)) == false)
                {
                    // Loads every data source row in one call. Each row is converted to an entity
                    // with GetEntityFromDataRow, in the same order as the rows.
                    WelreRel.Server.DataAccess.Schemas.ExternalData_V11 dataSources = DataInstances.DataSource.GetDataSources();
                    WelreRel.Common.Entities.DataSource[] entities = new WelreRel.Common.Entities.DataSource[dataSources.DataSources.Count];
                    for (int i = 0; i < entities.Length; i++)
                    {
                        entities[i] = GetEntityFromDataRow(dataSources.DataSources[i]);
                    }

                    // Let's update the pool with up to date information
                    PoolStatusProperties.DataSources = this.FlagAndUpdatePool(typeof(WelreRel.Common.Entities.DataSource), entities, PoolStatusProperties.DataSources);
                    
                    // We need to store the updated marker back to the pool to flag that the pool has been synced
                    if (PoolStatusProperties.DataSources != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(WelreRel.Common.Entities.DataSource), AbstractAccess.EntityPoolDataAccessInstance.GetEntityMarker(typeof(WelreRel.Common.Entities.DataSource)));

                    // Value data is added only after the pool and its marker have been updated. It
                    // comes from GetDataSourceValues, which can itself hit the database.
                    if (includeValueData)
                        PopulateWithValueData(ref entities);

                    // Let's see if any of the previously cached timestamps has changed expiary date
                    if (PoolStatusProperties.DataSources != PoolStatus.Initializing)
                    {
                        // The value cache is flattened across all sources so that every source's
                        // expiration info is recalculated after a reload.
                        Cache.DataSourceValueCache valCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;
                        Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(valCache.GetAllFlattened());
                    }

                    // Evaluation is forced after every reload from the database, whether or not
                    // anything changed.
                    InvocationEvalStateHelper.ForceEval();

                    return entities;
                }
                else
                {
                    // Pooled instances are shared, so populating value data mutates the cached
                    // objects too.
                    object[] rawEntities = EntityPool.GetAllFromPool(typeof(WelreRel.Common.Entities.DataSource));
                    // CopyTo into a DataSource array performs a typed copy. An element that is not
                    // a DataSource would make it throw instead of being skipped.
                    WelreRel.Common.Entities.DataSource[] dataSources = new WelreRel.Common.Entities.DataSource[rawEntities.Length];
                    rawEntities.CopyTo(dataSources, 0);

                    if (includeValueData)
                        PopulateWithValueData(ref dataSources);

                    return dataSources;
                }
            }

            /// <summary>
            /// Loads the full list, from the pool or the database, and scans it in order. It
            /// returns the first source with a matching ID, or null when none matches. With
            /// includeValueData set, value data is filled in for every data source, not only the
            /// one returned.
            /// </summary>
            public WelreRel.Common.Entities.DataSource GetDataSourceById(int id, bool includeValueData)
            {
                WelreRel.Common.Entities.DataSource[] dataSources = this.GetDataSources(includeValueData);
                if (dataSources == null) return null;
                else return dataSources.FirstOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Names are compared with the string equality operator, which is exact and
            /// case-sensitive. When several sources share a name, the first one in list order is
            /// returned.
            /// </summary>
            public WelreRel.Common.Entities.DataSource GetDataSourceByName(string name, bool includeLastValueData)
            {
                WelreRel.Common.Entities.DataSource[] dataSources = this.GetDataSources(includeLastValueData);
                if (dataSources == null) return null;
                else return dataSources.FirstOrDefault(ut => ut.Name == name);
            }

            /// <summary>
            /// For an existing source, the stored copy is read first to check read-only, to decide
            /// on rescheduling and to note whether values need resaving. The version stamp is then
            /// set, the row is built and saved. The finally block runs even when the save throws,
            /// so the marker update and the log entry happen either way; the log then carries newId
            /// -1.
            /// </summary>
            public int SaveDataSource(WelreRel.Common.Entities.DataSource d)
            {
                // An ID below 1 marks a new data source. Only existing ones are checked against
                // the stored copy for read-only, rescheduling and resave.
                bool isNewEntity = d.ID < 1;
                bool forceResave = false;
                // Starts at -1 and holds the database-assigned ID only once the save returns.
                int newId = -1;

                // Let's get rid of some typical errors
                if (d.ID > 0)
                {
                    // The comparison copy comes from GetDataSources, so it may be the pooled
                    // instance rather than a fresh database read.
                    WelreRel.Common.Entities.DataSource entityInDB = this.GetDataSourceById(d.ID, false);
                    // If the ID is not found, entityInDB is null, and NeedsRescheduling then
                    // dereferences it.
                    if (entityInDB != null &&
                        entityInDB.ReadOnly == true)
                        throw new InvalidOperationException(string.Format("DataSource with id {0} is readonly. DataSource can not be saved.", entityInDB.ID));

                    if (NeedsRescheduling(entityInDB, d))
                    {
                        // Reschedule changes NextRun and Status on d before the row is built from
                        // it, so the new schedule is saved with this call.
                        Reschedule(d);
                    }

                    // A changed ExpirationLimit also makes NeedsRescheduling true. The same edit
                    // therefore reschedules the source and later resaves its values.
                    if (NeedsResaveOfDataSourceValues(entityInDB, d))
                    {
                        forceResave = true;
                    }
                }
                
                // A new entity gets the constant version string in CreatedInVersion. An update
                // gets it in UpdatedInVersion, and CreatedInVersion is left as the caller supplied
                // it.
                if (isNewEntity)
                    d.CreatedInVersion = "3.2.1.0";
                else
                    d.UpdatedInVersion = "3.2.1.0";

                // The row is built only after rescheduling and version stamping, so both are
                // written by this save.
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow dr = GetDataRowFromEntity(d);

                try
                {
                    // There is currently no business rules that involves calling other services

                    newId = DataInstances.DataSource.SaveDataSource(dr);

                    return newId;
                }
                finally
                {
                    // Updates the DataSource entity marker. The Get methods test that marker
                    // through EntityMarkerValid before using the pool.
                    IntraCommunicationStore.UpdateEntityMarker<DataSource>(AbstractAccess.EntityPoolDataAccessInstance);

                    LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    DateTime now = DateTime.Now;
                    // AdditionalInfo names the executing method through reflection. The log type
                    // is always DataSource, and the operation is Add or Update depending on the ID
                    // the entity had on entry.
                    logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                     {
                                                         EntityID = newId,
                                                         Date = now,
                                                         EntityType = typeof(DataSource).Name,
                                                         Operation = (isNewEntity ? EntityOperation.Add : EntityOperation.Update).ToString(),
                                                         OperationRelatedID = null,
                                                         AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                     });

                    // Values are resaved only after the data source row is written, so the resave
                    // reads the new ExpirationLimit from d.
                    if (forceResave)
                    {
                        // This runs after the data source row is written, and only when
                        // ExpirationLimit changed against the stored copy.
                        this.ResaveDataSourceValuesWithNewExpirationData(d);
                    }

                    // Rules are re-evaluated only when the source is bound to rules. A source with
                    // no rules saves without forcing evaluation.
                    if (RuleRelationsPool.DataSourceIsBoundToRules(d.ID))
                    {
                        InvocationEvalStateHelper.ForceEval();
                    }
                }
            }

            /// <summary>
            /// Writes the last-stored time to the database first, then patches the matching pooled
            /// instance in place and adds it back to the pool. When the source is not in the pool,
            /// only the database changes. No entity marker is updated here.
            /// </summary>
            internal void UpdateLastValueStored(int dataSourceId, DateTime dateTimeLastStored)
            {
                DataInstances.DataSource.SaveDataSourceValueLastStoredDate(dataSourceId, dateTimeLastStored);

                // Let's also make sure the pool is updated
                WelreRel.Common.Entities.DataSource[] poolInstances = EntityPool.GetAllFromPool<WelreRel.Common.Entities.DataSource>();
                WelreRel.Common.Entities.DataSource dataSource = poolInstances.FirstOrDefault(ds => ds.ID == dataSourceId);
                if (dataSource != null)
                {
                    dataSource.LastValueStored = dateTimeLastStored;
                    EntityPool.AddToPool(dataSource, true);
                }
            }

            /// <summary>
            /// Recomputes Expires on the source's values from their Timestamp and the source's
            /// current ExpirationLimit. Only changed values are resaved. The value cache for this
            /// source and its expiration info are then rebuilt from that set.
            /// </summary>
            private void ResaveDataSourceValuesWithNewExpirationData(WelreRel.Common.Entities.DataSource d)
            {
                // Values come from the full value list filtered to this source, in ascending
                // Timestamp order.
                WelreRel.Common.Entities.DataSourceValue[] dsvs = this.GetDataSourceValuesByDataSourceId(d.ID);
                DataSourceValueEntity dsvAccess = BusinessInstances.DataSourceValue;

                DateTime now = DateTime.Now;
                List<WelreRel.Common.Entities.DataSourceValue> toResave = new List<WelreRel.Common.Entities.DataSourceValue>(dsvs.Length);

                for (int i = 0; i < dsvs.Length; i++)
                {
                    // A value is resaved with a new expiry while it would still be live under the
                    // new limit. With a limit of 2 hours, a value stamped at 09:00 gets Expires
                    // 11:00 when checked at 10:30. With an infinite limit every value gets
                    // DateTime.MaxValue.
                    if (d.ExpirationLimit.RepresentsMaxValue() || dsvs[i].Timestamp.Add(d.ExpirationLimit) >= now)
                    {
                        dsvs[i].Expires = d.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dsvs[i].Timestamp.Add(d.ExpirationLimit);
                        toResave.Add(dsvs[i]);
                    }
                    else if (!d.ExpirationLimit.RepresentsMaxValue() && dsvs[i].Expires == DateTime.MaxValue)
                    {
                        // A value already past a new finite limit is changed only if it had never
                        // expired before. It then gets an Expires in the past: stamped 06:00 with
                        // a 2-hour limit gives 08:00, already expired at 10:30. Expired values
                        // that had a finite expiry are left as they are.
                        dsvs[i].Expires = dsvs[i].Timestamp.Add(d.ExpirationLimit);
                        toResave.Add(dsvs[i]);
                    }
                }

                // When no value changed, the caches and the expiration list are not touched.
                if (toResave.Count > 0)
                {
                    LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", string.Format("Resaving {0} data source values for data source with ID {1} and name {2} due to change of expiration data.", toResave.Count, 
                        d.ID, string.IsNullOrEmpty(d.Name) ? "N/A" : d.Name));

                    // With an infinite limit nothing can expire, so the source leaves the
                    // expiration list before the values are saved.
                    if (d.ExpirationLimit.RepresentsMaxValue())
                    {
                        Cache.DataSourceTimeStampCache.RemoveDataSourceIdFromExpirationList(d.ID);
                    }

                    // The save goes through the chunked SaveDataSourceValues path rather than one
                    // SaveDataSourceValue call per value. The StaticStore.DataSourceValuesSaving
                    // flag is set while it runs.
                    dsvAccess.SaveDataSourceValues(toResave, SourceType.Internal);

                    Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;
                    // The cache for this source is replaced with only the resaved values. Values
                    // not resaved drop out of the cache until the next reload.
                    dsvCache.Clear(d.ID);
                    dsvCache.AddRange(d.ID, toResave);
                    // The expiration info for this source is recalculated from the same resaved
                    // values that now fill its cache.
                    Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(d.ID, toResave);
                }
            }

            /// <summary>
            /// A partial update that writes only LastRun, NextRun and Status for the given source.
            /// The ds object itself is not changed. Null dates are passed through as they are. It
            /// returns the ID given back by the data-access call, or the exception propagates after
            /// the finally block has run.
            /// </summary>
            public int SaveDataSourceNextRunAndStatus(WelreRel.Common.Entities.DataSource ds, DateTime? lastRun, DateTime? nextRun, WelreRel.Common.Entities.DataSourceStatus status)
            {
                int id = -1;
                try
                {
                    // The status is stored as its enum name, which is what GetEntityFromDataRow
                    // parses back with Enum.Parse.
                    id = DataSourceAccess.DataInstances.DataSource.SaveDataSourceRunDatesAndStatus(ds.ID, lastRun, nextRun, status.ToString());

                    return id;
                }
                finally
                {
                    // The marker update, the UpdatePartly log entry and the conditional rule
                    // evaluation all run even when the database call fails.
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSource>(AbstractAccess.EntityPoolDataAccessInstance);

                    LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    DateTime now = DateTime.Now;
                    logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                     {
                                                         EntityID = ds.ID,
                                                         Date = now,
                                                         EntityType = ds.GetType().Name,
                                                         Operation = EntityOperation.UpdatePartly.ToString(),
                                                         OperationRelatedID = null,
                                                         AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                     });

                    if (RuleRelationsPool.DataSourceIsBoundToRules(ds.ID))
                    {
                        InvocationEvalStateHelper.ForceEval();
                    }
                }
            }

            /// <summary>
            /// Looks up the source through the pool-or-database path without value data, then
            /// delegates to the entity overload.
            /// </summary>
            public bool CreateAndSaveFailureValue(int dataSourceId, DateTime? forcedExpirationDate, out WelreRel.Common.Entities.DataSourceValue saved)
            {
                WelreRel.Common.Entities.DataSource dataSource = this.GetDataSourceById(dataSourceId, false);
                return CreateAndSaveFailureValue(dataSource, forcedExpirationDate, out saved);
            }

            /// <summary>
            /// Creates a value carrying the source's FailureValue, saves it as Internal, logs an
            /// Update on the data source and refreshes the source's expiration info. It returns
            /// true and hands back the saved value with its ID. Every failure reaches the caller as
            /// an exception.
            /// </summary>
            public bool CreateAndSaveFailureValue(WelreRel.Common.Entities.DataSource ds, DateTime? forcedExpirationDate, out WelreRel.Common.Entities.DataSourceValue saved)
            {
                // A source without a failure value cannot produce one, so this throws instead of
                // saving an empty value.
                if (string.IsNullOrEmpty(ds.FailureValue))
                    throw new InvalidOperationException(string.Format("DataSource with ID {0}, Name {1} does not have a defined failure value.", ds.ID, ds.Name ?? "N/A"));

                DataSourceValueEntity dsvAccess = BusinessInstances.DataSourceValue;

                WelreRel.Common.Entities.DataSourceValue failureValue = this.CreateFailureValue(ds, forcedExpirationDate);

                // An Internal save does not refresh expiration info inside SaveDataSourceValue,
                // which is why it is refreshed explicitly below.
                int id = dsvAccess.SaveDataSourceValue(failureValue, SourceType.Internal);
                failureValue.ID = id;

                WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry.SaveEntityLogEntry(new EntityLogEntry()
                                                                           {
                                                                               EntityID = ds.ID,
                                                                               Date = DateTime.Now,
                                                                               EntityType = ds.GetType().Name,
                                                                               Operation = EntityOperation.Update.ToString(),
                                                                               OperationRelatedID = null,
                                                                               AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                                           });

                Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                // The cache is read after SaveDataSourceValue added the new failure value, so the
                // expiration info includes it.
                Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(ds.ID, dsvCache.Get(ds.ID));

                saved = failureValue;

                return true;
            }

            /// <summary>
            /// Builds an unsaved failure value with ID 0, stamped with the current time, marked
            /// IsFailureValue and carrying the source's FailureValue as its Value.
            /// </summary>
            private WelreRel.Common.Entities.DataSourceValue CreateFailureValue(WelreRel.Common.Entities.DataSource ds, DateTime? forcedExpirationDate)
            {
                if (string.IsNullOrEmpty(ds.FailureValue))
                    throw new InvalidOperationException(string.Format("DataSource with ID {0}, Name {1} does not have a defined failure value.", ds.ID, ds.Name ?? "N/A"));

                DateTime now = DateTime.Now;
                // An infinite ExpirationLimit maps to DateTime.MaxValue, because TimeSpan.MaxValue
                // added to now would overflow. A finite limit of 1 hour from 10:00 gives 11:00.
                DateTime expires = ds.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : now.Add(ds.ExpirationLimit);

                // A forced date overrides the computed expiry, including the never-expires case.
                if (forcedExpirationDate.HasValue)
                    expires = forcedExpirationDate.Value;

                return new WelreRel.Common.Entities.DataSourceValue
                {
                    AdditionalData = "Failure value",
                    DataSourceID = ds.ID,
                    DebugInfo = "Failure value",
                    Expires = expires,
                    LocalTimestamp = DateTime.Now,
                    Timestamp = DateTime.Now,
                    Value = ds.FailureValue,
                    IsFailureValue = true
                };
            }

            /// <summary>
            /// Uri, string and TimeSpan each overload the inequality operator to compare by value.
            /// Two different Uri instances with the same address therefore count as unchanged. The
            /// checks stop at the first difference found.
            /// </summary>
            private bool NeedsRescheduling(WelreRel.Common.Entities.DataSource original, WelreRel.Common.Entities.DataSource modified)
            {
                // Any listed setting change forces rescheduling. Changes to name, description,
                // group, parameters or storage limits do not.
                if (NeedsRescheduling(original.Polling, modified.Polling))
                {
                    return true;
                }
                else if (original.Address != modified.Address)
                {
                    return true;
                }
                else if (original.Enabled != modified.Enabled)
                { 
                    return true;
                }
                else if (original.EngineeringUnit != modified.EngineeringUnit)
                {
                    return true;
                }
                else if (original.EvaluateMinMaxValues != modified.EvaluateMinMaxValues)
                {
                    return true;
                }
                else if (original.ExpirationLimit != modified.ExpirationLimit)
                {
                    return true;
                }
                else if (original.FailureValue != modified.FailureValue)
                {
                    return true;
                }
                else if (NeedsRescheduling(original.Impersonation, modified.Impersonation))
                {
                    return true;
                }
                else if (original.MaxValue != modified.MaxValue)
                {
                    return true;
                }
                else if (original.MinValue != modified.MinValue)
                {
                    return true;
                }
                else // No change that needs rescheduling
                {
                    return false;
                }
            }

            private bool NeedsRescheduling(WelreRel.Common.Entities.DataSourcePollingConfiguration original, WelreRel.Common.Entities.DataSourcePollingConfiguration modified)
            {
                // Both null means no change. Exactly one null counts as a change, so both are
                // non-null past this point.
                if (original == null && modified != null)
                    return true;
                else if (original != null && modified == null)
                    return true;
                else if (original == null)
                    return false;

                // Turning polling on from Undefined reschedules. Turning it off, or switching between
                // two non-Undefined types with equal Value and Rate, does not.
                if (original.Type == DataSourcePollScheduleType.Undefined && modified.Type != DataSourcePollScheduleType.Undefined)
                {
                    return true;
                }
                else if (original.Value != modified.Value)
                {
                    // Value and Rate are nullable TimeSpans. A null against any span counts as a
                    // change, and two nulls count as equal.
                    return true;
                }
                else if (original.Rate != modified.Rate)
                {
                    return true;
                }
                else // No change that needs rescheduling
                {
                    return false;
                }
            }

            /// <summary>
            /// Follows the same null handling as the polling overload. Any change to the enabled
            /// flag, domain, password or user forces rescheduling, and each is compared as a plain
            /// value.
            /// </summary>
            private bool NeedsRescheduling(WelreRel.Common.Entities.ImpersonationConfiguration original, WelreRel.Common.Entities.ImpersonationConfiguration modified)
            {
                if (original == null && modified != null)
                    return true;
                else if (original != null && modified == null)
                    return true;
                else if (original == null)
                    return false;

                if (original.Enabled != modified.Enabled)
                {
                    return true;
                }
                else if (original.Domain != modified.Domain)
                {
                    return true;
                }
                else if (original.Password != modified.Password)
                {
                    return true;
                }
                else if (original.User != modified.User)
                {
                    return true;
                }
                else // No change that needs rescheduling
                {
                    return false;
                }
            }

            /// <summary>
            /// Values are resaved only for an ExpirationLimit change. Other edits, including min,
            /// max or failure value, leave stored values as they are.
            /// </summary>
            private bool NeedsResaveOfDataSourceValues(WelreRel.Common.Entities.DataSource original, WelreRel.Common.Entities.DataSource modified)
            {
                if (original.ExpirationLimit != modified.ExpirationLimit)
                {
                    return true;
                }
                else // No change that needs re-save
                {
                    return false;
                }
            }

            /// <summary>
            /// Sets the new NextRun and Status directly on src, without saving. The caller writes
            /// them with the row. A null source or a missing polling configuration throws
            /// EntityDataException.
            /// </summary>
            private void Reschedule(WelreRel.Common.Entities.DataSource src)
            {
                if (src == null)
                    throw new EntityDataException("DataSource is null.");

                if (src.Polling == null)
                    throw new EntityDataException("DataSource does not contain polling configuration.");

                // GetNextRunDate receives the current time, the poll Value and the Rate. Only
                // Manual and Time types change NextRun here.
                DataSourcePollingConfiguration pcc = src.Polling;

                // Only a source with a poll value and a type other than Undefined is rescheduled. Any
                // other type besides Manual and Time keeps its NextRun but still gets status
                // Unknown.
                if (pcc.Value.HasValue && pcc.Type != DataSourcePollScheduleType.Undefined)
                {
                    if (pcc.Type == DataSourcePollScheduleType.Manual)
                    {
                        // Let's run it right away, since it's a manual schedule
                        src.NextRun = DateTime.Now;
                    }
                    else if (pcc.Type == DataSourcePollScheduleType.Time)
                    {
                        // A missing rate is passed as a zero TimeSpan.
                        src.NextRun = DataCollectorEngine.GetNextRunDate(DateTime.Now, pcc.Value.Value, pcc.Rate.HasValue ? pcc.Rate.Value : new TimeSpan(0));
                    }

                    src.Status = DataSourceStatus.Unknown;
                }
            }

            /// <summary>
            /// Checks deletability for positive IDs, deletes the source row and all its values,
            /// then in the finally block updates both markers, logs on success, adjusts device
            /// modes and schedules recalculation. The finally steps run even when the check or the
            /// delete throws.
            /// </summary>
            public bool DeleteDataSourceById(int id)
            {
                bool isOk = false;
                try
                {
                    // IDs below 1 skip the deletability check but are still passed to the delete
                    // calls below.
                    if (id > 0)
                    {
                        WelreRel.Common.Entities.DataSource toDelete = this.GetDataSourceById(id, false);
                        if (toDelete != null &&
                            toDelete.CanBeDeleted == false)
                            throw new InvalidOperationException(string.Format("DataSource with id {0} can not be deleted.", toDelete.ID));
                    }

                    // Returns the data-access result unchanged. That result is what the log entry
                    // and the caller see.
                    isOk = DataInstances.DataSource.DeleteDataSourceById(id);

                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Calculations", "Removing DataSourceValues not needed anymore");
                    }

                    // Values are removed even if the source delete returned false.
                    DataInstances.DataSourceValue.DeleteDataSourceValuesByDataSourceId(id);

                    return isOk;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSource>(AbstractAccess.EntityPoolDataAccessInstance);
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSourceValue>(AbstractAccess.EntityPoolDataAccessInstance);

                    // A delete entry is logged only when the data-access call reported success.
                    if (isOk)
                    {
                        LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                        logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                         {
                                                             EntityID = id,
                                                             Date = DateTime.Now,
                                                             EntityType = typeof(WelreRel.Common.Entities.DataSource).Name,
                                                             Operation = EntityOperation.Delete.ToString(),
                                                             OperationRelatedID = null,
                                                             AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                         });
                    }

                    // Devices in ScheduleDriven mode that are no longer tied to an enabled rule-bound
                    // schedule fall back to Manual. This runs even when the delete failed.
                    AdjustDeviceModeTypesOfDeletedDataSource(id);

                    // We need to recalculate current value, as one or two values are removed
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();

                    // Evaluation is forced on every delete attempt, successful or not.
                    InvocationEvalStateHelper.ForceEval();
                }
            }
            /// <summary>
            /// When the option includes EntitiesLinkedOneToOne, every entity rule set is checked
            /// for a reference to this source before the source is deleted. Without that flag, rule
            /// sets are ignored and only DeleteDataSourceById runs.
            /// </summary>
            public bool DeleteDataSourceByIdWithOptions(int dataSourceId, DeletionOption option)
            {
                bool isOkToContinue = true;

                // We need to get rid of custom ruleset referencing the data source first, as we might have cyclic references. 
                // A custom ruleset might reference a ds and a ds might reference a custom ruleset, which means iterative deletion might fail
                if ((option & DeletionOption.EntitiesLinkedOneToOne) == DeletionOption.EntitiesLinkedOneToOne)
                {
                    RuleAccess.EntityRuleSetEntity access = WelreRel.Server.BusinessAccess.BusinessInstances.EntityRuleSet;
                    WelreRel.Common.Entities.EntityRuleSet[] entityRuleSets = access.GetEntityRuleSets();
                    foreach (WelreRel.Common.Entities.EntityRuleSet entityRuleSet in entityRuleSets)
                    {
                        string[] entityTypes = entityRuleSet.GetEntityTypeNames();
                        int[] datasourceIds = entityRuleSet.GetDataSourceIds();
                        // Entity types are matched against the full type name of DataSource. A
                        // rule set with no entity types, or one covering only another type, falls
                        // through both branches untouched.
                        bool containsMatchingDataSourceId = datasourceIds.Contains(dataSourceId);

                        // A ruleset is deleted only when it covers just DataSource entities and
                        // just this one source. Shared rulesets throw instead, so the delete stops
                        // before the data source is touched.
                        if (entityTypes.Length == 1 && entityTypes[0].Equals(typeof(WelreRel.Common.Entities.DataSource).FullName))
                        {
                            // Deleting source 7: a DataSource-only rule set listing only 7 is
                            // deleted first, one listing 7 and 9 throws, and one listing only 9 is
                            // left alone. Once any rule set delete returns false, later matching
                            // rule sets are skipped by the short circuit, but the loop still runs
                            // and can still throw.
                            if (datasourceIds.Length == 1 && containsMatchingDataSourceId)
                            {
                                // There is only a need to delete the ruleset if the dataSourceId of the ds to delete is actually bound to the custom ruleset
                                isOkToContinue = isOkToContinue && access.DeleteEntityRuleSetById(entityRuleSet.ID);
                            }
                            else if (datasourceIds.Length > 1 && containsMatchingDataSourceId)
                            {
                                // If the ruleset is bound to other datasources, they need to be dealt with from the gui normally
                                throw new NotImplementedException("Does not support deletion of data source bound to an EntityRuleSet that is bound to sibling data sources.");                                
                            }
                            else
                            {
                                // Nothing that needs to be done here, as the ruleset is not bound to the specified datasource
                            }
                        }
                        else if (entityTypes.Length > 1 && containsMatchingDataSourceId)
                        {
                            throw new NotImplementedException("Does not support deletion of data source bound to an EntityRuleSet that is bound another type of entity as well.");
                        }
                    }
                }

                // Let's delete the datasource itself
                isOkToContinue = isOkToContinue ? this.DeleteDataSourceById(dataSourceId) : false;

                // The data source itself is deleted only when every rule set delete before it
                // succeeded. Otherwise false is returned and the source stays.
                return isOkToContinue;
            }

            public bool DeleteDataSourcesByIdWithOptions(int[] dataSourceIds, DeletionOption option)
            {
                bool isOkToContinue = true;
                for (int i = 0; i < dataSourceIds.Length; i++)
                {
                    // After the first failure the remaining IDs are not processed, and false is
                    // returned.
                    isOkToContinue = isOkToContinue ? this.DeleteDataSourceByIdWithOptions(dataSourceIds[i], option) : false;
                }
                // An empty array returns true without deleting anything.
                return isOkToContinue;
            }

            /// <summary>
            /// Answers from the value cache only, never the database, newest Timestamp first.
            /// Without skipInvalidValues, it returns the newest cached value as is, failure values
            /// included. With it, bounds apply whenever min or max parse, even when
            /// EvaluateMinMaxValues is off. With min 0 and max 100, values "50" at 10:00, "150" at
            /// 11:00 and "abc" at 12:00 yield the unexpired 10:00 value.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceValue GetDataSourceValueLastCollectedByDataSourceId(int dataSourceId, bool skipInvalidValues)
            {
                Cache.DataSourceValueCache access = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;
                ICollection<WelreRel.Common.Entities.DataSourceValue> dsvs = access.Get(dataSourceId);
                WelreRel.Common.Entities.DataSourceValue[] valuesOrderedByTimestampDesc = dsvs.OrderByDescending(v => v.Timestamp).ToArray();
                
                if (skipInvalidValues)
                {
                    decimal maxV = -1;
                    decimal minV = -1;
                    bool min = false;
                    bool max = false;

                    // A source that does not exist gives null here, and reading MinValue then
                    // throws.
                    WelreRel.Common.Entities.DataSource dataSource = GetDataSourceById(dataSourceId, false);

                    // Bounds are parsed from the source's strings. A string that does not parse
                    // leaves its flag false, so that side is not checked.
                    if (!string.IsNullOrEmpty(dataSource.MinValue))
                        min = dataSource.MinValue.TryParseAsDecimal(out minV);

                    if (!string.IsNullOrEmpty(dataSource.MaxValue))
                        max = dataSource.MaxValue.TryParseAsDecimal(out maxV);

                    // Filtering applies only when a min or max parses. Values that are not numeric
                    // are skipped as invalid. Expired values are dropped only in the filtered
                    // branches.
                    if (min && max)
                    {
                        valuesOrderedByTimestampDesc = valuesOrderedByTimestampDesc.Where(v =>
                                v.Value != null && v.Value.TryParseAsDecimal(out decimal value) && value <= maxV && value >= minV && v.Expires > DateTime.Now).OrderByDescending(v => v.Timestamp).ToArray();
                    }
                    else if (min)
                    {
                        valuesOrderedByTimestampDesc = valuesOrderedByTimestampDesc.Where(v =>
                                v.Value != null && v.Value.TryParseAsDecimal(out decimal value) && value >= minV && v.Expires > DateTime.Now).OrderByDescending(v => v.Timestamp).ToArray();
                    }
                    else if (max)
                    {
                        valuesOrderedByTimestampDesc = valuesOrderedByTimestampDesc.Where(v =>
                                v.Value != null && v.Value.TryParseAsDecimal(out decimal value) && value <= maxV && v.Expires > DateTime.Now).OrderByDescending(v => v.Timestamp).ToArray();
                    }
                }

                // When the cache has no values, or filtering removed them all, null is returned
                // instead of throwing.
                if (valuesOrderedByTimestampDesc.Length == 0)
                    return null;
                else
                    return valuesOrderedByTimestampDesc[0];
            }

            /// <summary>
            /// Answers from the value cache alone. A source whose values are not in the cache
            /// reports false even if the database holds values for it.
            /// </summary>
            public bool HasCollectedAtLeastOneValue(int dataSourceId, ref DataSourceValueEntity access)
            {
                Cache.DataSourceValueCache dsc = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                ICollection<WelreRel.Common.Entities.DataSourceValue> dsvs = dsc.Get(dataSourceId);
                if (dsvs != null && dsvs.Count > 0)
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Loads every value through GetDataSourceValues, which may reload from the database,
            /// then keeps this source's values in ascending Timestamp order.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceValue[] GetDataSourceValuesByDataSourceId(int id)
            {
                DataSourceValueEntity access = BusinessInstances.DataSourceValue;
                return this.GetDataSourceValuesByDataSourceId(id, ref access);
            }

            /// <summary>
            /// Reads the cache when it is guaranteed to cover the whole period, otherwise all
            /// values through GetDataSourceValues. Both ends are inclusive and compared on
            /// LocalTimestamp, not Timestamp. A period from 08:00 to 09:00 therefore includes
            /// values stamped exactly 08:00 and 09:00, returned oldest first.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceValue[] GetDataSourceValuesByDataSourceIdAndPeriod(int dataSourceId, DateTime fromDate, DateTime toDate)
            {
                ICollection<WelreRel.Common.Entities.DataSourceValue> dsvs;
                if (WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.IsGuaranteedToContainValueForPeriod(dataSourceId, fromDate, toDate))
                    dsvs = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.Get(dataSourceId);
                else
                    dsvs = BusinessInstances.DataSourceValue.GetDataSourceValues();
                var valuesInPeriod = dsvs.Where(v => 
                        v.DataSourceID == dataSourceId && 
                        v.LocalTimestamp.CompareTo(fromDate) >= 0 && 
                        v.LocalTimestamp.CompareTo(toDate) <= 0
                       )
                        .OrderBy(v => v.LocalTimestamp);

                return valuesInPeriod.ToArray();
            }

            /// <summary>
            /// Every ScheduleDriven device is checked, whichever source it used, and any device no
            /// longer tied to an enabled rule-bound schedule is switched to Manual. A shallow clone
            /// is changed and saved, so the fetched device instance keeps its old mode.
            /// </summary>
            private void AdjustDeviceModeTypesOfDeletedDataSource(int deletedDataSourceId)
            {
                DeviceAccess.DeviceEntity dAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Device;
                WelreRel.Common.Entities.Device[] devices = dAccess.GetDevices();
                for (int i = 0; i < devices.Length; i++)
                {
                    if (devices[i].ModeType == DeviceModeType.ScheduleDriven)
                    {
                        if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(devices[i].ID) == false)
                        {
                            WelreRel.Common.Entities.Device newM = devices[i].ShallowClone();
                            newM.ModeType = DeviceModeType.Manual;
                            dAccess.SaveDevice(newM, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads every value and filters in memory, so the cost grows with the total number of
            /// values, not with this source's share.
            /// </summary>
            private WelreRel.Common.Entities.DataSourceValue[] GetDataSourceValuesByDataSourceId(int id, ref DataSourceValueEntity dsvAccess)
            {
                WelreRel.Common.Entities.DataSourceValue[] dsvs = dsvAccess.GetDataSourceValues();
                return dsvs.Where(v => v.DataSourceID == id).OrderBy(v => v.Timestamp).ToArray();
            }

            /// <summary>
            /// Fetches the value accessor once and reuses it for every data source in the array.
            /// </summary>
            private void PopulateWithValueData(ref WelreRel.Common.Entities.DataSource[] ds)
            {
                DataSourceValueEntity access = BusinessInstances.DataSourceValue;
                this.PopulateWithValueData(ref ds, ref access);
            }

            private void PopulateWithValueData(ref WelreRel.Common.Entities.DataSource[] ds, ref DataSourceValueEntity dsvAccess)
            {
                for (int i = 0; i < ds.Length; i++)
                {
                    this.PopulateWithValueData(ref ds[i], ref dsvAccess);
                }
            }

            /// <summary>
            /// Sets LastValue and UsedValue with their statuses, ignoring values stamped after now.
            /// With evaluation on, min 0 and max 100, values "50" at 09:00 expiring at 12:00 and
            /// "150" at 10:00, checked at 10:30: LastValue is the 10:00 value with status
            /// OutOfRange, and UsedValue is the 09:00 value with status OK.
            /// </summary>
            private void PopulateWithValueData(ref WelreRel.Common.Entities.DataSource ds, ref DataSourceValueEntity dsvAccess)
            {
                DateTime now = DateTime.Now;

                WelreRel.Common.Entities.DataSourceValue[] dsvs = this.GetDataSourceValuesByDataSourceId(ds.ID, ref dsvAccess);

                // LastValue is the newest non-failure value not in the future. UsedValue below is
                // the newest value, failure values included, whose status is Ok or Expired.
                WelreRel.Common.Entities.DataSourceValue lastValid = dsvs.Where(v => !v.IsFailureValue && v.Timestamp <= now).OrderByDescending(v => v.Timestamp).FirstOrDefault();

                // This sequence includes failure values. A failure value that has expired reports
                // Expired, so it can become UsedValue.
                IEnumerator<WelreRel.Common.Entities.DataSourceValue> enumerator = dsvs.Where(v => v.Timestamp <= now).OrderByDescending(v => v.Timestamp).GetEnumerator();

                if (lastValid == null)
                {
                    ds.LastValueStatus = DataSourceValueStatus.NoValueStored;
                    ds.LastValue = null;
                }
                else
                {
                    // The status is recomputed against the source's current bounds and against
                    // DateTime.Now at the time of the call.
                    ds.LastValueStatus = GetDataSourceValueStatusFromDataSourceValue(ref ds, ref lastValid);
                    ds.LastValue = lastValid;
                }

                // Fetch latest valid value, ignoring invalid values
                WelreRel.Common.Entities.DataSourceValue latestValidExpiry = null;
                // The walk stops at the newest value whose status is OK or Expired. Values
                // reported as OutOfRange, NotCollected, NoValueStored or Exception are passed
                // over.
                while (enumerator.MoveNext())
                {
                    WelreRel.Common.Entities.DataSourceValue current = enumerator.Current;

                    DataSourceValueStatus status = GetDataSourceValueStatusFromDataSourceValue(ref ds, ref current);
                    if (status == DataSourceValueStatus.OK || status == DataSourceValueStatus.Expired)
                    {
                        latestValidExpiry = current;
                        break;
                    }
                }

                if (latestValidExpiry == null)
                {
                    ds.UsedValueStatus = DataSourceValueStatus.NoValueStored;
                    ds.UsedValue = null;
                }
                else
                {
                    ds.UsedValueStatus = GetDataSourceValueStatusFromDataSourceValue(ref ds, ref latestValidExpiry);
                    ds.UsedValue = latestValidExpiry;
                }
            }
            
            /// <summary>
            /// The ref parameters are only read, never reassigned.
            /// </summary>
            private WelreRel.Common.Entities.DataSourceValueStatus GetDataSourceValueStatusFromDataSourceValue(ref WelreRel.Common.Entities.DataSource ds, ref WelreRel.Common.Entities.DataSourceValue dsv)
            {
                // Failure values are never range-checked. They report NotCollected until they expire,
                // then Expired.
                if (dsv.IsFailureValue)
                {
                    if (dsv.Expires.CompareTo(DateTime.Now) < 0)
                        return DataSourceValueStatus.Expired;
                    else
                        return DataSourceValueStatus.NotCollected;
                }

                try
                {
                    decimal maxV = -1;
                    decimal minV = -1;
                    bool max = false;
                    bool min = false;
                    bool allowedStrings = false;

                    // Bounds are parsed every time, but they are applied only further down, when
                    // EvaluateMinMaxValues is set and string values are not allowed.
                    if (!string.IsNullOrEmpty(ds.MinValue))
                        min = ds.MinValue.TryParseAsDecimal(out minV);

                    if (!string.IsNullOrEmpty(ds.MaxValue))
                        max = ds.MaxValue.TryParseAsDecimal(out maxV);

                    // An empty or null Value reports NoValueStored whatever its expiry, since this
                    // is checked before the expiry test.
                    if (string.IsNullOrEmpty(dsv.Value))
                        return DataSourceValueStatus.NoValueStored;

                    decimal testValue = 0;
                    bool isNumerical = dsv.Value.TryParseAsDecimal(out testValue);

                    // A non-numeric value is OutOfRange unless string values are allowed for this
                    // source.
                    if (!isNumerical)
                    {
                        // When strings are allowed, the range checks below are skipped and only
                        // expiry decides. With evaluation off, "abc" reports OK until it expires
                        // and Expired after.
                        allowedStrings = this.AllowedToContainStringValues(ds);
                        if (!allowedStrings)
                            return DataSourceValueStatus.OutOfRange;
                    }

                    if (!allowedStrings)
                    {
                        if (ds.EvaluateMinMaxValues)
                        {
                            // Bounds apply only when EvaluateMinMaxValues is set. With min 0 and
                            // max 100, the value 120 is OutOfRange and 50 passes on to the expiry
                            // check.
                            if ((min && max) && (testValue < minV || testValue > maxV))
                                return DataSourceValueStatus.OutOfRange;
                            // These two single-sided checks also cover the case where both bounds
                            // parsed, so a value below min or above max is OutOfRange either way.
                            if (min && testValue < minV)
                                return DataSourceValueStatus.OutOfRange;
                            if (max && testValue > maxV)
                                return DataSourceValueStatus.OutOfRange;
                        }
                    }

                    // Expiry is checked after the bounds, so an out-of-range value reports
                    // OutOfRange even once it has expired.
                    if (dsv.Expires.CompareTo(DateTime.Now) < 0)
                        return DataSourceValueStatus.Expired;

                    return DataSourceValueStatus.OK;
                }
                catch
                {
                    // A null ds is reported as a new NullReferenceException. Any other failure is
                    // logged with the source's bounds and the value's details, and reported as the
                    // Exception status instead of propagating.
                    if (ds == null) 
                        throw new NullReferenceException("DataSource is null.");

                    // The ID is formatted with the invariant culture. Missing strings appear as
                    // N/A so the message never shows blanks.
                    string info = string.Format("Error interpreting rules or values for data sources and corresponding values. DataSource has id {0}, min value {1}, max value {2}, expiry data {3}. Value is {4} and expires {5}. Debug data for value is \"{6}\".", 
                                                ds.ID.ToString(CultureInfo.InvariantCulture), 
                                                ds.MinValue ?? "N/A",
                                                ds.MaxValue ?? "N/A",
                                                ds.ExpirationLimit,
                                                string.IsNullOrEmpty(dsv.Value) ? "N/A" : dsv.Value,
                                                dsv.Expires,
                                                string.IsNullOrEmpty(dsv.DebugInfo) ? "N/A" : dsv.DebugInfo
                                               );
                    LogHelper.Logger.LogWarning("BusinessAccessDataCollection - ValueEvaluation", info);
                    return DataSourceValueStatus.Exception;
                }
            }

            /// <summary>
            /// Only whether the bound strings are non-empty matters, not whether they parse. With
            /// evaluation on: both empty gives true, min "0" with no max gives false, min "x" alone
            /// gives false, and min and max both "0" gives true.
            /// </summary>
            private bool AllowedToContainStringValues(WelreRel.Common.Entities.DataSource ds)
            {
                // If the original intention was to do no evaluation, there is no need to log warnings about string interpretation..
                if (!ds.EvaluateMinMaxValues)
                    return true;

                bool hasMaxV = true;
                bool hasMinV = !string.IsNullOrEmpty(ds.MinValue);
                if (string.IsNullOrEmpty(ds.MaxValue))
                    hasMaxV = false;
                // A min and max both equal to "0" count as no bounds at all, so string values are
                // allowed.
                if (ds.MaxValue != null && ds.MaxValue.Equals("0") && ds.MinValue != null && ds.MinValue.Equals("0"))
                {
                    hasMaxV = false;
                    hasMinV = false;
                }

                if (!hasMinV &&
                    !hasMaxV)
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Builds a full, non-lightweight entity from one row. Enum columns are read with
            /// Enum.Parse, so an unknown name throws. A null ExpirationLimit column becomes
            /// TimeSpan.MaxValue. Address goes through the Uri constructor, which throws for an
            /// address that does not parse as an absolute URI. Nested configurations come from the
            /// helper methods below.
            /// </summary>
            internal static WelreRel.Common.Entities.DataSource GetEntityFromDataRow(ExternalData_V11.DataSourcesRow dr)
            {
                // The related group row is null when the dataset holds no parent row for this
                // source. The group is then built below as a stub that carries only its ID.
                WelreRel.Common.Entities.DataSourceGroup group = dr.DataSourceGroupsRow == null ? null : DataSourceGroupEntity.GetEntityFromDataRow(dr.DataSourceGroupsRow);

                WelreRel.Common.Entities.DataSource d = new WelreRel.Common.Entities.DataSource();
                { d.ID = dr.DataSourceID; }
                { d.Name = dr.DataSourceName; }
                { d.Description = dr.IsDataSourceDescriptionNull() ? null : dr.DataSourceDescription; }
                { d.Enabled = dr.DataSourceEnabled; }
                { d.LastRun = dr.IsDataSourceLastRunNull() ? null : (DateTime?)dr.DataSourceLastRun; }
                { d.NextRun = dr.IsDataSourceNextRunNull() ? null : (DateTime?)dr.DataSourceNextRun; }
                { d.SourceType = (DataSourceType)Enum.Parse(typeof(DataSourceType), dr.DataSourceSourceType); }
                { d.Status = dr.IsDataSourceStatusNull() ? DataSourceStatus.Unknown : (DataSourceStatus)Enum.Parse(typeof(DataSourceStatus), dr.DataSourceStatus); }
                { d.MinValue = dr.IsDataSourceMinValueNull() ? null : dr.DataSourceMinValue; }
                { d.MaxValue = dr.IsDataSourceMaxValueNull() ? null : dr.DataSourceMaxValue; }
                { d.EngineeringUnit = dr.IsDataSourceEngineeringUnitNull() ? null : dr.DataSourceEngineeringUnit; }
                { d.ExpirationLimit = dr.IsDataSourceExpirationLimitNull() ? TimeSpan.MaxValue : TimeSpan.Parse(dr.DataSourceExpirationLimit); }
                { d.TypeName = dr.DataSourceTypeName; }
                { d.Address = dr.IsDataSourceAddressNull() ? null : new Uri(dr.DataSourceAddress); }

                if (!dr.IsDataSourceValueMappingsNull())
                {
                    // Value mappings are stored in the same parameter string format as Parameters.
                    // Each parsed parameter becomes one key/value pair, in parsed order.
                    List<EntityParameter> parameters = ParameterHelper.Parse(dr.DataSourceValueMappings, d, typeof(EntityParameter), false);

                    List<MappingKeyValuePair> valueMappings = new List<MappingKeyValuePair>(parameters.Count);
                    valueMappings.AddRange(parameters.Select(p => new MappingKeyValuePair()
                                                                      {
                                                                          Key = p.Name,
                                                                          Value = p.Value
                                                                      }));

                    d.ValueStringMappings = valueMappings;
                }
                if (!dr.IsDataSourceValueStorageLimitValueNull()) 
                    d.StorageLimitDataString = dr.DataSourceValueStorageLimitValue;
                // A null or empty storage limit type maps to Undefined, which GetValuesToKeep
                // treats as keep everything.
                if (!dr.IsDataSourceValueStorageLimitTypeNull() && !string.IsNullOrEmpty(dr.DataSourceValueStorageLimitType))
                    d.StorageLimitType = (StorageLimitType)(Enum.Parse(typeof(StorageLimitType), dr.DataSourceValueStorageLimitType));
                else
                    d.StorageLimitType = StorageLimitType.Undefined;
                if (!dr.IsDataSourceValueLastStoredNull()) 
                    d.LastValueStored = dr.DataSourceValueLastStored;
                if (!dr.IsDataSourceValueMinStorageIntervalNull()) 
                    d.MinStorageInterval = TimeSpan.Parse(dr.DataSourceValueMinStorageInterval);
                if (!dr.IsDataSourceEvalMinMaxNull()) 
                    d.EvaluateMinMaxValues = dr.DataSourceEvalMinMax;
                // Uses the full group when the related row was available, otherwise a group
                // holding only the ID. Without a group ID column, Group is not assigned here.
                if (!dr.IsDataSourceGroupIDNull())
                    d.Group = group ?? new WelreRel.Common.Entities.DataSourceGroup() { ID = dr.DataSourceGroupID };
                if (!dr.IsDataSourceFailureValueNull())
                    d.FailureValue = dr.DataSourceFailureValue;
                if (!dr.IsDataSourceMaxDiffBtwTwoReadsNull())
                    d.MaxValueDiffBtwTwoReads = dr.DataSourceMaxDiffBtwTwoReads;
                if (!dr.IsDataSourceParametersNull())
                {
                    d.Parameters = ParameterHelper.Parse(dr.DataSourceParameters, d, typeof(EntityParameter), false);
                }

                // Impersonation, graph and polling settings are always built as objects, so a
                // source read here never has a null Polling or Impersonation.
                d.Impersonation = GetImpersonationConfigurationEntityFromDataRow(dr);
                d.GraphConfigurations = GetGraphConfigurationEntitiesFromDataRow(dr);
                d.Polling = GetPollingConfigurationEntityFromDataRow(dr);
                d.ValueMappingContent = dr.IsDataSourceValueMappingContentNull() ? ValueMappingContent.Undefined : (ValueMappingContent)Enum.Parse(typeof(ValueMappingContent), dr.DataSourceValueMappingContent);
                d.IsLightweight = false;

                return d;
            }

            /// <summary>
            /// Always returns a configuration. Columns that are null leave the matching property at
            /// its default.
            /// </summary>
            internal static ImpersonationConfiguration GetImpersonationConfigurationEntityFromDataRow(ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                ImpersonationConfiguration ic = new ImpersonationConfiguration();

                if (!dataSourcesRow.IsDataSourceImpersonateNull())
                    ic.Enabled = dataSourcesRow.DataSourceImpersonate;
                if (!dataSourcesRow.IsDataSourceImpersonateDomainNull())
                    ic.Domain = dataSourcesRow.DataSourceImpersonateDomain;
                if (!dataSourcesRow.IsDataSourceImpersonateUserNull())
                    ic.User = dataSourcesRow.DataSourceImpersonateUser;
                if (!dataSourcesRow.IsDataSourceImpersonatePassNull())
                    ic.Password = dataSourcesRow.DataSourceImpersonatePass;

                return ic;
            }

            /// <summary>
            /// The schedule type column is parsed without a null check and must hold a valid enum
            /// name. Value and Rate are parsed from their TimeSpan string form, or stay null.
            /// </summary>
            internal static DataSourcePollingConfiguration GetPollingConfigurationEntityFromDataRow(ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                return new DataSourcePollingConfiguration()
                {
                    Value = dataSourcesRow.IsDataSourcePollScheduleValueNull() ? null : (TimeSpan?)TimeSpan.Parse(dataSourcesRow.DataSourcePollScheduleValue),
                    Type = (DataSourcePollScheduleType)Enum.Parse(typeof(DataSourcePollScheduleType), dataSourcesRow.DataSourcePollScheduleType),
                    Rate = dataSourcesRow.IsDataSourcePollScheduleRateNull() ? null : (TimeSpan?)TimeSpan.Parse(dataSourcesRow.DataSourcePollScheduleRate)
                };
            }

            /// <summary>
            /// Always returns a one-element list with a non-null Limitation, matching the single
            /// graph configuration that PopulateDataRowFromEntity writes.
            /// </summary>
            internal static List<GraphConfiguration> GetGraphConfigurationEntitiesFromDataRow(ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                GraphConfiguration gc = new GraphConfiguration();

                if (!dataSourcesRow.IsDataSourceGraphConfigDescriptionNull())
                    gc.Description = dataSourcesRow.DataSourceGraphConfigDescription;
                if (!dataSourcesRow.IsDataSourceGraphConfigNameNull())
                    gc.Name = dataSourcesRow.DataSourceGraphConfigName;
                if (!dataSourcesRow.IsDataSourceGraphConfigAutoScaleNull())
                    gc.AutoScale = dataSourcesRow.DataSourceGraphConfigAutoScale;
                if (!dataSourcesRow.IsDataSourceGraphConfigMinValueNull())
                    gc.MinValue = dataSourcesRow.DataSourceGraphConfigMinValue;
                if (!dataSourcesRow.IsDataSourceGraphConfigMaxValueNull())
                    gc.MaxValue = dataSourcesRow.DataSourceGraphConfigMaxValue;
                gc.Limitation = new DataLimitation();
                if (!dataSourcesRow.IsDataSourceGraphConfigLimitTypeNull())
                    gc.Limitation.LimitationType = (DataLimitationType)Enum.Parse(typeof(DataLimitationType), dataSourcesRow.DataSourceGraphConfigLimitType);
                if (!dataSourcesRow.IsDataSourceGraphConfigLimitValueNull())
                    gc.Limitation.LimitationDataString = dataSourcesRow.DataSourceGraphConfigLimitValue;

                return new List<GraphConfiguration>() {gc};
            }

            /// <summary>
            /// Builds a detached row in a fresh dataset for the data-access save call. Enum values
            /// are written as names and TimeSpans as strings, in the forms GetEntityFromDataRow
            /// parses back. An empty FailureValue is written as null, so it reads back as null.
            /// </summary>
            internal static WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow GetDataRowFromEntity(WelreRel.Common.Entities.DataSource d)
            {
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11 dt = new WelreRel.Server.DataAccess.Schemas.ExternalData_V11();
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow dr = dt.DataSources.NewDataSourcesRow();

                dr.DataSourceID = d.ID;
                dr.DataSourceName = d.Name;
                if (d.Description == null) dr.SetDataSourceDescriptionNull(); else dr.DataSourceDescription = d.Description;
                dr.DataSourceEnabled = d.Enabled;
                dr.DataSourceTypeName = d.TypeName;
                if (d.MinValue == null) dr.SetDataSourceMinValueNull(); else dr.DataSourceMinValue = d.MinValue;
                if (d.MaxValue == null) dr.SetDataSourceMaxValueNull(); else dr.DataSourceMaxValue = d.MaxValue;
                if (d.EngineeringUnit == null) dr.SetDataSourceEngineeringUnitNull(); else dr.DataSourceEngineeringUnit = d.EngineeringUnit;
                // TimeSpan.MaxValue is written as its string form rather than null. On reading it
                // back, only a null column maps to MaxValue.
                dr.DataSourceExpirationLimit = d.ExpirationLimit.ToString();
                if (!d.NextRun.HasValue) dr.SetDataSourceNextRunNull(); else dr.DataSourceNextRun = d.NextRun.Value;
                if (!d.LastRun.HasValue) dr.SetDataSourceLastRunNull(); else dr.DataSourceLastRun = d.LastRun.Value;
                dr.DataSourceSourceType = d.SourceType.ToString();
                dr.DataSourceStatus = d.Status.ToString();
                if (d.Address == null) dr.SetDataSourceAddressNull(); else dr.DataSourceAddress = d.Address.ToString();
                // A null or empty mapping list is stored as a null column. Otherwise each pair
                // becomes a named parameter, serialized in the same format that
                // GetEntityFromDataRow parses back into pairs.
                if (d.ValueStringMappings == null ||
                    d.ValueStringMappings.Count == 0)
                {
                    dr.SetDataSourceValueMappingsNull();
                }
                else
                {
                    EntityParameterContainer values = new EntityParameterContainer();
                    foreach (var mapping in d.ValueStringMappings)
                    {
                        values.Parameters.Add(new EntityParameter()
                                                {
                                                    Name = mapping.Key,
                                                    Value = mapping.Value
                                                });
                    }
                    
                    dr.DataSourceValueMappings = ParameterHelper.GetParametersString(values, false);
                }

                // An empty storage limit string is stored as null. The limit type is always
                // written, so Undefined is stored by name.
                if (!string.IsNullOrEmpty(d.StorageLimitDataString)) dr.DataSourceValueStorageLimitValue = d.StorageLimitDataString; else dr.SetDataSourceValueStorageLimitValueNull();
                dr.DataSourceValueStorageLimitType = d.StorageLimitType.ToString();
                if (!d.LastValueStored.HasValue) dr.SetDataSourceValueLastStoredNull(); else dr.DataSourceValueLastStored = d.LastValueStored.Value;
                if (!d.MinStorageInterval.HasValue) dr.SetDataSourceValueMinStorageIntervalNull(); else dr.DataSourceValueMinStorageInterval = d.MinStorageInterval.Value.ToString();
                if (d.Parameters == null || d.Parameters.Count == 0)
                    dr.SetDataSourceParametersNull();
                else
                    dr.DataSourceParameters = ParameterHelper.GetParametersString(d, false);
                dr.DataSourceEvalMinMax = d.EvaluateMinMaxValues;
                // A group with an ID below 1 is written as no group, so an unsaved group is never
                // linked.
                if (d.Group == null || d.Group.ID < 1)
                    dr.SetDataSourceGroupIDNull();
                else
                    dr.DataSourceGroupID = d.Group.ID;

                if (string.IsNullOrEmpty(d.FailureValue))
                    dr.SetDataSourceFailureValueNull();
                else
                    dr.DataSourceFailureValue = d.FailureValue;

                if (!d.MaxValueDiffBtwTwoReads.HasValue)
                    dr.SetDataSourceMaxDiffBtwTwoReadsNull();
                else
                    dr.DataSourceMaxDiffBtwTwoReads = d.MaxValueDiffBtwTwoReads.Value;

                PopulateDataRowFromEntity(d.Polling, dr);
                PopulateDataRowFromEntity(d.Impersonation, dr);
                PopulateDataRowFromEntity(d.GraphConfigurations, dr);
                dr.DataSourceValueMappingContent = d.ValueMappingContent.ToString();

                return dr;
            }

            /// <summary>
            /// Copies impersonation settings into the row's columns. A null configuration writes
            /// impersonation off and sets the domain and password columns to null.
            /// </summary>
            internal static void PopulateDataRowFromEntity(ImpersonationConfiguration impersonationConfiguration, WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                if (impersonationConfiguration == null)
                {
                    dataSourcesRow.DataSourceImpersonate = false;
                    dataSourcesRow.SetDataSourceImpersonateDomainNull();
                    dataSourcesRow.SetDataSourceImpersonatePassNull();
                    dataSourcesRow.SetDataSourceImpersonatePassNull();
                }
                else
                {
                    dataSourcesRow.DataSourceImpersonate = impersonationConfiguration.Enabled;
                    if (impersonationConfiguration.User == null) dataSourcesRow.SetDataSourceImpersonateUserNull(); else dataSourcesRow.DataSourceImpersonateUser = impersonationConfiguration.User;
                    if (impersonationConfiguration.Password == null) dataSourcesRow.SetDataSourceImpersonatePassNull(); else dataSourcesRow.DataSourceImpersonatePass = impersonationConfiguration.Password;
                    if (impersonationConfiguration.Domain == null) dataSourcesRow.SetDataSourceImpersonateDomainNull(); else dataSourcesRow.DataSourceImpersonateDomain = impersonationConfiguration.Domain;
                }
            }

            /// <summary>
            /// A non-null configuration writes the type by enum name, and the rate and value as
            /// TimeSpan strings or nulls. GetPollingConfigurationEntityFromDataRow reads them back
            /// from the same columns.
            /// </summary>
            internal static void PopulateDataRowFromEntity(DataSourcePollingConfiguration pollingConfiguration, WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                if (pollingConfiguration == null)
                {
                    // A missing polling configuration is stored as Interval type with no value or
                    // rate.
                    dataSourcesRow.DataSourcePollScheduleType = DataSourcePollScheduleType.Interval.ToString();
                    dataSourcesRow.SetDataSourcePollScheduleValueNull();
                    dataSourcesRow.SetDataSourcePollScheduleRateNull();
                }
                else
                {
                    dataSourcesRow.DataSourcePollScheduleType = pollingConfiguration.Type.ToString();
                    if (!pollingConfiguration.Rate.HasValue) dataSourcesRow.SetDataSourcePollScheduleRateNull(); else dataSourcesRow.DataSourcePollScheduleRate = pollingConfiguration.Rate.Value.ToString();
                    if (!pollingConfiguration.Value.HasValue) dataSourcesRow.SetDataSourcePollScheduleValueNull(); else dataSourcesRow.DataSourcePollScheduleValue = pollingConfiguration.Value.Value.ToString();
                }
            }

            /// <summary>
            /// With no configuration, AutoScale is written as true and all other graph columns as
            /// null. A configuration with a null Limitation clears both limit columns.
            /// </summary>
            internal static void PopulateDataRowFromEntity(IList<GraphConfiguration> graphConfigurations, WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourcesRow dataSourcesRow)
            {
                // Only the first graph configuration is persisted. Others in the list are not
                // stored.
                if (graphConfigurations == null || graphConfigurations.Count == 0 || graphConfigurations[0] == null)
                {
                    dataSourcesRow.DataSourceGraphConfigAutoScale = true;
                    dataSourcesRow.SetDataSourceGraphConfigDescriptionNull();
                    dataSourcesRow.SetDataSourceGraphConfigLimitTypeNull();
                    dataSourcesRow.SetDataSourceGraphConfigLimitValueNull();
                    dataSourcesRow.SetDataSourceGraphConfigMaxValueNull();
                    dataSourcesRow.SetDataSourceGraphConfigMinValueNull();
                    dataSourcesRow.SetDataSourceGraphConfigNameNull();
                }
                else
                {
                    GraphConfiguration gc = graphConfigurations[0];
                    dataSourcesRow.DataSourceGraphConfigAutoScale = gc.AutoScale;
                    if (gc.Description == null) dataSourcesRow.SetDataSourceGraphConfigDescriptionNull(); else dataSourcesRow.DataSourceGraphConfigDescription = gc.Description;
                    if (gc.Name == null) dataSourcesRow.SetDataSourceGraphConfigNameNull(); else dataSourcesRow.DataSourceGraphConfigName = gc.Name;

                    if (gc.Limitation == null)
                    {
                        dataSourcesRow.SetDataSourceGraphConfigLimitTypeNull();
                        dataSourcesRow.SetDataSourceGraphConfigLimitValueNull();
                    }
                    else
                    {
                        dataSourcesRow.DataSourceGraphConfigLimitType = gc.Limitation.LimitationType.ToString();
                        if (gc.Limitation.LimitationDataString == null) dataSourcesRow.SetDataSourceGraphConfigLimitValueNull(); else dataSourcesRow.DataSourceGraphConfigLimitValue = gc.Limitation.LimitationDataString;
                    }

                    if (!gc.MaxValue.HasValue) dataSourcesRow.SetDataSourceGraphConfigMaxValueNull(); else dataSourcesRow.DataSourceGraphConfigMaxValue = gc.MaxValue.Value;
                    if (!gc.MinValue.HasValue) dataSourcesRow.SetDataSourceGraphConfigMinValueNull(); else dataSourcesRow.DataSourceGraphConfigMinValue = gc.MinValue.Value;
                }
            }

            #region IEntityRepository<DataSource, int> Members

            /// <summary>
            /// Goes through the pool-or-database path without value data, so each call can trigger
            /// a database reload.
            /// </summary>
            public ICollection<WelreRel.Common.Entities.DataSource> GetAll()
            {
                return this.GetDataSources(false);
            }

            /// <summary>
            /// Keys come back in database row order, one per row.
            /// </summary>
            public ICollection<int> GetAllKeys()
            {
                DataSourceDataAccess access = DataInstances.DataSource;
                ExternalData_V11 dss = access.GetDataSources();
                List<int> keys = new List<int>(dss.DataSources.Count);
                // Keys are read straight from the database, bypassing the pool.
                for (int i = 0; i < dss.DataSources.Rows.Count; i++)
                {
                    keys.Add(dss.DataSources[i].DataSourceID);
                }
                return keys;
            }

            #endregion
        }

        /// <summary>
        /// Reads, saves and deletes data source groups with the same pool-or-database pattern as
        /// data sources, but without value data, read-only checks or forced rule evaluation.
        /// </summary>
        public sealed class DataSourceGroupEntity : AbstractEntityAccess
        {
            internal DataSourceGroupEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                    new DataSourceAccess().InitializePools();
            }

            /// <summary>
            /// Mirrors GetDataSources, except that the marker stamped after a reload is read with
            /// GetEntityMarkerFromDB rather than from EntityPoolDataAccessInstance.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceGroup[] GetDataSourceGroups()
            {
                if (PoolStatusProperties.DataSourceGroups == PoolStatus.Initializing ||
                    PoolStatusProperties.DataSourceGroups == PoolStatus.Disabled || 
                    PoolStatusProperties.DataSourceGroups == PoolStatus.Uninitialized ||
                    AbstractAccess.EntityMarkerValid(typeof(WelreRel.Common.Entities.DataSourceGroup)) == false)
                {
                    WelreRel.Server.DataAccess.Schemas.ExternalData_V11 dataSourceGroups = DataInstances.DataSourceGroup.GetDataSourceGroups();
                    WelreRel.Common.Entities.DataSourceGroup[] entities = new WelreRel.Common.Entities.DataSourceGroup[dataSourceGroups.DataSourceGroups.Count];
                    for (int i = 0; i < entities.Length; i++)
                    {
                        entities[i] = GetEntityFromDataRow(dataSourceGroups.DataSourceGroups[i]);
                    }

                    // Let's update the pool with up to date information
                    PoolStatusProperties.DataSourceGroups = this.FlagAndUpdatePool(typeof(WelreRel.Common.Entities.DataSourceGroup), entities, PoolStatusProperties.DataSourceGroups);

                    // We need to store the updated marker back to the pool to flag that the pool has been synced
                    if (PoolStatusProperties.DataSourceGroups != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (WelreRel.Common.Entities.DataSourceGroup), AbstractAccess.GetEntityMarkerFromDB(typeof (WelreRel.Common.Entities.DataSourceGroup)));

                    return entities;
                }
                else
                {
                    object[] rawEntities = EntityPool.GetAllFromPool(typeof(WelreRel.Common.Entities.DataSourceGroup));
                    WelreRel.Common.Entities.DataSourceGroup[] dataSourceGroups = new WelreRel.Common.Entities.DataSourceGroup[rawEntities.Length];
                    rawEntities.CopyTo(dataSourceGroups, 0);

                    return dataSourceGroups;
                }
            }

            /// <summary>
            /// SingleOrDefault throws InvalidOperationException if two groups share the ID, where
            /// the data source lookups would take the first match.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceGroup GetDataSourceGroupById(int id)
            {
                WelreRel.Common.Entities.DataSourceGroup[] dataSourceGroups = this.GetDataSourceGroups();
                if (dataSourceGroups == null) return null;
                else return dataSourceGroups.SingleOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Saves the group row and, in the finally block, updates the group marker and logs Add
            /// or Update. Both still run if the save throws, in which case the log carries newId
            /// -1.
            /// </summary>
            public int SaveDataSourceGroup(WelreRel.Common.Entities.DataSourceGroup d)
            {
                bool isNewEntity = d.ID < 1;
                int newId = -1;

                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceGroupsRow dr = GetDataRowFromEntity(d);

                try
                {
                    // There is currently no business rules that involves calling other services

                    newId = DataInstances.DataSourceGroup.SaveDataSourceGroup(dr);

                    return newId;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSourceGroup>(AbstractAccess.EntityPoolDataAccessInstance);

                    LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    DateTime now = DateTime.Now;
                    logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                     {
                                                         EntityID = newId,
                                                         Date = now,
                                                         EntityType = d.GetType().Name,
                                                         Operation = (isNewEntity ? EntityOperation.Add : EntityOperation.Update).ToString(),
                                                         OperationRelatedID = null,
                                                         AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                     });
                }
            }

            /// <summary>
            /// Deletes only the group row. Data sources that still reference the group are not
            /// changed here. A delete entry is logged only when the data-access call reports
            /// success.
            /// </summary>
            public bool DeleteDataSourceGroupById(int id)
            {
                bool isOk = false;
                try
                {
                    isOk = DataInstances.DataSourceGroup.DeleteDataSourceGroupById(id);
                    return isOk;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSourceGroup>(AbstractAccess.EntityPoolDataAccessInstance);

                    LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    if (isOk)
                    {
                        logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                         {
                                                             EntityID = id,
                                                             Date = DateTime.Now,
                                                             EntityType = typeof(WelreRel.Common.Entities.DataSourceGroup).Name,
                                                             Operation = EntityOperation.Delete.ToString(),
                                                             OperationRelatedID = null,
                                                             AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                         });
                    }
                }
            }

            /// <summary>
            /// Builds a non-lightweight group from its row. Parameters are parsed only when the
            /// column is not null.
            /// </summary>
            internal static WelreRel.Common.Entities.DataSourceGroup GetEntityFromDataRow(ExternalData_V11.DataSourceGroupsRow dr)
            {
                WelreRel.Common.Entities.DataSourceGroup d = new WelreRel.Common.Entities.DataSourceGroup();
                { d.ID = dr.DataSourceGroupID; }
                { d.Name = dr.DataSourceGroupName; }
                { d.Description = dr.IsDataSourceGroupDescriptionNull() ? null : dr.DataSourceGroupDescription; }

                if (!dr.IsDataSourceGroupParametersNull())
                {
                    d.Parameters = ParameterHelper.Parse(dr.DataSourceGroupParameters, d, typeof(EntityParameter), false);
                }

                d.IsLightweight = false;

                return d;
            }

            /// <summary>
            /// Builds a detached group row in a fresh dataset. A null Description, or an empty
            /// parameter list, leaves that column unset instead of writing it.
            /// </summary>
            internal static WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceGroupsRow GetDataRowFromEntity(WelreRel.Common.Entities.DataSourceGroup d)
            {
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11 dt = new WelreRel.Server.DataAccess.Schemas.ExternalData_V11();
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceGroupsRow dr = dt.DataSourceGroups.NewDataSourceGroupsRow();

                dr.DataSourceGroupID = d.ID;
                dr.DataSourceGroupName = d.Name;
                if (d.Description != null) dr.DataSourceGroupDescription = d.Description;
                // Parameters must not be null here, since Count is read without a null check.
                if (d.Parameters.Count > 0) dr.DataSourceGroupParameters = ParameterHelper.GetParametersString(d, false);

                return dr;
            }
        }

        /// <summary>
        /// Reads, saves, deletes and rebuilds data source values. Each single save also notifies
        /// plugins before and after writing, adds the value to the value cache, and updates the
        /// owning source's LastValueStored. The bulk path in SaveDataSourceValues writes straight
        /// to the data-access layer without those steps.
        /// </summary>
        public sealed class DataSourceValueEntity : AbstractEntityAccess, IEntityRepository<WelreRel.Common.Entities.DataSourceValue, int>
        {
            internal DataSourceValueEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                    new DataSourceAccess().InitializePools();
            }

            /// <summary>
            /// Mirrors the other Get methods, but loads every value of every source in one call.
            /// </summary>
            public WelreRel.Common.Entities.DataSourceValue[] GetDataSourceValues()
            {
                if (PoolStatusProperties.DataSourceValues == PoolStatus.Initializing ||
                    PoolStatusProperties.DataSourceValues == PoolStatus.Disabled || 
                    PoolStatusProperties.DataSourceValues == PoolStatus.Uninitialized || 
                    AbstractAccess.EntityMarkerValid(typeof(WelreRel.Common.Entities.DataSourceValue)) == false)
                {
                    WelreRel.Server.DataAccess.Schemas.ExternalData_V11 valuesData = DataInstances.DataSourceValue.GetDataSourceValues();
                    WelreRel.Common.Entities.DataSourceValue[] entities = new WelreRel.Common.Entities.DataSourceValue[valuesData.DataSourceValues.Count];
                    for (int i = 0; i < entities.Length; i++)
                    {
                        entities[i] = GetEntityFromDataRow(valuesData.DataSourceValues[i]);
                    }

                    // Let's update the pool with up to date information
                    PoolStatusProperties.DataSourceValues = this.FlagAndUpdatePool(typeof(WelreRel.Common.Entities.DataSourceValue), entities, PoolStatusProperties.DataSourceValues);

                    // We need to store the updated marker back to the pool to flag that the pool has been synced
                    if (PoolStatusProperties.DataSourceValues != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(WelreRel.Common.Entities.DataSourceValue), AbstractAccess.EntityPoolDataAccessInstance.GetEntityMarker(typeof(WelreRel.Common.Entities.DataSourceValue)));

                    InvocationEvalStateHelper.ForceEval();

                    // After a reload from the database, the value cache is rebuilt from the full
                    // set so both hold the same values.
                    WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.InitializeWith(entities);

                    return entities;
                }
                else
                {
                    object[] rawEntities = EntityPool.GetAllFromPool(typeof(WelreRel.Common.Entities.DataSourceValue));
                    WelreRel.Common.Entities.DataSourceValue[] dataSourceValues = new WelreRel.Common.Entities.DataSourceValue[rawEntities.Length];
                    rawEntities.CopyTo(dataSourceValues, 0);

                    return dataSourceValues;
                }
            }

            public WelreRel.Common.Entities.DataSourceValue GetDataSourceValueById(int id)
            {
                // The cache is checked first. Only on a miss are all values loaded, which may hit
                // the database.
                WelreRel.Common.Entities.DataSourceValue cachedValue = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.GetById(id);
                if (cachedValue != null) return cachedValue;

                WelreRel.Common.Entities.DataSourceValue[] dsvs = this.GetDataSourceValues();
                if (dsvs == null) return null;
                else return dsvs.FirstOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Notifies plugins, builds the row, saves it with one retry, adds the value to the
            /// pool and updates the source's LastValueStored. The finally block then updates
            /// markers, logs, adds to the cache and fires the saved event. It runs even when both
            /// save attempts throw, so those steps happen then too.
            /// </summary>
            public int SaveDataSourceValue(WelreRel.Common.Entities.DataSourceValue value, SourceType srcType)
            {
                // Whether the log entry says Add or Update is decided here, before the save
                // assigns an ID.
                bool isNewEntity = value.ID < 1;

                // Call into plugin host, it informs all plugins that have registered that a data source value is about to be saved to disk.
                PluginHost.DataSourceValueEvents.OnDataSourceValueSaving(value);

                // The row is built after the OnDataSourceValueSaving call, so any change made to
                // value during that call is what gets written.
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr = GetDataRowFromEntity(value);

                try
                {
                    try
                    {
                        // The returned ID is written back to value so that the pool, the cache and
                        // the log below carry it.
                        value.ID = DataInstances.DataSourceValue.SaveDataSourceValue(dr);
                    }
                    catch (DbException ex)
                    {
                        LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", string.Format("Failed to save data source value. Retrying. Error: {0}", LogHelper.BuildExceptionString(ex)));

                        // Give it a chance to recover for busy access of sqlite file
                        Thread.Sleep(250);

                        // Only one retry is made. A second DbException, or any other exception
                        // type, propagates to the caller after the finally block.
                        value.ID = DataInstances.DataSourceValue.SaveDataSourceValue(dr);
                    }

                    // Let's ensure that the pool isn't marked as outdated
                    EntityPool.AddToPool(value, false);

                    // Inform datasource that another value is completed
                    BusinessInstances.DataSource.UpdateLastValueStored(value.DataSourceID, DateTime.Now);

                    return value.ID;
                }
                finally
                {
                    Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                    IntraCommunicationStore.UpdateEntityMarker<DataSourceValue>(AbstractAccess.EntityPoolDataAccessInstance);

                    // The marker is updated first and the pool is then stamped with it. The pool
                    // already holds the new value through AddToPool, so it stays counted as
                    // current.
                    if (PoolStatusProperties.DataSourceValues != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(WelreRel.Common.Entities.DataSourceValue), AbstractAccess.EntityPoolDataAccessInstance.GetEntityMarker(typeof(WelreRel.Common.Entities.DataSourceValue)));

                    LogAccess.EntityLogEntryEntity logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    DateTime now = DateTime.Now;
                    logAccess.SaveEntityLogEntry(new EntityLogEntry()
                                                     {
                                                         EntityID = value.ID,
                                                         Date = now,
                                                         EntityType = typeof(WelreRel.Common.Entities.DataSourceValue).Name,
                                                         Operation = (isNewEntity ? EntityOperation.Add : EntityOperation.Update).ToString(),
                                                         OperationRelatedID = value.DataSourceID.ToString(CultureInfo.InvariantCulture),
                                                         AdditionalInfo = "Executing " + System.Reflection.MethodBase.GetCurrentMethod().Name
                                                     });

                    // Let's add it to our cache
                    dsvCache.Add(value.DataSourceID, value);

                    // Expiration info is refreshed only for values from REST, Framework or Plugin
                    // sources. Internal saves refresh it themselves, as
                    // ResaveDataSourceValuesWithNewExpirationData does.
                    switch (srcType)
                    {
                        // For values saved as Internal, expiration info is not refreshed here.
                        // Callers such as CreateAndSaveFailureValue refresh it themselves.
                        case SourceType.REST:
                        case SourceType.Framework:
                        case SourceType.Plugin:
                            Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(value.DataSourceID, dsvCache.Get(value.DataSourceID));
                            break;
                    }

                    // Call into plugin host, it informs all plugins that have registered that a data source value has been saved to disk.
                    PluginHost.DataSourceValueEvents.OnDataSourceValueSaved(value);

                    // Rule evaluation is forced only when the owning source is bound to rules.
                    if (RuleRelationsPool.DataSourceIsBoundToRules(value.DataSourceID))
                    {
                        InvocationEvalStateHelper.ForceEval();
                    }
                }
            }

            /// <summary>
            /// Returns the data-access result. The finally block updates the value marker, clears
            /// the owning source's cache entry when the value was found, and always forces
            /// evaluation. An unknown ID leaves the cache untouched.
            /// </summary>
            public bool DeleteDataSourceValueById(int id)
            {
                int dsIdForDeletion = 0;
                try
                {
                    // The value is looked up before deletion so its data source ID is still known
                    // for clearing the cache afterwards.
                    WelreRel.Common.Entities.DataSourceValue value = BusinessInstances.DataSourceValue.GetDataSourceValueById(id);
                    if(value != null) 
                        dsIdForDeletion = value.DataSourceID;

                    return DataInstances.DataSourceValue.DeleteDataSourceValueById(id);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSourceValue>(AbstractAccess.EntityPoolDataAccessInstance);

                    // The whole cache entry for the source is cleared rather than one value
                    // removed, so the next read reloads that source's values.
                    if (dsIdForDeletion > 0)
                        WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.Clear(dsIdForDeletion);

					InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Rebuilds the value table so that IDs restart from the counter and only values within
            /// each source's storage limit remain. The steps are: load all values and sources, pick
            /// what to keep per source, delete everything, reset the counter and reinsert. The
            /// finally block clears the whole value cache and updates the value marker even when a
            /// step fails.
            /// </summary>
            public void ReinitializeAutoIncrementCounter()
            {
                WelreRel.Common.Entities.DataSourceValue[] values = this.GetDataSourceValues();
                WelreRel.Common.Entities.DataSource[] dataSources = BusinessInstances.DataSource.GetDataSources(false);

                // Values whose data source no longer exists are dropped here. Otherwise the
                // grouping below would yield a null DataSource and fail when its storage limit is
                // read.
                values = values.Where(v => dataSources.Any(ds => ds.ID == v.DataSourceID)).ToArray();

                // One group is formed per DataSourceID present among the remaining values. Sources
                // with no values form no group. DataSource is never null here because of the
                // filter above.
                var groupedValues = from value in values
                                    group value by value.DataSourceID
                                        into dsi
                                        select new
                                                   {
                                                       DataSource = dataSources.FirstOrDefault(ds => ds.ID == dsi.Key),
                                                       ValuesOrderedByTimestampDesc = values.Where(entry => entry.DataSourceID == dsi.Key).OrderByDescending(entry => entry.Timestamp)
                                                   };

                try
                {
                    // The capacity is only a starting size. The list grows past it as needed.
                    List<WelreRel.Common.Entities.DataSourceValue> toKeep = new List<WelreRel.Common.Entities.DataSourceValue>(2000);

                    foreach (var groupedValue in groupedValues)
                    {
                        // Throws NotSupportedException for a type without a case, which aborts the
                        // whole rebuild before anything has been deleted.
                        IEnumerable<WelreRel.Common.Entities.DataSourceValue> valuesToKeep = GetValuesToKeep(groupedValue.DataSource.StorageLimitType,
                                                                                                               groupedValue.DataSource.StorageLimitData,
                                                                                                               groupedValue.ValuesOrderedByTimestampDesc);

                        toKeep.AddRange(valuesToKeep);
                    }

                    // All stored values are deleted and the counter reset before the kept values
                    // are re-inserted. A failure after this point loses every value not yet
                    // written back, so the order of these steps matters.
                    DataInstances.DataSourceValue.DeleteDataSourceValues();
                    DataInstances.DataSourceValue.ResetAutoIncrement();

                    // Values are re-inserted oldest first so that new auto-increment IDs follow
                    // LocalTimestamp order.
                    this.SaveDataSourceValues(toKeep.OrderBy(dsv => dsv.LocalTimestamp).ToList(), SourceType.Internal);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<WelreRel.Common.Entities.DataSourceValue>(AbstractAccess.EntityPoolDataAccessInstance);
                    WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.Clear();
					InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Picks which of one source's values survive a rebuild, based on its storage limit
            /// type and limit data.
            /// </summary>
            static IEnumerable<WelreRel.Common.Entities.DataSourceValue> GetValuesToKeep(StorageLimitType limitType, object limitData, IEnumerable<WelreRel.Common.Entities.DataSourceValue> valuesOrderedByTimestampDesc)
            {
                switch (limitType)
                {
                    case StorageLimitType.MaxCount:

                        // Keeps the newest N values, because the input is ordered newest first. A
                        // limit of 3 over ten values keeps the three latest and drops the other
                        // seven. The cast assumes limitData holds an int when the type is
                        // MaxCount.
                        List<WelreRel.Common.Entities.DataSourceValue> toKeep = valuesOrderedByTimestampDesc.Take((int)limitData).ToList();
                        return toKeep;

                    case StorageLimitType.Timespan:

                        // The cast needs limitData to hold a TimeSpan. Any other content throws
                        // InvalidCastException inside the try, which also stops the rebuild before
                        // anything is deleted.
                        TimeSpan ts = (TimeSpan)limitData;
                        DateTime limitDate = DateTime.Now.Add(-ts);

                        // A value is kept when its LocalTimestamp is after now minus the span.
                        // With a 7-day span run at noon on the 10th, anything stamped after noon
                        // on the 3rd survives. Values stamped in the future are kept too, since
                        // they satisfy the first condition.
                        var recentValues = valuesOrderedByTimestampDesc.Where(value => value.LocalTimestamp > DateTime.Now || value.LocalTimestamp > limitDate).ToList();

                        return recentValues;

                    // Returns the ordered query itself. It is enumerated only when the caller adds
                    // it to its list.
                    case StorageLimitType.Undefined:

                        // A source with no storage limit keeps all its values.
                        return valuesOrderedByTimestampDesc;

                    default:
                        throw new NotSupportedException(string.Format("StorageLimitType of type {0} is not supported.", limitType));
                }
            }

            /// <summary>
            /// Splits the values into chunks of up to 500. Each chunk is written as one scripted
            /// insert, and if the script fails the chunk is written again one row at a time.
            /// LastValueStored is then updated for each source involved. No plugin events, cache
            /// updates or entity log entries happen on this path.
            /// </summary>
            internal void SaveDataSourceValues(List<WelreRel.Common.Entities.DataSourceValue> toSave, SourceType srcType)
            {
                int maxItems = 500;

                // This flag is set for the duration of the bulk save. An exception escaping below
                // would leave it set, since it is only cleared at the end without a finally.
                Cache.StaticStore.DataSourceValuesSaving = true;

                List<List<WelreRel.Common.Entities.DataSourceValue>> chunks = new List<List<WelreRel.Common.Entities.DataSourceValue>>();
                List<WelreRel.Common.Entities.DataSourceValue> chunk = new List<WelreRel.Common.Entities.DataSourceValue>();

                // With an empty list no chunks are written and UpdateLastValueSaved is skipped,
                // but the flag is still reset and evaluation still forced.
                bool isInformative = (toSave.Count > 0);
                if (isInformative)
                {
                    // The oldest and newest LocalTimestamp are found only for the status log line.
                    WelreRel.Common.Entities.DataSourceValue min = toSave.OrderBy(v => v.LocalTimestamp).First();
                    WelreRel.Common.Entities.DataSourceValue max = toSave.OrderByDescending(v => v.LocalTimestamp).First();

                    string informativeText = string.Format("Saving {0} DataSourceValues with min date of {1} and max date of {2}. Split threshold is {3}.", toSave.Count, min.LocalTimestamp, max.LocalTimestamp, maxItems);
                    LogHelper.Logger.LogStatus("BusinessAccessDataCollection - ReinitCounter", informativeText);
                }

                // With 1,201 values, chunks of 500, 500 and 201 are produced, and the log reports
                // three chunks.
                for (int i = 0; i < toSave.Count; i++)
                {
                    chunk.Add(toSave[i]);

                    if (chunk.Count == maxItems)
                    {
                        chunks.Add(chunk);
                        chunk = new List<WelreRel.Common.Entities.DataSourceValue>();
                    }
                }
                if (chunk.Count > 0)
                {
                    chunks.Add(chunk);
                }

                if (isInformative)
                {
                    LogHelper.Logger.LogStatus("BusinessAccessDataCollection - ReinitCounter", string.Format("Splitted in {0} chunks.", chunks.Count));

                    for (int chunkIndex = 0; chunkIndex < chunks.Count; chunkIndex++)
                    {
                        try
                        {
                            StringBuilder sbdsv = new StringBuilder(chunks[chunkIndex].Count * 60);
                            // The prefix and the per-row strings come from the data-access object,
                            // so the insert syntax is defined there and not here.
                            sbdsv.Append(DataInstances.DataSourceValue.CreateInsertStringPrefix());

                            for (int i = 0; i < chunks[chunkIndex].Count; i++)
                            {
                                // ID -1 marks each row as new so that the insert assigns a fresh
                                // ID after the counter reset.
                                chunks[chunkIndex][i].ID = -1;

                                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr = GetDataRowFromEntity(chunks[chunkIndex][i]);
                                sbdsv.Append(DataInstances.DataSourceValue.CreateInsertStringString(dr));
                                sbdsv.Append("\r\n");
                                // Rows in a chunk are joined with UNION into one insert statement,
                                // then wrapped in BEGIN/COMMIT. A chunk is capped at 500 rows to
                                // keep each statement bounded.
                                if (i < chunks[chunkIndex].Count - 1) sbdsv.Append("\r\nUNION\r\n");
                            }

                            sbdsv.Append(";\r\n");
                            StringBuilder sb = new StringBuilder(sbdsv.Length + 120);
                            sb.Append("BEGIN;\r\n");
                            sb.Append(sbdsv.ToString());
                            sb.Append("COMMIT;");
                            // The script wraps the chunk in BEGIN and COMMIT. A chunk therefore
                            // goes in as one transaction when the script succeeds.
                            DataObjectFactory.RunScript(sb.ToString());
                        }
                        catch (Exception ex)
                        {
                            // The fallback inserts every row of the failed chunk one by one
                            // through the data-access layer. An exception there propagates out of
                            // this method.
                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - ReinitCounter", string.Format("Failed to use fast track reinit. Using alternate route. Error: {0}", LogHelper.BuildExceptionString(ex)));

                            for (int i = 0; i < chunks[chunkIndex].Count; i++)
                            {
                                chunks[chunkIndex][i].ID = -1;

                                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr = GetDataRowFromEntity(chunks[chunkIndex][i]);
                                DataInstances.DataSourceValue.SaveDataSourceValue(dr);
                            }
                        }
                    }

                    // Called once after all chunks are written, so each source's LastValueStored
                    // reflects the whole batch.
                    UpdateLastValueSaved(toSave);

                    LogHelper.Logger.LogStatus("BusinessAccessDataCollection - ReinitCounter", "Reinit complete.");
                }

                Cache.StaticStore.DataSourceValuesSaving = false;

                InvocationEvalStateHelper.ForceEval();
            }

            /// <summary>
            /// For each distinct source ID, finds the newest LocalTimestamp not in the future and
            /// records it through DataSourceEntity.UpdateLastValueStored. For source 4 with values
            /// at 08:00, 09:30 and 07:00 tomorrow, checked at 10:00, 09:30 is recorded.
            /// </summary>
            void UpdateLastValueSaved(List<WelreRel.Common.Entities.DataSourceValue> toSave)
            {
                IEnumerable<int> dsIds = toSave.Select(ds => ds.DataSourceID).Distinct();

                foreach (int dsid in dsIds)
                {
                    // Only past LocalTimestamps count. If every value for a source lies in the
                    // future, FirstOrDefault yields default(DateTime) with zero ticks, and the
                    // update is skipped.
                    DateTime lastStored = toSave.Where(dsv => dsv.DataSourceID == dsid && dsv.LocalTimestamp < DateTime.Now).OrderByDescending(dsv => dsv.LocalTimestamp).Select(value => value.LocalTimestamp).FirstOrDefault();
                    if (lastStored.Ticks > 0)
                    {
                        BusinessInstances.DataSource.UpdateLastValueStored(dsid, lastStored);
                    }
                }
            }

            /// <summary>
            /// Builds a detached value row in a fresh dataset. The ID is copied as is, so -1 marks
            /// the row for insertion. Timestamp, LocalTimestamp, Expires and IsFailureValue are
            /// always written, while null strings and empty parameter lists become null columns.
            /// </summary>
            public static WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow GetDataRowFromEntity(WelreRel.Common.Entities.DataSourceValue d)
            {
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11 dt = new WelreRel.Server.DataAccess.Schemas.ExternalData_V11();
                WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr = dt.DataSourceValues.NewDataSourceValuesRow();

                dr.DataSourceValueID = d.ID;
                dr.DataSourceID = d.DataSourceID;
                dr.DataSourceValueTimestamp = d.Timestamp;
                dr.DataSourceValueLocalTimestamp = d.LocalTimestamp;
                dr.DataSourceValueExpires = d.Expires;
                
                dr.DataSourceValueIsFailureValue = d.IsFailureValue;

                if (d.AdditionalData == null) dr.SetDataSourceValueAdditionalInfoNull(); else dr.DataSourceValueAdditionalInfo = d.AdditionalData;
                if (d.DebugInfo == null) dr.SetDataSourceValueDebugInfoNull(); else dr.DataSourceValueDebugInfo = d.DebugInfo;
                if (d.Value == null) dr.SetDataSourceValueStringNull(); else dr.DataSourceValueString = d.Value;
                if (d.RawValue == null) dr.SetDataSourceValueStringRawNull(); else dr.DataSourceValueStringRaw = d.RawValue;
                if (d.Parameters == null || d.Parameters.Count == 0)
                    dr.SetDataSourceValueParametersNull();
                else
                    dr.DataSourceValueParameters = ParameterHelper.GetParametersString(d, false);

                return dr;
            }
            
            /// <summary>
            /// Builds a non-lightweight value from its row. A null Timestamp or LocalTimestamp
            /// falls back to the current time, and a null Expires becomes 84 days from now. The
            /// failure flag is read without a null check.
            /// </summary>
            internal static WelreRel.Common.Entities.DataSourceValue GetEntityFromDataRow(ExternalData_V11.DataSourceValuesRow dr)
            {
                WelreRel.Common.Entities.DataSourceValue d = new WelreRel.Common.Entities.DataSourceValue();
                { d.ID = dr.DataSourceValueID; }
                { d.DataSourceID = dr.DataSourceID; }
                { d.Timestamp = dr.IsDataSourceValueTimestampNull() ? DateTime.Now : dr.DataSourceValueTimestamp; }
                { d.LocalTimestamp = dr.IsDataSourceValueLocalTimestampNull() ? DateTime.Now : dr.DataSourceValueLocalTimestamp; }
                { d.Expires = dr.IsDataSourceValueExpiresNull() ? DateTime.Now.AddDays(84) : dr.DataSourceValueExpires; }
                { d.Value = dr.IsDataSourceValueStringNull() ? null : dr.DataSourceValueString; }
                { d.RawValue = dr.IsDataSourceValueStringRawNull() ? null : dr.DataSourceValueStringRaw; }
                { d.IsFailureValue = dr.DataSourceValueIsFailureValue; }
                { d.AdditionalData = dr.IsDataSourceValueAdditionalInfoNull() ? null : dr.DataSourceValueAdditionalInfo; }
                { d.DebugInfo = dr.IsDataSourceValueDebugInfoNull() ? null : dr.DataSourceValueDebugInfo; }

                if (!dr.IsDataSourceValueParametersNull())
                {
                    d.Parameters = ParameterHelper.Parse(dr.DataSourceValueParameters, d, typeof(EntityParameter), false);
                }

                d.IsLightweight = false;

                return d;
            }

            #region IEntityRepository<DataSourceValue, int> Members

            /// <summary>
            /// Uses the pool-or-database path, so a reload here also rebuilds the value cache and
            /// forces evaluation.
            /// </summary>
            public ICollection<WelreRel.Common.Entities.DataSourceValue> GetAll()
            {
                return this.GetDataSourceValues();
            }

            /// <summary>
            /// Reads every value ID straight from the database, bypassing the pool and the cache,
            /// in database row order.
            /// </summary>
            public ICollection<int> GetAllKeys()
            {
                DataSourceValueDataAccess access = DataInstances.DataSourceValue;
                ExternalData_V11 dss = access.GetDataSourceValues();
                List<int> keys = new List<int>(dss.DataSourceValues.Count);
                for (int i = 0; i < dss.DataSourceValues.Rows.Count; i++)
                {
                    keys.Add(dss.DataSourceValues[i].DataSourceValueID);
                }
                return keys;
            }

            #endregion
        }

    }
}
