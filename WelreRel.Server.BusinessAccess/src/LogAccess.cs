/*
 * Reads, saves and deletes entity log entries, sending each operation either to EntityLogCache or
 * to a lazily created EntityLogDataAccess. An optional in-memory pool in EntityPool serves reads
 * when it is open and its entity marker is still valid; otherwise entries are reloaded from the
 * source and the pool is refilled. Pool setup runs once and is guarded by PoolCollectionStatus.
 * The static constructor, the instance constructor and the nested accessor's constructor can each
 * start it. Every write updates the entity marker in IntraCommunicationStore, even when the write
 * throws, so later reads see the pool as stale and reload. Conversion helpers map between
 * EntityLogEntry objects and LogData_V10 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Common.Serialization;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// This class takes care of all operations regarding CRUD (Create, Read, Update and Delete) operations of objects in the LogDatabase.
    /// </summary>
    public sealed class LogAccess : AbstractAccess
    {
        #region Static constructor and instance constructor

        /// <summary>
        /// Runs once, before the type is first used. The new instance's constructor already calls
        /// InitializePools, so the explicit call then returns early because the status is no longer
        /// Uninitialized. A rethrown exception here makes the type unusable for the rest of the app
        /// domain.
        /// </summary>
        static LogAccess()
        {
            try
            {
                if ( PoolCollectionStatus == PoolStatus.Uninitialized )
                    new LogAccess().InitializePools();
            }
            catch ( Exception ex )
            {
                LogHelper.Logger.LogCritical( "BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString( ex ) );
                throw ex;
            }
        }


        /// <summary>
        /// Initializes pools only while PoolCollectionStatus is still Uninitialized; otherwise the
        /// constructor does nothing more.
        /// </summary>
        public LogAccess()
        {
            try
            {
                if ( PoolCollectionStatus == PoolStatus.Uninitialized )
                    InitializePools();
            }
            catch ( Exception ex )
            {
                LogHelper.Logger.LogCritical( "BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString( ex ) );
                throw ex;
            }
        }

        #endregion



        /// <summary>
        /// Moves from Uninitialized to Initializing, then to OpenForBusiness or Disabled, as set in
        /// InitializePools.
        /// </summary>
        internal static PoolStatus PoolCollectionStatus { get; set; } = PoolStatus.Uninitialized;



        /// <summary>
        /// This method is called from static initializer when these objects are instantiated for the first time.
        /// </summary>
        protected override void InitializePools()
        {
            if ( PoolCollectionStatus != PoolStatus.Uninitialized )
                return;

            // Set class status to initializing.
            PoolCollectionStatus = PoolStatus.Initializing;
            // Used only in log messages.
            string accessInstanceName = GetType().Name;


            // Only initialize the pools if the pooling is enabled.
            if ( EntityPool.PoolingEnabled )
            {
                // Pooling can be enabled globally but still disabled for this one entity type.
                if ( EntityPool.PoolingOfSpecificEntityEnabled( typeof( EntityLogEntry ) ) )
                {
                    // Set pool status.
                    PoolStatusProperties.EntityLogEntries = PoolStatus.Initializing;

                    var entityAccessor = new EntityLogEntryEntity();
                    // While the status is Initializing, this call reads from the cache or data
                    // access rather than the pool. It also passes the entries through
                    // FlagAndUpdatePool itself.
                    EntityLogEntry[] items = entityAccessor.GetEntityLogEntries();
                    // items[0] is read only for its type name in the logs, so an empty result
                    // skips the refill and its logging.
                    if ( items.Length > 0 )
                    {
                        LogHelper.Logger.LogDebug( "BusinessAccess - Pooling", $"Initializing pooling for {accessInstanceName}, {items[0].GetType().Name}." );
                        EntityPool.FreeAndRefillPool( items, typeof( EntityLogEntry ) ); // Get updates straight away.
                        LogHelper.Logger.LogDebug( "BusinessAccess - Pooling", $"Initialization of pooling for {accessInstanceName}, {items[0].GetType().Name} complete." );
                    }

                    // The marker is recorded even when no entries exist, so an empty pool still
                    // counts as current.
                    EntityPool.MarkPoolAndIntraComStoreUpdated( typeof( EntityLogEntry ), GetEntityMarkerFromDB( typeof( EntityLogEntry ) ) );
                    PoolStatusProperties.EntityLogEntries = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.EntityLogEntries = PoolStatus.Disabled;
                }

                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            }
            else
            {
                PoolStatusProperties.EntityLogEntries = PoolStatus.Disabled;
                LogHelper.Logger.LogStatus( "BusinessAccess - Pooling", $"Pooling is disabled for all objects handled by this access object. Pooling for {accessInstanceName} not engaged." );
                PoolCollectionStatus = PoolStatus.Disabled;
            }
        }



        #region Inner classes: EntityLogEntryEntity

        /// <summary>
        /// Accessor for log entries; its constructor makes sure pool setup has run before any
        /// operation.
        /// </summary>
        public sealed class EntityLogEntryEntity : AbstractEntityAccess
        {
            internal EntityLogEntryEntity()
            {
                if ( PoolCollectionStatus == PoolStatus.Uninitialized )
                {
                    new LogAccess().InitializePools();
                }
            }

            /// <summary>
            /// The delete goes to the cache when it is enabled, and to the data access otherwise.
            /// The finally block marks the pool stale even if the delete throws.
            /// </summary>
            public void DeleteLogEntries( int entriesToKeep )
            {
                try
                {
                    if ( EntityLogCache.UseEntityLogCache )
                    {
                        EntityLogCache.DeleteFirstEntries( entriesToKeep ); 
                    }
                    else
                    {
                        Instances.EntityLog.DeleteFirstEntries( entriesToKeep );
                    }
                }
                finally
                {
                    // Always register the marker as changed so any subscribers know it.
                    IntraCommunicationStore.UpdateEntityMarker<EntityLogEntry>( EntityPoolDataAccessInstance );
                }
            }

            /// <summary>
            /// Returns the count reported by whichever backend handled the delete. The marker
            /// update still runs before the return takes effect.
            /// </summary>
            public int DeleteLogEntriesOlderThan( DateTime dt )
            {
                try
                {
                    if ( EntityLogCache.UseEntityLogCache )
                    {
                        return EntityLogCache.DeleteLogEntriesOlderThan( dt );
                    }
                    return Instances.EntityLog.DeleteLogEntriesOlderThan( dt );
                }
                finally
                {
                    // Always register the marker as changed so any subscribers know it.
                    IntraCommunicationStore.UpdateEntityMarker<EntityLogEntry>( EntityPoolDataAccessInstance );
                }
            }


            /// <summary>
            /// The source is read whenever the pool is not open (Initializing, Disabled or
            /// Uninitialized) or another writer has changed the marker. In all other cases the pool
            /// is returned.
            /// </summary>
            public EntityLogEntry[] GetEntityLogEntries()
            {
                // If pooling of log entries is enabled and the pool has been initialized, check if it needs to be updated.
                if (PoolStatusProperties.EntityLogEntries == PoolStatus.Initializing
                    || PoolStatusProperties.EntityLogEntries == PoolStatus.Disabled
                    || PoolStatusProperties.EntityLogEntries == PoolStatus.Uninitialized
                    || !EntityMarkerValid(typeof (EntityLogEntry)))
                {
                    EntityLogEntry[] entries;
                    if ( EntityLogCache.UseEntityLogCache )
                    {
                        entries = EntityLogCache.GetEntityLogEntries().ToArray();
                        // FlagAndUpdatePool returns the pool status to store, which may be
                        // Disabled; the marker is recorded only when it is not.
                        PoolStatusProperties.EntityLogEntries = FlagAndUpdatePool( typeof( EntityLogEntry ), entries, PoolStatusProperties.EntityLogEntries );

                        if ( PoolStatusProperties.EntityLogEntries != PoolStatus.Disabled )
                            EntityPool.MarkPoolAndIntraComStoreUpdated( typeof( EntityLogEntry ), GetEntityMarkerFromDB( typeof( EntityLogEntry ) ) );
                    }
                    else
                    {
                        // Rows come back in a LogData_V10 dataset and are converted one by one
                        // with GetEntityFromDataRow.
                        LogData_V10 data = Instances.EntityLog.GetEntityLogEntries();
                        entries = new EntityLogEntry[data.EntityLogs.Count];

                        for (int i = 0; i < data.EntityLogs.Count; i++ )
                        {
                            entries[i] = GetEntityFromDataRow( data.EntityLogs[i] );
                        }

                        PoolStatusProperties.EntityLogEntries = FlagAndUpdatePool(typeof (EntityLogEntry), entries, PoolStatusProperties.EntityLogEntries);

                        if (PoolStatusProperties.EntityLogEntries != PoolStatus.Disabled)
                            EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(EntityLogEntry), GetEntityMarkerFromDB( typeof( EntityLogEntry ) ) );
                    }
                    return entries;
                }

                // Else just return the pool.
                object[] poolItems = EntityPool.GetAllFromPool(typeof (EntityLogEntry));
                // Returns a new typed array, so callers never hold the pool's own array. Changing
                // that array does not change the pool, though the entries in it are the same
                // objects the pool holds.
                var cpy = new EntityLogEntry[poolItems.Length];
                poolItems.CopyTo(cpy, 0);
                
                return cpy;
            }


            /// <summary>
            /// Keeps only entries dated strictly after d and sorts them by Date, oldest first. For
            /// example, entries dated 10:00, 09:00 and 11:00 with d = 10:00 give just [11:00].
            /// </summary>
            public EntityLogEntry[] GetEntityLogEntriesRegisteredNewerThan( DateTime d )
            {
                IEnumerable<EntityLogEntry> entries = GetEntityLogEntries();
                return entries.Where( entry => entry.Date.CompareTo( d ) > 0 ).OrderBy( entry => entry.Date ).ToArray();
            }


            /// <summary>
            /// The entry is written to the cache or, when the cache is off, converted to a row and
            /// written through the data access; the marker update always follows.
            /// </summary>
            public void SaveEntityLogEntry( EntityLogEntry ele )
            {
                try
                {
                    if ( EntityLogCache.UseEntityLogCache )
                    {
                        EntityLogCache.SaveEntityLogEntry( ele ); 
                    }
                    else
                    {
                        Instances.EntityLog.SaveEntityLogEntry( GetDataRowFromEntity( ele ) );
                    }
                }
                finally
                {
                    // Always register the marker as changed so any subscribers know it.
                    IntraCommunicationStore.UpdateEntityMarker<EntityLogEntry>( EntityPoolDataAccessInstance );
                }
            }



            #region Helper methods

            /// <summary>
            /// Builds a row from a new, empty LogData_V10 created for this call, and returns it
            /// without adding it to a table.
            /// </summary>
            internal static LogData_V10.EntityLogsRow GetDataRowFromEntity( EntityLogEntry ele )
            {
                var ds = new LogData_V10();
                LogData_V10.EntityLogsRow dr = ds.EntityLogs.NewEntityLogsRow();
                // The row ID column takes ele.ID and the entity ID column takes ele.EntityID.
                dr.EntityLogID = ele.ID;
                dr.EntityLogEntityID = ele.EntityID;
                dr.EntityLogDate = ele.Date;
                dr.EntityLogEntityType = ele.EntityType;
                dr.EntityLogOperation = ele.Operation;

                // Null optional values are left unset, so those columns keep their default instead
                // of receiving a null.
                if ( ele.OperationRelatedID != null ) dr.EntityLogOperationRelatedID = ele.OperationRelatedID;
                if ( ele.AdditionalInfo != null ) dr.EntityLogAdditionalInfo = ele.AdditionalInfo;
                return dr;
            }


            /// <summary>
            /// Reverse of GetDataRowFromEntity. The optional columns are tested for DB null first,
            /// because the typed row's getters throw on a null value.
            /// </summary>
            internal static EntityLogEntry GetEntityFromDataRow(LogData_V10.EntityLogsRow dr)
            {
                var ele = new EntityLogEntry();

                ele.ID = dr.EntityLogID;
                ele.EntityID = dr.EntityLogEntityID;
                ele.Operation = dr.EntityLogOperation;
                ele.EntityType = dr.EntityLogEntityType;
                ele.Date = dr.EntityLogDate;

                if ( !dr.IsEntityLogOperationRelatedIDNull() ) ele.OperationRelatedID = dr.EntityLogOperationRelatedID;
                if ( !dr.IsEntityLogAdditionalInfoNull() ) ele.AdditionalInfo = dr.EntityLogAdditionalInfo;

                // Entries built from a full row are marked as not lightweight.
                ele.IsLightweight = false;

                return ele;
            }

            #endregion
        }

        #endregion



        /// <summary>
        /// Creates the EntityLogDataAccess on first use and reuses it after that.
        /// </summary>
        internal sealed class Instances
        {
            private static WelreRel.Server.DataAccess.Logs.EntityLogDataAccess _logDataAccess;
            internal static WelreRel.Server.DataAccess.Logs.EntityLogDataAccess EntityLog
            {
                get
                {
                    if ( _logDataAccess == null )
                        _logDataAccess = new WelreRel.Server.DataAccess.Logs.EntityLogDataAccess();
                    return _logDataAccess;
                }
            }
        }



        /// <summary>
        /// Keeps the pool status for log entries; the field is volatile so a write on one thread is
        /// visible to reads on others.
        /// </summary>
        internal sealed class PoolStatusProperties
        {
            private static volatile PoolStatus _entityLogPoolStatus = PoolStatus.Uninitialized;


            
            internal static PoolStatus EntityLogEntries
            {
                get
                {
                    return _entityLogPoolStatus;
                }
                // Each assignment logs the old and new status with this class's name and the
                // entity type, even when the value does not change.
                set
                {
                    PoolStatus oldValue = _entityLogPoolStatus;
                    _entityLogPoolStatus = value;
                    LogPoolStatusSet( oldValue, value, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, typeof( EntityLogEntry ) );
                }
            }



            /// <summary>
            /// Resets only the log-entry pool status; PoolCollectionStatus is left unchanged, so no
            /// new initialization starts because of this call.
            /// </summary>
            internal static void SetAllToUninitialized()
            {
                EntityLogEntries = PoolStatus.Uninitialized;
            }
        }
    }
}
