/*
 * Exposes scenario, scenario-device link, scheduled-scenario, device-sync and data-source
 * operations as service methods, each a thin wrapper that forwards one call to a business-layer
 * entity. Each method follows the same pattern: record a start time, log the request, take the
 * shared LockHelper.GlobalPadlock around the single business call, log lock taken and released,
 * then log completion with the result and return it. On any exception the failure is logged with
 * the start time and the exception is rethrown to the caller. Because every method locks the same
 * object, only one of these business calls, and any other code locking that object, runs at a
 * time.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using WelreRel.Common;
using WelreRel.Common.Contracts;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Contracts.Framework.Environment;
using WelreRel.Common.Contracts.Framework.ExternalData;
using WelreRel.Common.Contracts.Framework.Licensing;
using WelreRel.Common.Contracts.Framework.Logs;
using WelreRel.Common.Contracts.Framework.Modes;
using WelreRel.Common.Contracts.Framework.Monitoring;
using WelreRel.Common.Contracts.Framework.Pools;
using WelreRel.Common.Contracts.Framework.PlatformStore;
using WelreRel.Common.Contracts.Framework.Postpone;
using WelreRel.Common.Contracts.Framework.Registry;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Common.CentralHub;
using WelreRel.Common.Contracts.Framework.CentralHub;

namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// WCF interface implementation
    /// </summary>
    public sealed partial class FrameworkData : ServiceShell, IFrameworkService
    {
        // ----------------------------------------------------------------------------------------------------
        // Scenario
        // ----------------------------------------------------------------------------------------------------
        #region Scenario

        public bool DeleteScenarioById(int id)
        {
            // start is captured before any logging, so the time handed to the completion or
            // failure entry includes the initialized entry and any wait for the global lock.
            DateTime start = DateTime.Now;
            // The reflected method identifies which service operation the log entries belong to;
            // later lines fetch it again with GetCurrentMethod, which yields this same method.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            // The id goes into the initialized entry so the log shows which scenario was targeted
            // before any work starts.
            LogServiceRequestInitialized(currentMethod, id);
            // Unlike the scenario-device methods below, which create a fresh
            // ScenariosDevicesEntity per call, this uses the instance exposed by
            // BusinessInstances.Scenario, so that one object serves all requests; the global lock
            // serializes this method's use of it.
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenarioEntity businessRules = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario;
            bool result;

            // Lock logging, the business call, completion logging and the return all sit inside
            // the try, so a failure in any of them is reported by the catch.
            try
            {
                // Logged before the lock statement, so this entry marks the attempt to enter; time
                // spent blocked behind another request falls between this entry and the business
                // call.
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // GlobalPadlock is one shared object used by every method in this class; holding
                // it serializes business-rule and data work across concurrent requests, so a long
                // call elsewhere delays this one.
                lock (LockHelper.GlobalPadlock)
                {
                    // The boolean is whatever the business layer reports; this wrapper adds no
                    // check of its own on the id.
                    result = businessRules.DeleteScenarioById(id);
                }
                // If the business call throws, control jumps to the catch and this released entry
                // is not written, although leaving the lock block has already released the lock.
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // ReturnType.Value makes the logger record the result itself, here the boolean,
                // followed by the id.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, id);
                return result;
            }
            catch (Exception ex)
            {
                // The failure entry carries the same start time and id as the initialized entry,
                // so the two can be matched in the log.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, id);
                // A bare throw rethrows the same exception with its original stack trace, so the
                // caller sees the business-layer error rather than one raised here.
                throw;
            }
        }

        #endregion

        #region ScenariosDevices

        /// <summary>
        /// Adds into 1..n relation for Scenario to Device
        /// </summary>
        public bool SaveDeviceScenarioConnection (int deviceId, int scenarioId, int deviceStateId, int? dimLvl)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            // All four arguments are logged; dimLvl is nullable and may be logged as null.
            LogServiceRequestInitialized(currentMethod, deviceId, scenarioId, deviceStateId, dimLvl);
            // A new ScenariosDevicesEntity is created for each request, so no instance is shared
            // between calls; its work is still serialized by the global lock.
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            bool result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // deviceStateId and dimLvl are forwarded unchanged; any checking of the ids
                    // happens in the business layer, not here.
                    result = businessRules.SaveDeviceScenarioConnection(deviceId, scenarioId, deviceStateId, dimLvl);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, deviceId, scenarioId, deviceStateId, dimLvl);
                return result;
            }
            catch (Exception ex)
            {
                // The failure entry records deviceId, scenarioId and deviceStateId; dimLvl appears
                // only in the initialized and completed entries.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, deviceId, scenarioId, deviceStateId);
                throw;
            }
        }

        /// <summary>
        /// Delete a Scenario-Device Connection
        /// </summary>
        public bool DeleteDeviceScenarioConnection (int deviceId, int scenarioId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, deviceId, scenarioId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            bool result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The link is identified by the pair of ids; the boolean comes straight from
                    // the business layer and is returned as is.
                    result = businessRules.DeleteDeviceScenarioConnection(deviceId, scenarioId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The completion entry logs the boolean result followed by both ids, in the same
                // order as the initialized entry.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, deviceId, scenarioId);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, deviceId, scenarioId);
                throw;
            }
        }

        /// <summary>
        /// Deletes all connections for the given device.
        /// </summary>
        public bool DeleteDeviceScenarioConnectionsByDeviceId (int deviceId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, deviceId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            bool result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // All scenario links of this device are removed by one business call, so the
                    // whole removal happens under a single hold of the global lock rather than one
                    // hold per link.
                    result = businessRules.DeleteDeviceScenarioConnectionsByDeviceId(deviceId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, deviceId);
                return result;
            }
            catch (Exception ex)
            {
                // Only deviceId is logged on failure, matching the single argument of the request.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, deviceId);
                throw;
            }
        }

        /// <summary>
        /// Deletes all connections for the given scenario.
        /// </summary>
        public bool DeleteDeviceScenarioConnectionsByScenarioId (int scenarioId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, scenarioId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            bool result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // Mirrors the device-keyed removal with the key reversed: all device links of
                    // this scenario are removed inside one hold of the global lock.
                    result = businessRules.DeleteDeviceScenarioConnectionsByScenarioId(scenarioId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The boolean result is logged before scenarioId, as in the other value-returning
                // methods.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, scenarioId);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, scenarioId);
                throw;
            }
        }

        /// <summary>
        /// Gets all Devices for the chosen Scenario
        /// </summary>
        /// <returns>Either all Devices or empty Collection</returns>
        public Device[] GetDevicesByScenarioId (int scenarioId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, scenarioId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            Device[] result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The array is built while the lock is held and returned after it is released.
                    result = businessRules.GetDevicesByScenarioId(scenarioId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // ReturnType.Array logs only result.Length, not the items: a scenario with three
                // linked devices logs 3. If the business layer returned null, reading Length would
                // throw here inside the try, and the call would be logged as failed and rethrown.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length, scenarioId);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, scenarioId);
                throw;
            }
        }

        /// <summary>
        /// Gets all Scenarios for the chosen Device
        /// </summary>
        public Scenario[] GetScenariosByDeviceId (int deviceId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, deviceId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            Scenario[] result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // Same count-only logging as GetDevicesByScenarioId applies to the scenarios
                    // returned for this device.
                    result = businessRules.GetScenariosByDeviceId(deviceId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // An empty array logs 0 and is returned to the caller as an empty array.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length, deviceId);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, deviceId);
                throw;
            }
        }

        /// <summary>
        /// Gets the DeviceStateContainer
        /// </summary>
        public DeviceStateContainer? GetDeviceStateContainerByDeviceIdAndScenarioId (int deviceId, int scenarioId)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            LogServiceRequestInitialized(currentMethod, deviceId, scenarioId);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScenariosDevicesEntity();
            DeviceStateContainer? result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The result type is nullable; a null result is passed through to the caller
                    // and logged as a value, not treated as an error.
                    result = businessRules.GetDeviceStateContainerByDeviceIdAndScenarioId(deviceId, scenarioId);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, deviceId, scenarioId);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, deviceId, scenarioId);
                throw;
            }
        }

        #endregion

        // ----------------------------------------------------------------------------------------------------
        // Scheduled Scenarios
        // ----------------------------------------------------------------------------------------------------
        #region Scheduled Scenario

        /// <summary>
        /// Retrieves all scheduled Scenarios from the Database
        /// </summary>
        public ScheduledScenario[] GetScheduledScenarios (int maxCountReturned)
        {
            DateTime start = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            // maxCountReturned goes into the initialized, completed and failed entries.
            LogServiceRequestInitialized(currentMethod, maxCountReturned);
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScheduledScenarioEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScheduledScenarioEntity();
            ScheduledScenario[] result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The whole fetch runs under the global lock, so it cannot interleave with
                    // DeleteScheduledScenarios, which locks the same object.
                    result = businessRules.GetScheduledScenarios();
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Only the length of the returned array is logged, followed by maxCountReturned.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length, maxCountReturned);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, maxCountReturned);
                throw;
            }
        }

        /// <summary>
        /// Removes all Scheduled Scenarios completly
        /// </summary>
        public int DeleteScheduledScenarios ()
        {
            DateTime start = DateTime.Now;
            // With no arguments, the entries for this call carry only the method and, on
            // completion, the result.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            WelreRel.Server.BusinessAccess.ScenarioAccess.ScheduledScenarioEntity businessRules = new WelreRel.Server.BusinessAccess.ScenarioAccess.ScheduledScenarioEntity();

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // result is declared inside the try, so the catch cannot see or log it.
                int result;
                lock (LockHelper.GlobalPadlock)
                {
                    // The int from the business layer is returned unchanged and logged as a value;
                    // this wrapper does not interpret it.
                    result = businessRules.DeleteScheduledScenarios();
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);
                throw;
            }
        }

        #endregion

        // ----------------------------------------------------------------------------------------------------
        // Device Event Queue
        // ----------------------------------------------------------------------------------------------------
        #region Device Event Queue

        /// <summary>
        /// Adds all Aggregatabl Device to the Event Queue
        /// </summary>
        public void SyncAllDevicesNow ()
        {
            DateTime start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            // Each sync method creates its own DeviceEventEntity for the call.
            WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity businessRules = new WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity();

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The business call returns nothing; after the lock-released entry this method
                    // writes no completion entry, so a successful call leaves only the initialized
                    // and lock entries in the log.
                    businessRules.SyncAllDevicesNow();
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);
                throw;
            }
        }

        /// <summary>
        /// Add the device to the event queue for syncronisation
        /// </summary>
        public void SyncDeviceByDeviceId (int id)
        {
            DateTime start = DateTime.Now;

            // This method keeps currentMethod and reuses it in the catch instead of fetching the
            // method again.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, id);
            WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity businessRules = new WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity();

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // SyncDeviceNow runs for this one id under the global lock; like the other
                    // sync methods it returns nothing and writes no completion entry.
                    businessRules.SyncDeviceNow(id);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                // The failure entry includes the id so a failed sync can be traced to its device.
                LogServiceRequestFailed(currentMethod, start, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Add the device group to the event queue for syncronisation
        /// </summary>
        public void SyncDeviceGroupByDeviceGroupId (int id)
        {
            DateTime start = DateTime.Now;

            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, id);
            WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity businessRules = new WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity();

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // Same flow as SyncDeviceByDeviceId, but the id is handed to
                    // SyncDeviceGroupNow.
                    businessRules.SyncDeviceGroupNow(id);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(currentMethod, start, ex, id);
                throw;
            }
        }
        #endregion

        // ----------------------------------------------------------------------------------------------------
        // Datasource
        // ----------------------------------------------------------------------------------------------------
        #region Datasource

        public DataSource[] GetDataSources (bool includeLastValueData)
        {
            DateTime start = DateTime.Now;
            // includeLastValueData is not given to the initialized entry, so this request's
            // entries show only the method and, on success, the array count.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            // The data-source methods all use the instance from the DataCollection
            // BusinessInstances, so one entity object serves every request; the global lock keeps
            // these calls from running on it at once.
            WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceEntity businessRules = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                DataSource[] result;
                lock (LockHelper.GlobalPadlock)
                {
                    // The flag is forwarded unchanged; what it adds to each DataSource is decided
                    // in the business layer.
                    result = businessRules.GetDataSources(includeLastValueData);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // As with the other array results, only the count is logged: five data sources log
                // 5.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the int produced by the business layer's SaveDataSource; the whole DataSource
        /// object d is passed to every log entry of the request.
        /// </summary>
        public int SaveDataSource(DataSource d)
        {
            DateTime start = DateTime.Now;

            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, d);
            WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceEntity businessRules = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;
            int result;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // d is handed to the business layer while the lock is held; the returned int
                    // is then logged together with d.
                    result = businessRules.SaveDataSource(d);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, d);
                return result;
            }
            catch (Exception ex)
            {
                // The failure entry also includes d, so the data that failed to save appears in
                // the log.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, d);
                throw;
            }
        }

        /// <summary>
        /// Deletes by id through the shared data-source entity; the id is not passed to any log
        /// call here, so entries show the method name and, on success, the boolean result.
        /// </summary>
        public bool DeleteDataSourceById(int id)
        {
            DateTime start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceEntity businessRules = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool result;
                lock (LockHelper.GlobalPadlock)
                {
                    // The boolean comes straight from the business layer and is returned as is.
                    result = businessRules.DeleteDataSourceById(id);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);
                throw;
            }
        }

        /// <summary>
        /// Same wrapper as DeleteDataSourceById with a DeletionOption added; both values go to the
        /// business layer, and neither is passed to the log calls.
        /// </summary>
        public bool DeleteDataSourceByIdWithOptions(int dataSourceId, DeletionOption option)
        {
            DateTime start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess.DataSourceEntity businessRules = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;

            try
            {
                Common.Helpers.LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool result;
                lock (LockHelper.GlobalPadlock)
                {
                    // The option is forwarded unchanged; how each DeletionOption value changes the
                    // deletion is decided in the business layer.
                    result = businessRules.DeleteDataSourceByIdWithOptions(dataSourceId, option);
                }
                Common.Helpers.LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);
                // As everywhere in this class, the exception is rethrown after logging, so the
                // caller receives the original error.
                throw;
            }
        }
        #endregion
    }
}
