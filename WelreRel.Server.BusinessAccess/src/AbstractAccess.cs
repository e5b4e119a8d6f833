using System;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess;
using WelreRel.Server.BusinessAccess.Cache;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Base class for all BusinessAccess classes.
    /// </summary>
    public abstract class AbstractAccess
    {
        #region Global Objects

        /// <summary>
        /// Instance of <see cref="IEntityPoolDataAccessor"/> used to retrieve entity pool functionality from the database.
        /// </summary>
        private static IEntityPoolDataAccessor _entityPoolDataAccess;

        #endregion

        #region Abstract Members

        /// <summary>
        /// Initializes the pools and performs integrity checks.
        /// </summary>
        protected abstract void InitializePools();

        #endregion
      
        #region Properties

        /// <summary>
        /// Gets a <see cref="IEntityPoolDataAccessor"/> instance used to retrieve entity pool functionality from the data source.
        /// </summary>
        protected static IEntityPoolDataAccessor EntityPoolDataAccessInstance
        {
            // Lazily created on first use and then reused for the process lifetime; the check is
            // unsynchronized, so concurrent first calls may each build an instance.
            get
            {
                if (_entityPoolDataAccess == null)
                {
                    // The choice between marker cache and direct data access is made once;
                    // changing UseEntityMarkerCache later has no effect on the held instance.
                    if (EntityMarkerCache.UseEntityMarkerCache)
                        _entityPoolDataAccess = new EntityMarkerCache();
                    else
                        _entityPoolDataAccess = new EntityPoolDataAccess();
                }
                return _entityPoolDataAccess;
            }
        }

        #endregion

        /// <summary>
        /// Checks if the entity specified as type has any markers to specify that it has changed in the database.
        /// </summary>
        /// <param name="entityType">The entity type to check.</param>
        /// <returns>True if the pools marker is valid. False if the pool should be refreshed.</returns>
        public static bool EntityMarkerValid(Type entityType)
        {
            // Compares against the in-process store only; no database query is made here.
            return IntraCommunicationStoreMarkerValid(entityType);
        }

        /// <summary>
        /// Checks if the supplied type matches the marker.
        /// </summary>
        /// <param name="entityType">The entity type to check.</param>
        /// <returns>True if the pools marker is valid. False if the pool should be refreshed.</returns>
        private static bool IntraCommunicationStoreMarkerValid(Type entityType)
        {
            // Check if we have a valid marker for this type, if not, return false right away.
            long entityMarker = IntraCommunicationStore.GetEntityMarker(entityType);
            // A pool marker of zero means the pool has never been stamped, so it counts as stale
            // regardless of the store's value.
            long poolMarker = EntityPool.GetMarker(entityType);
            // This guard keeps a zero pool marker from matching a zero store marker and being
            // reported valid.
            if (poolMarker == 0)
                return false;

            // Check if marker alignes with the type specified.
            bool markerMatches = entityMarker == poolMarker;

            // Any difference, higher or lower, marks the pool for refresh; markers are compared
            // for equality, not order.
            return markerMatches;
        }

        /// <summary>
        /// Retrieves the marker that identifies the state of the entity specified as type.
        /// </summary>
        /// <param name="entityType">The entity type to retrieve the marker for.</param>
        /// <returns>The identifier (marker) as a <see cref="long"/>.</returns>
        public static long GetEntityMarkerFromDB(Type entityType)
        {
            // Lookup is by the type's simple name, so types with the same name in different
            // namespaces share one marker.
            return EntityPoolDataAccessInstance.GetEntityMarker(entityType.Name);
        }

        #region Log Helper Functions

        /// <summary>
        /// Writes a log entry that the status of a pool changed.
        /// </summary>
        /// <param name="fromValue">The value to move the pool status from.</param>
        /// <param name="toValue">The value to move the pool status to.</param>
        /// <param name="className">The implementing/derived classes name.</param>
        /// <param name="pooledType">The type of entity that the pool contains.</param>
        protected static void LogPoolStatusSet(PoolStatus fromValue, PoolStatus toValue, String className, Type pooledType)
        {
            // Unchanged status writes nothing, keeping repeated sets from flooding the debug log.
            if (fromValue != toValue)
            {
                // className is not included in the message; only the pooled type and the two
                // statuses are logged.
                LogHelper.Logger.LogDebug("BusinessAccess - Pooling", String.Format("Pool for {0} changed status from {1} to {2}.", pooledType, fromValue, toValue));
            }
        }

        #endregion
    }
}
