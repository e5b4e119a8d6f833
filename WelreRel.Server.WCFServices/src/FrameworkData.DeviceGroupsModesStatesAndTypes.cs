#region Using Directives

using System;
using System.ServiceModel;  // WCF
using System.Reflection;
using System.Threading;

using WelreRel.Common.Contracts;
using WelreRel.Common.Contracts.Framework.CentralHub;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Contracts.Framework.Environment;
using WelreRel.Common.Contracts.Framework.ExternalData;
using WelreRel.Common.Contracts.Framework.Licensing;
using WelreRel.Common.Contracts.Framework.Logs;
using WelreRel.Common.Contracts.Framework.PlatformStore;
using WelreRel.Common.Contracts.Framework.Pools;
using WelreRel.Common.Contracts.Framework.Postpone;
using WelreRel.Common.Contracts.Framework.Registry;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.SunCalc;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using static WelreRel.Server.BusinessAccess.DeviceAccess;
using WelreRel.Server.BusinessAccess.Helpers;
using static WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.Monitoring;
using WelreRel.Common.Contracts.Framework.Modes;
#endregion



namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// This class does getting and saving data for the FWC.
    /// </summary>
    public sealed partial class FrameworkData : ServiceShell, IFrameworkService,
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
        #region Methods

        #region IDeviceGroupContract Memebers

        /// <summary>
        /// Saves a device group through the shared DeviceGroup business instance and returns the
        /// int that the entity produces. The group is passed to each log entry, so it appears in
        /// the start, completion and failure records.
        /// </summary>
        public int SaveDeviceGroup(DeviceGroup d)
        {
            // The start time is taken before the lock is requested, so the time spent waiting
            // behind other callers is counted in the duration that is logged later.
            var startTime = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), d);

            DeviceGroupEntity deviceGroupEntity = BusinessInstances.DeviceGroup;
            try
            {
                // Lock global padlock
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int returnValue;
                object locker;
                // Every service call locks the same shared object from LockHelper.GlobalPadlock,
                // so all requests on this class run one at a time, and any work started inside the
                // block holds up every other client until it returns. Nothing else is done with
                // locker after this assignment.
                lock (locker = LockHelper.GlobalPadlock)
                {
                    // Execute operation
                    returnValue = deviceGroupEntity.SaveDeviceGroup(d);
                }
                // Release global padlock
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The completion entry is written only after the lock is released, so the logged
                // duration covers waiting for the global lock as well as the save itself. For
                // example, a request started at 10:00:00.000 that waited 300 ms for the lock and
                // saved in 50 ms is logged as taking about 350 ms.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, d);
                return returnValue;
            }
            catch (Exception ex)
            {
                // The failure is logged with the same start time and arguments as the start entry,
                // and then "throw;" rethrows the original exception with its stack intact, so the
                // caller still sees the fault. If the exception came from inside the lock, the
                // lock is already released, but the lock-released log entry is skipped.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, ex, d);
                throw;
            }
        }

        /// <summary>
        /// Deletes a device group by id and returns the entity's result as a bool, under the global
        /// lock. The id is logged with each entry so that a failed delete can be traced back to its
        /// target.
        /// </summary>
        public bool DeleteDeviceGroupById(int id)
        {
            var startTime = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);

            DeviceGroupEntity deviceGroupEntity = BusinessInstances.DeviceGroup;
            try
            {
                // Lock global padlock
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool returnValue;
                object locker;
                lock (locker = LockHelper.GlobalPadlock)
                {
                    // Execute operation
                    returnValue = deviceGroupEntity.DeleteDeviceGroupById(id);
                }
                // Release global padlock
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, id);
                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Runs an action on a device group under the global lock. A new DeviceEventEntity is made
        /// for each call instead of using a shared business instance. The two true flags and
        /// ActionMetadata.WCF are fixed here, so every request through this service passes the same
        /// values for those arguments.
        /// </summary>
        public void PerformActionByDeviceGroupId(int deviceGroupId, bool switchToSemiAuto, int actionId, int? dimLvl)
        {
            var startTime = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceGroupId, switchToSemiAuto, actionId, dimLvl);

            DeviceEventEntity deviceEventEntity = new DeviceEventEntity();
            try
            {
                // Lock global padlock
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                object locker;
                lock (locker = LockHelper.GlobalPadlock)
                {
                    // Execute operation
                    deviceEventEntity.PerformActionByDeviceGroupId(deviceGroupId, switchToSemiAuto, actionId, dimLvl, true, true, ActionMetadata.WCF);
                }
                // Release global padlock
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The return type is Void and the value is null because this method returns
                // nothing. All four arguments, including a null dimLvl, are repeated in the log
                // entry.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.None,null, deviceGroupId, switchToSemiAuto, actionId, dimLvl);
            }
            catch (Exception ex)
            {
                // All four arguments are logged on failure too, so the group, the action and the
                // dim level of a failed request can be seen.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, ex, deviceGroupId, switchToSemiAuto, actionId, dimLvl);
                throw;
            }

           
        }

        /// <summary>
        /// Cancels semi-automatic mode for one device group through the shared Device business
        /// instance. It returns nothing, so the caller learns of a failure only by an exception.
        /// </summary>
        public void CancelSemiAutoModeByDeviceGroupId(int deviceGroupId)
    {
        var startTime = DateTime.Now;
        LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceGroupId);

        DeviceEntity deviceEntity = BusinessInstances.Device;
        try
        {
            // Lock global padlock
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            object locker;
            lock (locker = LockHelper.GlobalPadlock)
            {
                // Execute operation
                deviceEntity.CancelSemiAutoModeByDeviceGroupId(deviceGroupId);
            }
            // Release global padlock
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

            LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.None, null, deviceGroupId);
        }
        catch (Exception ex)
        {
            LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, ex, deviceGroupId);
            throw;
        }

       
    }

        #endregion





             #region IDeviceModeContract Members

            

            /// <summary>
            /// This method is called to obtain a complete list of device modes registered in the system.
            /// </summary>
            /// <returns>
            /// An array of <see cref="DeviceMode"/>objects. If none were found, an empty array will be returned.
            /// </returns>
            public DeviceMode[] GetDeviceModes()
            {
                DateTime timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                DeviceModeEntity entity = BusinessInstances.DeviceMode;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceMode[] returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceModes();
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // Only the array length goes to the log, not the mode objects themselves. If
                    // the entity returns null, reading Length throws, and the request is logged as
                    // failed instead of completed.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Array, returnValue.Length);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device mode from the database based on its unique id.
            /// </summary>
            /// <param name="id">The device mode is to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceMode"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceMode GetDeviceModeById(int id)
            {
                DateTime timeStarted = DateTime.Now;
                // Unlike the save and delete methods, the id is not passed to the start log, and
                // it is not passed to the failure log either, so a failed lookup is recorded
                // without the id it was asked for.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                DeviceModeEntity entity = BusinessInstances.DeviceMode;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceMode returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceModeById(id);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // The result is logged whether it was found or not, so a null here marks a
                    // lookup that found nothing.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device mode from the database based on its unique name.
            /// </summary>
            /// <param name="name">The device mode is to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceMode"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceMode GetDeviceModeByName(String name)
            {
                DateTime timeStarted = DateTime.Now;
                // The name is not passed to this log entry or to the failure entry.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                DeviceModeEntity entity = BusinessInstances.DeviceMode;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceMode returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceModeByName(name);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value,
                                                          returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to save a new or alter an existing device mode to the database.
            /// </summary>
            /// <param name="d">
            /// A <see cref="DeviceMode"/> object opotentially containing alterations to an existing
            /// device mode or a new device mode object to be savd to the database.
            /// </param>
            /// <returns>
            /// A <see cref="int"/> representing the unique id that identifies the database record that was saved.
            /// </returns>
            public int SaveDeviceMode(DeviceMode d)
            {
                DateTime timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), d);

                // DeviceMode is read from BusinessInstances before the try, so an exception thrown
                // while fetching it is not logged as a failed request.
                DeviceModeEntity entity = BusinessInstances.DeviceMode;
                try
                {

                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    int id;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        id = entity.SaveDeviceMode(d);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // The id returned by the entity is logged together with the saved mode, so
                    // each log record pairs an object with its stored id.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, id, d);
                    return id;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex, d);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to delete a device mode from the system.
            /// </summary>
            /// <param name="id">
            /// Unique Id that identifies the device mode used for lookup in the database.
            /// </param>
            /// <returns>
            /// A <see cref="bool"/> value indicating if the device mode was successfully deleted or not.
            /// </returns>
            public bool DeleteDeviceModeById(int id)
            {
                DateTime timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);

                DeviceModeEntity entity = BusinessInstances.DeviceMode;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    bool deleted;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        deleted = entity.DeleteDeviceModeById(id);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // The result is logged as a value. A false result means the entity did not
                    // delete the mode, and it is logged as a completed request, not as a failure.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, deleted, id);
                    return deleted;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex, id);
                    throw;
                }
            }

        #endregion




        #region IDeviceStateContract Members

            /// <summary>
            /// This method is called to obtain a complete list of device states registered in the system.
            /// </summary>
            /// <returns>
            /// An array of <see cref="DeviceState"/>objects. If none were found, an empty array will be returned.
            /// </returns>
            public DeviceState[] GetDeviceStates()
            {
                var timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceState;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceState[] returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceStates();
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // Only the number of states is logged. A null array makes this line throw, and
                    // the request is then logged as failed.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Array, returnValue.Length);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device state from the database based on its unique id.
            /// </summary>
            /// <param name="id">The evice state to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceState"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceState GetDeviceStateById(int id)
            {
                DateTime timeStarted = DateTime.Now;
                // The id is left out of this log entry, as it is in the other lookups by id.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceState;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceState returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceStateById(id);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device state from the database based on its unique name.
            /// </summary>
            /// <param name="name">The device state is to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceState"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceState GetDeviceStateByName(String name)
            {
                DateTime timeStarted = DateTime.Now;
                // The name is left out of the start and failure entries, so they show only that a
                // lookup by name took place.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceState;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceState returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceStateByName(name);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to save a new or alter an existing device state to the database.
            /// </summary>
            /// <param name="d">
            /// A <see cref="DeviceState"/> object opotentially containing alterations to an existing
            /// device state or a new device state object to be savd to the database.
            /// </param>
            /// <returns>
            /// A <see cref="int"/> representing the unique id that identifies the database record that was saved.
            /// </returns>
            public int SaveDeviceState(DeviceState d)
            {
                var timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), d);

                var entity = BusinessInstances.DeviceState;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    int id;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        id = entity.SaveDeviceState(d);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // The entity's returned id is logged beside the state that was saved.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, id, d);
                    return id;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex, d);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to delete a device state their from the system.
            /// </summary>
            /// <param name="id">
            /// Unique Id that identifies the device state their used for lookup in the database.
            /// </param>
            /// <returns>
            /// A <see cref="bool"/> value indicating if the device state their was successfully deleted or not.
            /// </returns>
            public bool DeleteDeviceStateById(int id)
            {
                var timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);

                var entity = BusinessInstances.DeviceState;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    bool deleted;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        deleted = entity.DeleteDeviceStateById(id);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // A false result is logged as a completed request. Only an exception leads to
                    // a failure entry.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, deleted, id);
                    return deleted;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex, id);
                    throw;
                }
            }
        #endregion

        #region IDeviceTypeContract Members

            /// <summary>
            /// This method is called to obtain a complete list of device types registered in the system.
            /// </summary>
            /// <returns>
            /// An array of <see cref="DeviceType"/>objects. If none were found, an empty array will be returned.
            /// </returns>
            public DeviceType[] GetDeviceTypes()
            {
                var timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceType;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceType[] returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceTypes();
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // Only the number of types is logged, and a null result here is logged as a
                    // failure.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Array, returnValue.Length);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device type from the database based on its unique id.
            /// </summary>
            /// <param name="id">The device type is to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceType"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceType GetDeviceTypeById(int id)
            {
                var timeStarted = DateTime.Now;
                // As with the other lookups, the id is not logged.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceType;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceType returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceTypeById(id);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // A null result here means no type was found for the id, and it is still
                    // logged as completed.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to obtain a device type from the database based on its unique name.
            /// </summary>
            /// <param name="name">The device type is to be retrived.</param>
            /// <returns>
            /// A <see cref="DeviceType"/> object corresponding ot the specified 
            /// Id if found, <see langword="null"/> otherwise.
            /// </returns>
            public DeviceType GetDeviceTypeByName(String name)
            {
                var timeStarted = DateTime.Now;
                // The name is not logged for this lookup.
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

                var entity = BusinessInstances.DeviceType;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    DeviceType returnValue;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        returnValue = entity.GetDeviceTypeByName(name);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, returnValue);
                    return returnValue;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex);
                    throw;
                }
            }

            /// <summary>
            /// This method is called to save a new or alter an existing device type to the database.
            /// </summary>
            /// <param name="deviceType">
            /// A <see cref="DeviceType"/> object opotentially containing alterations to an existing
            /// device type or a new Device Device Type object to be savd to the database.
            /// </param>
            /// <returns>
            /// A <see cref="int"/> representing the unique id that identifies the database record that was saved.
            /// </returns>
            public int SaveDeviceType(DeviceType deviceType)
            {
                var timeStarted = DateTime.Now;
                LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceType);

                // The DeviceType business instance is fetched outside the try, so a failure while
                // getting it skips the failure log.
                var entity = BusinessInstances.DeviceType;
                try
                {
                    // Lock global padlock
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    int id;
                    object locker;
                    lock (locker = LockHelper.GlobalPadlock)
                    {
                        // Execute operation
                        id = entity.SaveDeviceType(deviceType);
                    }
                    // Release global padlock
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    // The id returned by the entity is logged together with the device type that
                    // was saved.
                    LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), timeStarted, ReturnType.Value, id, deviceType);
                    return id;
                }
                catch (Exception ex)
                {
                    LogServiceRequestFailed(MethodBase.GetCurrentMethod(), timeStarted, ex, deviceType);
                    throw;
                }
            }
        #endregion



        #endregion
    }
}
