using WelreRel.Server.DataAccess;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Holds methods for accessing pools used to store and manage cached instances of the various system entities within the server state.
    /// </summary>
    public sealed class PoolAccess
    {
        #region Pool Administration

        /// <summary>
        /// Clears all the entity pools known to the system.
        /// </summary>
        public void ClearEntityPools()
        {
            LogHelper.Logger.LogStatus("BusinessAccess - Pooling", "Clearing all entity pools as per request.");
            // Captured before clearing but not read afterwards in this method.
            bool cacheEnabled = EntityPool.PoolingEnabled;
            // Pool contents are dropped first; the status resets below then force each access
            // class to reload on next use.
            EntityPool.ClearPools();

            // Reset pool status for all entities we have pools for.
            DeviceAccess.PoolStatusProperties.SetAllToUninitialized();
            // Both per-property and collection status must be reset, or a later read could treat
            // the empty pool as already loaded.
            DeviceAccess.PoolCollectionStatus = PoolStatus.Uninitialized;
            
            // Settings and schedules follow the same two-step reset as devices.
            SettingsAccess.PoolStatusProperties.SetAllToUninitialized();
            SettingsAccess.PoolCollectionStatus = PoolStatus.Uninitialized;

            ScheduleAccess.PoolStatusProperties.SetAllToUninitialized();
            ScheduleAccess.PoolCollectionStatus = PoolStatus.Uninitialized;
        }

        #endregion
    }
}
