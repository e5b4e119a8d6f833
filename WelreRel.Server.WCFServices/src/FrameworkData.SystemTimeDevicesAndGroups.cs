/*
 * Exposes the service's system-time, device and device-group operations as thin wrappers. Each
 * wrapper logs the request, makes one business-layer call and logs the outcome. It records its
 * start time first, logs initialization, and then, inside a try block, does its work and logs
 * completion with that start time and a return kind. Any exception is logged as failed with the
 * same start time and rethrown. Every device and group call runs its business step while holding
 * the shared LockHelper.GlobalPadlock, bracketed by lock-taken and lock-released log entries, so
 * those steps never overlap; the two time calls take no lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WelreRel.Common.Contracts;
using WelreRel.Common.Contracts.Framework.CentralHub;
using WelreRel.Common.Contracts.Framework.Environment;
using WelreRel.Common.Contracts.Framework.ExternalData;
using WelreRel.Common.Contracts.Framework.Licensing;
using WelreRel.Common.Contracts.Framework.Logs;
using WelreRel.Common.Contracts.Framework.Modes;
using WelreRel.Common.Contracts.Framework.Monitoring;
using WelreRel.Common.Contracts.Framework.PlatformStore;
using WelreRel.Common.Contracts.Framework.Pools;
using WelreRel.Common.Contracts.Framework.Postpone;
using WelreRel.Common.Contracts.Framework.Registry;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.SunCalc;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Entities;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using static WelreRel.Server.BusinessAccess.DeviceAccess;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using static WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess;
using WelreRel.Server.BusinessAccess.PowerConsumption;
using System.ServiceModel;
using WelreRel.Common.CentralHub;

namespace WelreRel.Server.WCFServices
{
    public sealed partial class FrameworkData
        : ServiceShell, IFrameworkService,
            ICalendarDateDefinitionContract,
            ISystemSettingContract,
            ISystemStateContract,
            IDeviceContract,
            IDeviceGroupContract,
            IDeviceModeContract,
            IDeviceStateContract,
            IDeviceTypeContract,
            IDeviceActionContract,
            IRegistryContract,
            IPlatformStoreContract,
            IScheduleContract,
            IScheduleEntryContract,
            ISystemTimeContract,
            ISunCalcContract,
            IEntityPoolContract,
            IVersionContract,
            IEntityLogContract,
            IScenarioContract,
            IStateSyncContract,
            IDataSourceContract,
            IDataSourceValueContract,
            IEntityRuleSetContract,
            ITemperaturNuDataSourceContract,
            IPostponeContract,
            ILicensingContract,
            IEnvironmentContract,
            ICentralHubContract,
            IEventMonitoringContract,
            IPeripheralDeviceContract,
            IScheduleModeContract
    {
        #region System Time

        /// <summary>
        /// Returns the server's local clock reading. It is taken after the initialization log
        /// entry, so it is slightly later than requestStarted. The call reads no shared state and
        /// therefore takes no lock.
        /// </summary>
        public DateTime GetSystemTime()
        {

            // The start time is captured before any logging, so the duration reported at
            // completion or failure also covers the logging and, in the locked methods, any wait
            // for the lock.
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            try
            {
                var time = DateTime.Now;
                // The logged value is the same DateTime that is returned, so the log shows exactly
                // what the caller received.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, time);
                return time;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                // A bare throw rethrows the original exception with its stack trace intact, so
                // callers receive the same exception that was just logged.
                throw;
            }
        }

        /// <summary>
        /// Measures how long the server has been up by subtracting StaticStore.ServerStarted from
        /// the current local time; a start at 08:00 and a call at 10:30 give 02:30:00.
        /// </summary>
        public TimeSpan GetSystemUptime()
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            try
            {
                // Both operands are local DateTime values, so the result is a plain wall-clock
                // difference between them.
                var uptime = DateTime.Now - StaticStore.ServerStarted;
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, uptime);
                return uptime;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        #endregion


        #region Device Access

        /// <summary>
        /// Returns all devices from the shared device business object, read while holding the
        /// global lock.
        /// </summary>
        public Device[] GetDevices()
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            // The business object is fetched before the try block, so an exception while obtaining
            // it is not logged through LogServiceRequestFailed.
            var access = BusinessInstances.Device;

            try
            {
                Device[] result;

                // The lock-taken entry is written before the lock is requested, so the time
                // between it and the lock-released entry includes both waiting for the lock and
                // the business call.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // GlobalPadlock is the one lock object that every locked method here uses, so only
                // one of their business calls runs at a time.
                lock (LockHelper.GlobalPadlock)
                    result = access.GetDevices();
                // If the business call throws, the lock statement still releases the lock, but
                // this released entry is skipped and only the failure entry appears.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Only the element count is logged, not the devices themselves; a null array would
                // throw at Length here and be logged as a failure.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Array, result.Length);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        /// <summary>
        /// Fetches one device by id under the global lock and logs the returned device whole as the
        /// result value. The id itself is not passed to any log call.
        /// </summary>
        public Device GetDeviceById(int id)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                Device result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.GetDeviceById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        /// <summary>
        /// Saves a device through the shared device business object and returns the int that call
        /// produces, with the flag passed straight through. Both arguments are logged at
        /// initialization, completion and failure, so a failed save can be traced to the device
        /// involved.
        /// </summary>
        public int SaveDevice(Device d, bool modifyRegistryAccordingly)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), new object[] { d, modifyRegistryAccordingly});
            var access = BusinessInstances.Device;

            try
            {
                int result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.SaveDevice(d, modifyRegistryAccordingly);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result, new object[] { d, modifyRegistryAccordingly});
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { d, modifyRegistryAccordingly});
                throw;
            }
        }

        /// <summary>
        /// Deletes one device under the global lock and returns the business layer's bool
        /// unchanged. Neither argument is logged, so entries for different ids look alike.
        /// </summary>
        public bool DeleteDeviceById(int id, bool removeFromRegistry)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.DeleteDeviceById(id, removeFromRegistry);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        /// <summary>
        /// Works like DeleteDeviceById but forwards a DeletionOption instead of a flag; whatever
        /// the option changes happens inside the business call.
        /// </summary>
        public bool DeleteDeviceByIdWithOptions(int deviceId, DeletionOption option)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.DeleteDeviceByIdWithOptions(deviceId, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        /// <summary>
        /// Forwards the whole id array in one business call under a single lock hold, so no other
        /// request using GlobalPadlock runs while the batch is processed. The single bool is
        /// whatever that call returns for the batch.
        /// </summary>
        public bool DeleteDevicesByIdWithOptions(int[] deviceIds, DeletionOption option)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.DeleteDevicesByIdWithOptions(deviceIds, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }


        /// <summary>
        /// Sets a device's state and optional dim level; a null dimLvl is forwarded as null to the
        /// business layer. The three arguments are logged at completion and failure but not at
        /// initialization.
        /// </summary>
        public bool SetDeviceStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.SetDeviceStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result, new object[] { deviceId, stateId, dimLvl });
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { deviceId, stateId, dimLvl });
                throw;
            }
        }

        /// <summary>
        /// Has the same shape as SetDeviceStateAndDimLevelByDeviceId but calls the manual-target
        /// variant of the business method, logging the same three arguments.
        /// </summary>
        public bool SetDeviceManualTargetStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.Device;

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.SetDeviceManualTargetStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result, new object[] { deviceId, stateId, dimLvl });
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { deviceId, stateId, dimLvl });
                throw;
            }
        }

        /// <summary>
        /// Unlike the other device calls, it builds a new InvocationEngine for each request instead
        /// of using a shared BusinessInstances object. It then runs Learn for the device under the
        /// global lock.
        /// </summary>
        public bool Learn(int deviceId)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            // This engine instance belongs to this request alone; ordering against other requests
            // comes only from the global lock.
            var access = new InvocationEngine();

            try
            {
                bool result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.Learn(deviceId);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result, new object[] { deviceId });
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { deviceId });
                throw;
            }
        }

        /// <summary>
        /// Runs an action on a device through a new DeviceEventEntity. It forwards the caller's
        /// four arguments plus two fixed true values and ActionMetadata.WCF. Because it returns
        /// nothing, callers learn of a failure only through the rethrown exception.
        /// </summary>
        public void PerformActionByDeviceId(int deviceId, bool switchToSemiAuto, int actionId, int? dimLvl)
        {
            var requestStarted = DateTime.Now;
            // The arguments are logged at initialization as well as at completion and failure.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), new object[] { deviceId, switchToSemiAuto, actionId, dimLvl });
            var access = new DeviceEventEntity();

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    access.PerformActionByDeviceId(deviceId, switchToSemiAuto, actionId, dimLvl, true, true, ActionMetadata.WCF);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Void operations log ReturnType.None with a null value.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.None, null, new object[] { deviceId, switchToSemiAuto, actionId, dimLvl });
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { deviceId, switchToSemiAuto, actionId, dimLvl });
                throw;
            }
        }

        /// <summary>
        /// Cancels semi-auto mode for one device through the shared device object and logs its
        /// single argument at all three logging points.
        /// </summary>
        public void CancelSemiAutoModeByDeviceId(int deviceId)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), new object[]{deviceId});
            var access = BusinessInstances.Device;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    access.CancelSemiAutoModeByDeviceId(deviceId);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.None, null, new object[] { deviceId });
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[] { deviceId });
                throw;
            }
        }

        /// <summary>
        /// Builds a summary for one device from a new ConsumptionAccess created inside the lock, so
        /// both construction and query are serialized with other locked requests. The false
        /// argument is fixed by this endpoint.
        /// </summary>
        public DeviceConsumptionSummary GetDeviceConsumptionSummaryByDeviceId(int deviceId)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), new object[]{deviceId});

            try
            {
                DeviceConsumptionSummary result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    var consumptionAccess = new ConsumptionAccess();
                    result = consumptionAccess.GetDeviceConsumptionSummaryByDeviceId(deviceId, false);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result, new object[]{deviceId});
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex, new object[]{deviceId});
                throw;
            }
        }

        /// <summary>
        /// Returns summaries for all devices. The whole list, not its count, is passed as the
        /// logged value, unlike GetDevices, which logs only Length.
        /// </summary>
        public List<DeviceConsumptionSummary> GetDeviceConsumptionSummaries()
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                // Here the lock-taken entry is written before the result variable is declared. The
                // order makes no difference, since the declaration does no work at run time.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                List<DeviceConsumptionSummary> result;

                lock (LockHelper.GlobalPadlock)
                {
                    var consumptionAccess = new ConsumptionAccess();
                    result = consumptionAccess.GetDeviceConsumptionSummaries(false);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }



        /// <summary>
        /// Resets one device's consumption summary. Although the method is void, it logs
        /// ReturnType.Value with true on success, and the device id is not logged at any point.
        /// </summary>
        public void ResetDeviceConsumptionSummaryByDeviceId(int deviceId)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    var consumptionAccess = new ConsumptionAccess();
                    consumptionAccess.ResetDeviceConsumptionSummaryByDeviceId(deviceId);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, true);
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }

        }

        /// <summary>
        /// Resets every device's summary in one business call under one lock hold, so no other
        /// request using GlobalPadlock runs while the reset is in progress. Like the single-device
        /// reset, it logs ReturnType.Value with true.
        /// </summary>
        public void ResetDeviceConsumptionSummaries()
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    var consumptionAccess = new ConsumptionAccess();
                    consumptionAccess.ResetDeviceConsumptionSummaries();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, true);
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        } 

        #endregion

        #region Device group access

        /// <summary>
        /// Returns all device groups from the shared group business object. Like GetDevices, it
        /// logs only the array length, so a null result throws at Length and is logged as a
        /// failure.
        /// </summary>
        public DeviceGroup[] GetDeviceGroups()
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.DeviceGroup;

            try
            {
                DeviceGroup[] result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.GetDeviceGroups();
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Array, result.Length);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        }

        /// <summary>
        /// Fetches one group by id under the global lock and logs the returned group as the value;
        /// the id is not logged.
        /// </summary>
        public DeviceGroup GetDeviceGroupById(int id)
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            var access = BusinessInstances.DeviceGroup;

            try
            {
                DeviceGroup result;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = access.GetDeviceGroupById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), requestStarted, ReturnType.Value, result);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), requestStarted, ex);
                throw;
            }
        } 
        #endregion
    }
}
