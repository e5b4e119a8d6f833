using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using WelreRel.Common.Entities;
using WelreRel.Common.Contracts;
using WelreRel.Server.BusinessAccess;
using CalcScheduleEntity = WelreRel.Server.BusinessAccess.CalcAccess.ScheduleEntity;
using WelreRel.Server.BusinessAccess.Helpers;
using static WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess;
using static WelreRel.Server.BusinessAccess.ScheduleAccess;
using WelreRel.Server.BusinessAccess.Cache;
using LogHelper = WelreRel.Common.Helpers.LogHelper;

namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// This class contains all services the Framework exposes and clients can consume.
    /// The class has to inherit from ServiceShell and implement all contracts the Framework has to expose.
    /// </summary>
    public sealed partial class FrameworkData
    {
        #region IScheduleDevice Members

        /// <summary>
        /// The method retrieves all devices that are assigned to the group schedule.
        /// </summary>
        /// <param name="id">Schedule entry id</param>
        /// <returns>Entities.Device[]</returns>
        public Device[] GetDevicesByGroupScheduleId(int id)
        {
            #region Initialization

            // Taken before the lock is requested, so the duration written by the completed or
            // failed log includes any time spent waiting for the global lock.
            DateTime logDate = DateTime.Now;
            // Captured once for the initialization log. The later log calls query the current
            // method again instead of reusing this value.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            GroupScheduleEntity entity = BusinessInstances.GroupSchedule;
            Device[] result;
            // The start is logged before the try block, so an exception from logging itself is not
            // recorded as a request failure.
            LogServiceRequestInitialized(currentMethod, id);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // Every service call serializes on LockHelper.GlobalPadlock, so only one business
                // call runs at a time across all clients. A slow query here delays every other
                // operation.
                lock (LockHelper.GlobalPadlock)
                    result = entity.GetDevicesByGroupScheduleId(id);
                // This runs only when the locked call returns normally. If it throws, the lock is
                // still released by the lock statement, but this release entry is never logged;
                // only the failure entry appears.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                // result.Length is read outside the try-protected business call. A null array
                // would throw NullReferenceException here, and the request would be logged as
                // failed and rethrown even though the lookup itself succeeded.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Array, result.Length, id);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);

                #region Return value

                // A bare throw keeps the original stack trace, so the caller's fault handling sees
                // where the failure arose rather than this line.
                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method retrieves all schedules that are owned by the given device.
        /// </summary>
        /// <param name="id">Owner device id</param>
        /// <returns>Entities.Schedule[]</returns>
        public Schedule[] GetSchedulesByOwnerDeviceId(int id)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            ScheduleEntity entity = BusinessInstances.Schedule;
            Schedule[] result;
            // Only the owner device id is logged. Use it to match the start entry to the
            // completion or failure entry.
            LogServiceRequestInitialized(currentMethod, id);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = entity.GetSchedulesByOwnerDeviceId(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                // An owner with no schedules gives a zero length in the completion log, provided
                // the entity returns an empty array.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Array, result.Length, id);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method returns schedule entity on the basis of the provided scheduleId.
        /// </summary>
        /// <param name="id">Schedule entry id</param>
        /// <returns>Entities.Schedule</returns>
        public Schedule GetScheduleByScheduleId(int id)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            ScheduleEntity entity = BusinessInstances.Schedule;
            Schedule result;
            LogServiceRequestInitialized(currentMethod, id);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    result = entity.GetScheduleById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                // The entity is logged as returned. If GetScheduleById finds nothing, the request
                // is still logged as completed.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, id);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }
                
        /// <summary>
        /// The method retrieves group schedule entity on the basis of the provided group schedule id.
        /// </summary>
        /// <param name="id">GroupSchedule id</param>
        /// <returns>Entities.GroupSchedule</returns>
        public GroupSchedule GetGroupScheduleByGroupScheduleId(int id)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            GroupScheduleEntity entity = BusinessInstances.GroupSchedule;
            GroupSchedule result;
            LogServiceRequestInitialized(currentMethod, id);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // Both the group schedule and plain schedule entities expose GetScheduleById. Here
                // the group schedule entity is used, so ids refer to group schedules.
                lock (LockHelper.GlobalPadlock)
                    result = entity.GetScheduleById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion
                
                #region Return value

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, id);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method returns all device events that are invoked by scheduled entries during the provided period
        /// by the user.
        /// </summary>
        /// <param name="fromDate">DateTime</param>
        /// <param name="toDate">DateTime</param>
        /// <returns>Common.Entities.DeviceEvent[]</returns>
        public DeviceEvent[] GetScheduledDeviceEventsByPeriod(DateTime fromDate, DateTime toDate)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            // A new DeviceEventEntity is created per call instead of using a shared instance from
            // BusinessInstances, so it holds no state between requests.
            DeviceEventEntity entity = new DeviceEventEntity();
            DeviceEvent[] result;
            LogServiceRequestInitialized(currentMethod, fromDate, toDate);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                    result = entity.GetScheduledDeviceEventsByPeriod(fromDate, toDate);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                // Only the count of events is logged, not the events themselves, which keeps log
                // entries small for long periods.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Array, result.Length, fromDate, toDate);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, fromDate, toDate);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method returns a total time in hours regarding to the all active schedule entries.
        /// Means, summarized all hours due to all active entries for the appropriate device or group.
        /// </summary>
        /// <param name="deviceId">Device Id</param>
        /// <param name="fromDate">DateTime</param>
        /// <param name="toDate">DateTime</param>
        /// <returns>double</returns>
        public double GetDeviceHoursOnAccordingToSchedule(int deviceId, DateTime fromDate, DateTime toDate)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            // A fresh calculation entity is created per request, while lookups in this class use
            // the shared instances in BusinessInstances.
            CalcScheduleEntity entity = new CalcScheduleEntity();
            double result;
            LogServiceRequestInitialized(currentMethod, deviceId, fromDate, toDate);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                    result = entity.GetDeviceHoursOnAccordingToSchedule(deviceId, StaticStore.ActiveScheduleModeId, fromDate,
                                                                    toDate);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                // ReturnType.Value is used for a scalar double, so the number itself is logged
                // rather than an array length.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, deviceId, fromDate, toDate);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, deviceId, fromDate, toDate);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method returns a total expected power consumption in watts regarding to the all active schedule entries.
        /// Means, summarized all expected power consumption in watts due to all active entries for the appropriate device or group.
        /// </summary>
        /// <param name="deviceId">Device Id</param>
        /// <param name="fromDate">DateTime</param>
        /// <param name="toDate">DateTime</param>
        /// <returns>double</returns>
        public double GetDevicePowerConsumptionAccordingToSchedule(int deviceId, DateTime fromDate, DateTime toDate)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            CalcScheduleEntity entity = new CalcScheduleEntity();
            double result;
            LogServiceRequestInitialized(currentMethod, deviceId, fromDate, toDate);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                    result = entity.GetDevicePowerConsumptionAccordingToScheduleAndMode(deviceId, StaticStore.ActiveScheduleModeId, fromDate,
                                                                          toDate);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, deviceId, fromDate, toDate);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, deviceId, fromDate, toDate);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        #endregion

        #region IScheduleDeviceMode Members

        /// <summary>
        /// The method retrieves device-dependent schedule entries and filter them by the entry modes.
        /// On basis of device entries and schedule modes it calculates the device working hours in the provided period.
        /// </summary>
        /// <param name="deviceId">Device Id</param>
        /// <param name="scheduleModeId">Schedule mode id</param>
        /// <param name="fromDate">DateTime</param>
        /// <param name="toDate">DateTime</param>
        /// <returns>Hours of work</returns>
        public double GetDeviceHoursOnAccordingToScheduleAndMode(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            CalcScheduleEntity entity = new CalcScheduleEntity();
            double result;
            LogServiceRequestInitialized(currentMethod, deviceId, fromDate, toDate);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                    result = entity.GetDeviceHoursOnAccordingToSchedule(deviceId, scheduleModeId,
                                                                    fromDate,
                                                                    toDate);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, deviceId, fromDate, toDate);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, deviceId, fromDate, toDate);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }

        /// <summary>
        /// The method retrieves device-dependent schedule entries and filter them by the entry modes.
        /// On basis of device entries and schedule modes it calculates the device power consumption in the provided period.
        /// </summary>
        /// <param name="deviceId">Device Id</param>
        /// <param name="scheduleModeId">Schedule mode id</param>
        /// <param name="fromDate">DateTime</param>
        /// <param name="toDate">DateTime</param>
        /// <returns>Power consumption in watts</returns>
        public double GetDevicePowerConsumptionAccordingToScheduleAndMode(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            CalcScheduleEntity entity = new CalcScheduleEntity();
            double result;
            LogServiceRequestInitialized(currentMethod, deviceId, fromDate, toDate);

            #endregion

            try
            {
                #region Logic

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                    result = entity.GetDevicePowerConsumptionAccordingToScheduleAndMode(deviceId, scheduleModeId,
                                                                          fromDate,
                                                                          toDate);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                #endregion

                #region Return value

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, result, deviceId, fromDate, toDate);
                return result;

                #endregion
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, deviceId, fromDate, toDate);

                #region Return value

                throw; //General exception handler will do something on that when required

                #endregion
            }
        }
        #endregion

        #region IScheduleEntry Members

        /// <summary>
        /// The method fetches all ScheduleEntry entities. If no entities are found, an empty array will be the
        /// result. If an error occurs the exception is thrown and has to be handled by the client.
        /// </summary>
        /// <returns>Entities.ScheduleEntry[]</returns>
        public ScheduleEntry[] GetScheduleEntries()
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            // No arguments are logged at start because this call takes none.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            ScheduleEntryEntity entity = BusinessInstances.ScheduleEntry;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                ScheduleEntry[] sc;
                lock (LockHelper.GlobalPadlock)
                    sc = entity.GetScheduleEntries();
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Array, sc.Length);

                return sc;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }

        /// <summary>
        /// The method fetches one ScheduleEntry by its unique id. If no entities are found, an null will be the
        /// result. If an error occurs the exception is thrown and has to be handled by the client.
        /// </summary>
        /// <param name="id">Schedule-id</param>
        /// <returns>Entities.ScheduleEntry</returns>
        public ScheduleEntry GetScheduleEntryById(int id)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            // The start entry carries no arguments, so the id appears only in the completion or
            // failure entry.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            ScheduleEntryEntity entity = BusinessInstances.ScheduleEntry;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                ScheduleEntry sc;

                lock (LockHelper.GlobalPadlock)
                    sc = entity.GetScheduleEntryById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Null is logged and returned when no entry matches the id. No exception is raised
                // for a missing entry.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, sc, id);

                return sc;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }

        /// <summary>
        /// The method fetches ScheduleEntries which are part of the given schedule.
        /// </summary>
        /// <param name="scheduleId">Schedule-id</param>
        /// <returns>ScheduleEntry[]</returns>
        public ScheduleEntry[] GetScheduleEntriesByScheduleId(int scheduleId)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            // As above, the scheduleId is logged only on completion or failure.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            ScheduleEntryEntity entity = BusinessInstances.ScheduleEntry;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                ScheduleEntry[] se;
                lock (LockHelper.GlobalPadlock)
                    se = entity.GetScheduleEntriesByScheduleId(scheduleId);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The count is read from the returned array, so an empty schedule logs zero.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Array, se.Length, scheduleId);

                return se;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, scheduleId);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }

        /// <summary>
        /// The method saves a schedule entry entity.
        /// If the entity is new (property ScheduleEntryId is null), a new schedule is created.
        /// Otherwise, the existing schedule is updated by the given data.
        /// </summary>
        /// <param name="s">Entities.schedule</param>
        /// <returns>Returns id-number of created/modified entity (success) and -1 if the process fails.</returns>
        public int SaveScheduleEntry(ScheduleEntry s)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            // The entry being saved is logged only on completion or failure, together with the
            // resulting id.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            ScheduleEntryEntity entity = BusinessInstances.ScheduleEntry;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int entityId;
                lock (LockHelper.GlobalPadlock)
                    entityId = entity.SaveScheduleEntry(s);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The completion entry records both the id returned and the entry that was
                // submitted.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, entityId, s);

                return entityId;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, s);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }

        /// <summary>
        /// The method deletes a schedule entry entity from the database.
        /// </summary>
        /// <param name="id">Schedule-id</param>
        /// <returns>Success- (true)|Failure (false)</returns>
        public bool DeleteScheduleEntryById(int id)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            ScheduleEntryEntity entity = BusinessInstances.ScheduleEntry;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool success;
                lock (LockHelper.GlobalPadlock)
                    success = entity.DeleteScheduleEntryById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, success, id);

                return success;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, id);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }
        #endregion

        #region IScheduleDevice Members

        /// <summary>
        /// The method saves an entry that maps a device to a schedule.
        /// </summary>
        /// <param name="deviceId">Device-id</param>
        /// <param name="scheduleId">Schedule-id</param>
        /// <returns>Success- (true)|Failure (false)</returns>
        public bool SaveDeviceScheduleConnection(int deviceId, int scheduleId)
        {
            #region Initialization

            DateTime logDate = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
            // Link operations use the shared ScheduleDevice instance, and it is accessed only
            // inside the global lock.
            ScheduleDeviceEntity entity = BusinessInstances.ScheduleDevice;

            #endregion

            #region Logic

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool success;
                lock (LockHelper.GlobalPadlock)
                    success = entity.SaveScheduleDeviceConnection(scheduleId, deviceId);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Parameters are logged in this method's own order, device id first, which differs
                // from the order passed to the business call.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), logDate, ReturnType.Value, success, deviceId, scheduleId);

                return success;
            }
            catch (Exception exp)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), logDate, exp, deviceId, scheduleId);
                throw; //general exception handler would do something on that if required
            }

            #endregion
        }
        #endregion
    }
}
