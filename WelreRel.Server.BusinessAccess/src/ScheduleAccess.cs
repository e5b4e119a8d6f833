using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.Schedules;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>Contains business logic and underlying data access associated with schedule entities.</summary>
    public sealed class ScheduleAccess : AbstractAccess
    {
        private static PoolStatus _poolCollectionStatus;

        static ScheduleAccess()
        {
            // A throw from a static constructor makes the type initializer fail. Every later use
            // of ScheduleAccess then raises TypeInitializationException for the rest of the
            // application domain.
            try {
                if (ScheduleAccess.PoolCollectionStatus == PoolStatus.Uninitialized) { new ScheduleAccess().InitializePools(); }
            } catch (Exception ex) {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>Constructs a <see cref="ScheduleAccess"/> instance.</summary>
        public ScheduleAccess()
        {
            try {
                // Instances also check the status, so pools are built on whichever path reaches
                // them first.
                if (PoolCollectionStatus == PoolStatus.Uninitialized) { InitializePools(); }
            } catch (Exception ex) {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>Wraps a schedule entity as returned by the datalayer and adds the ability to do business logic stuff on it.</summary>
        public class ScheduleEntity : AbstractEntityAccess
        {
            /// <summary>Constructs a <see cref="ScheduleEntity"/> instance.</summary>
            internal ScheduleEntity()
            {
                // Each entity wrapper makes sure the shared pools exist before its getters can
                // read them.
                if (ScheduleAccess.PoolCollectionStatus == PoolStatus.Uninitialized) { new ScheduleAccess().InitializePools(); }
            }

            /// <summary>Checks whether or not a schedule (group schedule) is identified by the specified id. Exceptions are thrown if the id is 0 or below, or if the specified entry is not found.</summary>
            /// <param name="scheduleId"></param>
            /// <returns></returns>
            public bool IsGroupSchedule(int scheduleId)
            {
                return DataInstances.Schedule.IsGroupSchedule(scheduleId);
            }

            /// <summary>Returns all ordinary schedules owned by the specified device id.</summary>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public Schedule[] GetSchedulesByOwnerDeviceId(int deviceId)
            {
                // Schedules without an owner device are never matched.
                return GetSchedules().Where(sched => sched.OwnerDevice != null && sched.OwnerDevice.ID == deviceId).ToArray();
            }
            /// <summary>Returns all devices of the specified ordinary schedule. Throws if the schedule is a group schedule.</summary>
            /// <param name="scheduleId"></param>
            /// <returns></returns>
            public Device[] GetDevicesByScheduleId(int scheduleId)
            {
                string excMsg;

                if (DataInstances.Schedule.IsGroupSchedule(scheduleId)) {
                    excMsg = string.Format("An attempt was made to get devices belonging to a specific schedule but the schedule pointed out by the specified id ({0}) is a group schedule.", scheduleId);
                    LogHelper.Logger.LogError("BusinessAccess - Schedules", excMsg);
                    throw new ArgumentException(excMsg, "scheduleId");
                }

                // Devices that no longer exist or are unsupported are left out of the result. Each
                // is logged once per schedule or device through AllowanceBag, so repeated calls do
                // not flood the log.
                DeviceAccess.DeviceEntity access = BusinessInstances.Device;
                DeviceAccess.DeviceTypeEntity typeAccess = BusinessInstances.DeviceType;
                ScheduleAccess.ScheduleDeviceEntity scheduleDeviceAccess = BusinessInstances.ScheduleDevice;
                ScheduleDevice[] schedsDevs = scheduleDeviceAccess.GetScheduleDevicesByScheduleId(scheduleId);
                List<Device> result = new List<Device>();
                Device curDev;

                foreach (ScheduleDevice curSchedDev in schedsDevs) {
                    curDev = access.GetDeviceById(curSchedDev.DeviceId);

                    if (curDev == null) {
                        // AllowedToLog and SignalizeLogged are paired per type and ID, so the
                        // warning is written once until the bag allows it again.
                        if (LogHelper.AllowanceBag.AllowedToLog(typeof(Schedule), scheduleId)) {
                            LogHelper.Logger.LogWarning("BusinessAccess - Schedules", string.Format("Schedule with id {0} is bound to an nonexisting device.", scheduleId)); // Bound to a device that is no longer existent.
                            LogHelper.AllowanceBag.SignalizeLogged(typeof(Schedule), scheduleId);
                        }
                    } else {
                        if (curDev.IsUnsupported()) {
                            if (LogHelper.AllowanceBag.AllowedToLog(curDev.GetType(), curDev.ID)) {
                                LogHelper.Logger.LogWarning("BusinessAccess - Devices", string.Format("Schedule with id {0} is bound to an unsupported device.", scheduleId)); // Bound to a unsupported device.
                                LogHelper.AllowanceBag.SignalizeLogged(curDev.GetType(), curDev.ID);
                            }
                        } else {
                            // A device whose type is only a lightweight placeholder gets its full
                            // type loaded before it is returned.
                            if (curDev.Type.IsLightweight) {
                                curDev.Type = typeAccess.GetDeviceTypeById(curDev.Type.ID);
                            }
                            result.Add(curDev);
                        }
                    }
                }
                return result.ToArray();
            }
            /// <summary>Returns all ordinary schedules associated with the specified device.</summary>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public Schedule[] GetSchedulesByDeviceId(int deviceId)
            {
                ScheduleAccess.ScheduleEntity regularSchedulesAccess = BusinessInstances.Schedule;
                ScheduleAccess.ScheduleDeviceEntity entityAccess = BusinessInstances.ScheduleDevice;
                ScheduleDevice[] schedulesDevices = entityAccess.GetScheduleDevicesByDeviceId(deviceId);
                List<Schedule> result = new List<Schedule>();
                string msg;

                foreach (ScheduleDevice curSchedDev in schedulesDevices) {
                    // Links to group schedules are skipped, so only ordinary schedules are
                    // returned.
                    if (!IsGroupSchedule(curSchedDev.ScheduleId)) {
                        Schedule curSchedule = regularSchedulesAccess.GetScheduleById(curSchedDev.ScheduleId);

                        // An ordinary schedule ID that the schedule list cannot resolve throws
                        // here. The group version in GroupScheduleEntity skips such IDs instead.
                        if (curSchedule == null) {
                            msg = string.Format("Attempted to get schedule with id {0} tied to device with id {1} but the schedule does not exist or is not a ordinary schedule.", curSchedDev.ScheduleId, deviceId);
                            LogHelper.Logger.LogError("BusinessAccess - Schedules", msg);
                            throw new InvalidOperationException(msg);
                        }

                        // A schedule linked to the device more than once is returned only once.
                        if (result.FindIndex(sch => sch.ID == curSchedule.ID) == -1) {
                            result.Add(curSchedule);
                        }
                    }
                }
                return result.ToArray();
            }

            /// <summary>Gets all regular schedules w/o schedule entries.</summary>
            /// <returns></returns>
            public virtual Schedule[] GetSchedules()
            {
                // The database is read when the pool is still being built, is switched off, was
                // never built, or its marker no longer matches the database. Only an open pool
                // with a valid marker is served from memory.
                if ((PoolStatusProperties.Schedules == PoolStatus.Initializing) || (PoolStatusProperties.Schedules == PoolStatus.Disabled) || PoolStatusProperties.Schedules == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(Schedule))) {
                    DeviceData_V11 schedules = DataInstances.Schedule.GetSchedules(WelreRel.Server.DataAccess.ScheduleType.StdSchedule);
                    Schedule[] result = new Schedule[schedules.Schedules.Count];

                    for (int i = 0; i < result.Length; i++) {
                        result[i] = GetEntityFromDataRow(schedules.Schedules[i]);
                    }

                    // FlagAndUpdatePool returns the status to keep. The marker is refreshed only
                    // when pooling is not Disabled, so a disabled pool never claims to be current.
                    PoolStatusProperties.Schedules = this.FlagAndUpdatePool(typeof(Schedule), result, PoolStatusProperties.Schedules);
                    if (PoolStatusProperties.Schedules != PoolStatus.Disabled) {
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(Schedule), GetEntityMarkerFromDB(typeof(Schedule)));
                    }
                    // A reload may bring changed schedules, so evaluation is forced every time the
                    // database branch runs.
                    InvocationEvalStateHelper.ForceEval();

                    return result;
                } else {
                    // The pool hands back object[]. CopyTo into a typed array throws
                    // InvalidCastException if the pool holds an object of another type.
                    object[] res = EntityPool.GetAllFromPool(typeof(Schedule));
                    Schedule[] result = new Schedule[res.Length];
                    res.CopyTo(result, 0);

                    return result;
                }
            }

            /// <summary>Gets an ordinary schedule by its id. Note that group schedules are by definition EXCLUDED from this search operation.</summary>
            /// <param name="id"></param>
            /// <returns></returns>
            public Schedule GetScheduleById(int id)
            {
                Schedule[] all = this.GetSchedules();
                if (all == null) { return null; }
                // SingleOrDefault returns null when no schedule has this ID. It throws if the list
                // holds two schedules with the same ID.
                return all.SingleOrDefault(ut => ut.ID == id);
            }
            /// <summary>Saves the specified schedule. It is regarded as new (Insert) if the id specified on the entity is 0 or lower and as Update otherwise. Exceptions are thrown if the id is greater than 0 but doesn't exist. Any schedule entries are NOT saved by this method.</summary>
            /// <param name="s"></param>
            public int SaveSchedule(Schedule s)
            {
                DeviceData_V11.SchedulesRow row = GetDataRowFromEntity(s);
                // Insert or update is decided from the ID before the save. A value of 0 or less
                // means a new row, and this choice is what the log records.
                bool AddNew = (s.ID < 1);
                // This stays -1 if the data layer throws. The finally block then logs the entry
                // with EntityID -1.
                int result = -1;

                // The finally block runs on success and on exception alike, so the marker update,
                // the log entry and the recalc request always follow a save attempt.
                try {
                    result = DataInstances.Schedule.SaveSchedule(row);
                    return result;
                } finally {
                    // The marker is chosen by the runtime type, so saving a GroupSchedule
                    // invalidates the group pool and not the ordinary one.
                    if (s is GroupSchedule) {
                        IntraCommunicationStore.UpdateEntityMarker<GroupSchedule>(EntityPoolDataAccessInstance);
                    } else {
                        IntraCommunicationStore.UpdateEntityMarker<Schedule>(EntityPoolDataAccessInstance);
                    }
                    // Do log
                    LogAccess.EntityLogEntryEntity access = BusinessInstances.EntityLogEntry;
                    access.SaveEntityLogEntry(new EntityLogEntry {
                        EntityID = result,
                        Date = DateTime.Now,
                        EntityType = s.GetType().Name,
                        Operation = AddNew ? "Add" : "Update",
                        OperationRelatedID = null,
                        AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                    });
                    // The near-term recalc is only scheduled, while ForceEval below makes
                    // evaluation happen.
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
            /// <summary>Deletes the specified schedule. Any relations to devices will be lost when a schedule is deleted. Make sure desired device connections are backed up. Also, Note that a schedule needs to be removed from any related rule (mode) prior to invoking this method.</summary>
            /// <param name="id"></param>
            public virtual bool DeleteScheduleById(int id)
            {
                bool wasDeleted = false;

                try {
                    wasDeleted = DataInstances.Schedule.DeleteScheduleById(id);
                    return wasDeleted;
                } finally {
                    // The marker is refreshed even when nothing was deleted or the call threw.
                    // Logging and the recalc request happen only when a row was removed.
                    IntraCommunicationStore.UpdateEntityMarker<Schedule>(EntityPoolDataAccessInstance);
                    // Do log
                    if (wasDeleted) {
                        LogAccess.EntityLogEntryEntity access = BusinessInstances.EntityLogEntry;
                        access.SaveEntityLogEntry(new EntityLogEntry {
                            EntityID = id,
                            Date = DateTime.Now,
                            EntityType = typeof(Schedule).Name,
                            Operation = "Delete",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                        });
                        IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                        InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                    }
                }
            }

            public virtual bool DeleteScheduleByIdWithOptions(int scheduleId, DeletionOption option)
            {
                bool result = true;
                ScheduleAccess.ScheduleEntity access = BusinessInstances.Schedule;

                // The cleanup order is entries, then device links, then rule sets, then the
                // schedule itself. Because of &&, once any step returns false the later deletes in
                // this block are not called at all.
                if ((option & DeletionOption.ChildEntitiesLosingTheirParent) == DeletionOption.ChildEntitiesLosingTheirParent) { // Delete any schedulesdevices for this schedule
                    ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess = BusinessInstances.ScheduleEntry;
                    ScheduleAccess.ScheduleDeviceEntity scheduleDeviceAccess = BusinessInstances.ScheduleDevice;
                    // Entries are deleted one by one through the business layer. Each deletion
                    // therefore writes its own log entry and marker update.
                    ScheduleEntry[] scheduleEntries = scheduleEntryAccess.GetScheduleEntriesByScheduleId(scheduleId);

                    foreach (ScheduleEntry scheduleEntry in scheduleEntries) {
                        result = result && scheduleEntryAccess.DeleteScheduleEntryById(scheduleEntry.ID);
                    }

                    // The links are removed through DeleteScheduleDeviceConnection, so each
                    // device's mode is re-evaluated as it leaves the schedule.
                    Device[] schedulesDevices = access.IsGroupSchedule(scheduleId) ? BusinessInstances.GroupSchedule.GetDevicesByGroupScheduleId(scheduleId) : access.GetDevicesByScheduleId(scheduleId);
                    foreach (Device curDevice in schedulesDevices) {
                        // The device ID comes from the devices GetDevicesByScheduleId (or, for a
                        // group schedule, GetDevicesByGroupScheduleId) returns. That list holds
                        // only devices that exist and are supported.
                        result = result && scheduleDeviceAccess.DeleteScheduleDeviceConnection(scheduleId, curDevice.ID);
                    }
                    // Delete any rules bound to this schedule
                    RuleAccess.EntityRuleSetEntity entityRuleSetAccess = BusinessInstances.EntityRuleSet;
                    // Rule sets are matched by the full type name of Schedule. Rule sets stored
                    // under another type name are left untouched here.
                    var entityRuleSets = entityRuleSetAccess.GetEntityRuleSetsByEntityIdAndEntityTypeName(scheduleId, typeof(Schedule).FullName);
                    foreach (EntityRuleSet entityRuleSet in entityRuleSets) {
                        result = result && entityRuleSetAccess.DeleteEntityRuleSetById(entityRuleSet.ID);
                    }
                }
                // Delete schedule
                result = result? this.DeleteScheduleById(scheduleId):false;
                return result;
            }

            public virtual bool DeleteSchedulesByIdWithOptions(int[] scheduleIds, DeletionOption option)
            {
                bool result = true;
                for (int i = 0; i < scheduleIds.Length; i++) {
                    // The first failure stops the run. The IDs after it are not deleted and the
                    // method returns false. An empty array returns true.
                    result = result? this.DeleteScheduleByIdWithOptions(scheduleIds[i], option):false;
                }
                return result;
            }

            /// <summary>Converts a business entity to a data-layer row.</summary>
            /// <param name="s"></param>
            /// <returns></returns>
            internal static DeviceData_V11.SchedulesRow GetDataRowFromEntity(Schedule s)
            {
                DeviceData_V11 dataSet = new DeviceData_V11();
                // Each row comes from a fresh dataset and is only created, not added to the table.
                // The data layer receives a detached row.
                DeviceData_V11.SchedulesRow result = dataSet.Schedules.NewSchedulesRow();

                result.ScheduleID = s.ID;
                result.ScheduleEnabled = s.Enabled;
                // A null name leaves the column unset and does not write an empty string.
                if (s.Name != null) {
                    result.ScheduleName = s.Name;
                }
                // The group flag is taken from the runtime type and not from any property.
                result.ScheduleIsGroupSchedule = (s is GroupSchedule);
                if (s.OwnerDevice != null) { result.ScheduleOwnerDeviceID = s.OwnerDevice.ID; }
                return result;
            }

            /// <summary>Converts a data-layer Schedule row to a business entity.</summary>
            /// <param name="dr"></param>
            /// <returns></returns>
            internal static Schedule GetEntityFromDataRow(DeviceData_V11.SchedulesRow dr)
            {
                Schedule result;
                // The owner device is built from the joined device row when the dataset holds one.
                Device device = (dr.DevicesRow == null) ? null : DeviceAccess.DeviceEntity.GetEntityFromDataRow(dr.DevicesRow);
                DeviceData_V11.ScheduleEntriesRow[] entryRows = dr.GetScheduleEntriesRows();

                if (dr.ScheduleIsGroupSchedule) {
                    result = new GroupSchedule();
                } else {
                    result = new Schedule();
                }

                result.ID = dr.ScheduleID;
                result.Name = dr.IsScheduleNameNull() ? null : dr.ScheduleName;
                result.Enabled = dr.ScheduleEnabled;

                if (!dr.IsScheduleOwnerDeviceIDNull()) {
                    // If the owner ID is set but no device row was joined, a lightweight Device
                    // holding only the ID stands in.
                    result.OwnerDevice = device ?? new Device { ID = dr.ScheduleOwnerDeviceID, IsLightweight = true };
                }
                
                // With no entry rows, Entries is not assigned at all.
                if (entryRows.Length > 0) { // To avoid initialization of collection if not needed
                    ScheduleEntry[] entries = new ScheduleEntry[entryRows.Length];

                    for (int i = 0; i < entries.Length; i++) {
                        entries[i] = ScheduleAccess.ScheduleEntryEntity.GetEntityFromDataRow(entryRows[i]);
                    }
                    result.Entries = entries.ToList();
                }
                // A schedule loaded without entries is flagged lightweight. Schedules that carry
                // entries are full.
                result.IsLightweight = (entryRows.Length == 0);
                return result;
            }
        }
        /// <summary>Wraps a group schedule entity as returned by the datalayer and adds the ability to do business logic stuff on it.</summary>
        public sealed class GroupScheduleEntity : ScheduleAccess.ScheduleEntity
        {
            /// <summary>Constructs a <see cref="GroupScheduleEntity"/> instance.</summary>
            internal GroupScheduleEntity()
            {
                if (ScheduleAccess.PoolCollectionStatus == PoolStatus.Uninitialized) { new ScheduleAccess().InitializePools(); }
            }

            /// <summary>Deletes the specified group schedule. Any relations to devices will be lost when a group schedule is deleted. Make sure desired device connections are backed up. Also, Note that a group schedule needs to be removed from any related rule (mode) prior to invoking this method.</summary>
            /// <param name="id"></param>
            /// <returns></returns>
            public override bool DeleteScheduleById(int id)
            {
                bool wasDeleted = false;

                try {
                    wasDeleted = DataInstances.Schedule.DeleteScheduleById(id);
                    return wasDeleted;
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<GroupSchedule>(EntityPoolDataAccessInstance);
                    // Do log
                    if (wasDeleted) {
                        LogAccess.EntityLogEntryEntity access = BusinessInstances.EntityLogEntry;
                        access.SaveEntityLogEntry(new EntityLogEntry {
                            EntityID = id,
                            Date = DateTime.Now,
                            EntityType = typeof(GroupSchedule).Name,
                            Operation = "Delete",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                        });
                        IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                        InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                    }
                }
            }

            public new bool DeleteScheduleByIdWithOptions(int scheduleId, DeletionOption option)
            {
                bool result = true;
                ScheduleAccess.GroupScheduleEntity access = BusinessInstances.GroupSchedule;

                // Group rule sets are stored under the full type name of GroupSchedule, which the
                // base method does not look for. They are therefore removed here first. The base
                // method then runs the same options under the Schedule type name.
                if (access.IsGroupSchedule(scheduleId)) {
                    // Delete any rules bound to this schedule
                    RuleAccess.EntityRuleSetEntity entityRuleSetAccess = BusinessInstances.EntityRuleSet;
                    var entityRuleSets = entityRuleSetAccess.GetEntityRuleSetsByEntityIdAndEntityTypeName(scheduleId, typeof(GroupSchedule).FullName);
                    foreach (EntityRuleSet entityRuleSet in entityRuleSets) {
                        result = result && entityRuleSetAccess.DeleteEntityRuleSetById(entityRuleSet.ID);
                    }
                }

                // Inside the base method, this.DeleteScheduleById runs the override in this class,
                // so the group schedule marker is the one updated.
                result = result? base.DeleteScheduleByIdWithOptions(scheduleId, option):false;
                return result;
            }

            /// <summary>Returns true or false whether or not the specified device is related to schedules controlled by rules (in which case deletion wouldn't normally be a good idea).</summary>
            /// <param name="ruleAccess"></param>
            /// <param name="deviceId">The device id</param>
            /// <returns></returns>
            public bool IsDeviceConnectedToSchedulesControlledByRules(ref RuleAccess.EntityRuleSetEntity ruleAccess, int deviceId)
            {
                // This call resolves to the group version declared in this class. The base. call
                // below gets the ordinary schedules, so both kinds are checked.
                GroupSchedule[] gSchedules = this.GetSchedulesByDeviceId(deviceId);
                Schedule[] schedules = base.GetSchedulesByDeviceId(deviceId);

                for (int i = 0; i < schedules.Length; i++) {
                    // Rule sets are looked up by the runtime full type name. For the group list
                    // this is GroupSchedule's name, matching how group rule sets are stored.
                    List<EntityRuleSet> ers = ruleAccess.GetEntityRuleSetsByEntityIdAndEntityTypeName(schedules[i].ID, schedules[i].GetType().FullName);
                    // The first schedule found with at least one rule set ends the search. A null
                    // list counts as no rules.
                    if (ers != null && ers.Count > 0) { return true; }
                }

                for (int i = 0; i < gSchedules.Length; i++) {
                    List<EntityRuleSet> ers = ruleAccess.GetEntityRuleSetsByEntityIdAndEntityTypeName(gSchedules[i].ID, gSchedules[i].GetType().FullName);
                    if (ers != null && ers.Count > 0) { return true; }
                }
                return false;
            }
            public GroupSchedule[] GetSchedulesByDeviceId(int deviceId)
            {
                ScheduleAccess.GroupScheduleEntity access = BusinessInstances.GroupSchedule;
                List<GroupSchedule> result = new List<GroupSchedule>();
                ScheduleAccess.ScheduleDeviceEntity entityAccess = BusinessInstances.ScheduleDevice;
                ScheduleDevice[] schedulesDevices = entityAccess.GetScheduleDevicesByDeviceId(deviceId);

                foreach (ScheduleDevice curSchedDev in schedulesDevices) {
                    // Links to ordinary schedules are skipped. Unlike the ordinary version, a
                    // group ID that cannot be resolved is passed over without an error.
                    if (access.IsGroupSchedule(curSchedDev.ScheduleId)) {
                        GroupSchedule curSchedule = access.GetScheduleById(curSchedDev.ScheduleId);

                        if (curSchedule != null && result.FindIndex(sch => sch.ID == curSchedule.ID) == -1) {
                            result.Add(curSchedule);
                        }
                    }
                }
                return result.ToArray();
            }
            public Schedule ConvertToSchedule(GroupSchedule g)
            {
                // Whether SaveSchedule inserts or updates depends on the ID that ToSchedule leaves
                // on cvrt. The returned ID is written back so the caller holds the stored
                // identity.
                Schedule cvrt = GroupSchedule.ToSchedule(g);
                int id = this.SaveSchedule(cvrt);
                cvrt.ID = id;
                return cvrt;
            }
            public GroupSchedule ConvertToGroupSchedule(Schedule s)
            {
                GroupSchedule cvrt = GroupSchedule.ToGroupSchedule(s);
                // The same rule as ConvertToSchedule, with the group flag taken from cvrt being a
                // GroupSchedule.
                int id = this.SaveSchedule(cvrt);
                cvrt.ID = id;
                return cvrt;
            }

            public Device[] GetDevicesByGroupScheduleId(int scheduleId)
            {
                string msg;

                // This is the mirror of GetDevicesByScheduleId. An ordinary schedule ID is
                // rejected, and the same filtering of missing or unsupported devices follows.
                if (!IsGroupSchedule(scheduleId)) {
                    msg = string.Format("An attempt was made to get devices belonging to a specific group schedule but the schedule pointed out by the specified id ({0}) is not a group schedule.", scheduleId);
                    LogHelper.Logger.LogError("BusinessAccess - Schedules", msg);
                    throw new ArgumentException(msg, "scheduleId");
                }

                DeviceAccess.DeviceEntity access = BusinessInstances.Device;
                ScheduleAccess.ScheduleDeviceEntity scheduleDeviceAccess = BusinessInstances.ScheduleDevice;
                ScheduleDevice[] schedsDevs = scheduleDeviceAccess.GetScheduleDevicesByScheduleId(scheduleId);
                List<Device> result = new List<Device>();
                DeviceAccess.DeviceTypeEntity typeAccess = BusinessInstances.DeviceType;

                foreach (ScheduleDevice curSchedDev in schedsDevs) {
                    Device curDev = access.GetDeviceById(curSchedDev.DeviceId);

                    if (curDev == null) {
                        if (LogHelper.AllowanceBag.AllowedToLog(typeof(Schedule), scheduleId)) {
                            LogHelper.Logger.LogWarning("BusinessAccess - Schedules", string.Format("Schedule with id {0} is bound to an nonexisting device.", scheduleId)); // Bound to a device that is no longer existent.
                            LogHelper.AllowanceBag.SignalizeLogged(typeof(Schedule), scheduleId);
                        }
                    } else {
                        if (curDev.IsUnsupported()) {
                            if (LogHelper.AllowanceBag.AllowedToLog(curDev.GetType(), curDev.ID)) {
                                LogHelper.Logger.LogWarning("BusinessAccess - Devices", string.Format("Schedule with id {0} is bound to an unsupported device.", scheduleId)); // Bound to a unsupported device.
                                LogHelper.AllowanceBag.SignalizeLogged(curDev.GetType(), curDev.ID);
                            }
                        } else {
                            if (curDev.Type.IsLightweight) {
                                curDev.Type = typeAccess.GetDeviceTypeById(curDev.Type.ID);
                            }
                            result.Add(curDev);
                        }
                    }
                }
                return result.ToArray();
            }

            /// <summary>Gets all group schedules w/o schedule entries.</summary>
            /// <returns></returns>
            public new GroupSchedule[] GetSchedules()
            {
                // Same decision as GetSchedules for ordinary schedules, but against the group
                // schedule pool and marker.
                if ((PoolStatusProperties.GroupSchedules == PoolStatus.Initializing) || (PoolStatusProperties.GroupSchedules == PoolStatus.Disabled) || PoolStatusProperties.GroupSchedules == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(GroupSchedule))) {
                    DeviceData_V11 schedules = DataInstances.Schedule.GetSchedules(WelreRel.Server.DataAccess.ScheduleType.GroupSchedule);
                    GroupSchedule[] result = new GroupSchedule[schedules.Schedules.Count];

                    for (int i = 0; i < result.Length; i++) {
                        // The cast holds because the data layer is asked for group schedules only,
                        // and GetEntityFromDataRow builds a GroupSchedule whenever the row's group
                        // flag is set.
                        result[i] = (GroupSchedule) ScheduleEntity.GetEntityFromDataRow(schedules.Schedules[i]);
                    }

                    // Same rule as for ordinary schedules. The marker is stored only when the
                    // group pool is not Disabled.
                    PoolStatusProperties.GroupSchedules = this.FlagAndUpdatePool(typeof(GroupSchedule), result, PoolStatusProperties.GroupSchedules);
                    if (PoolStatusProperties.GroupSchedules != PoolStatus.Disabled) {
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(GroupSchedule), GetEntityMarkerFromDB(typeof(GroupSchedule)));
                    }
                    InvocationEvalStateHelper.ForceEval();

                    return result;
                } else {
                    object[] dtype = EntityPool.GetAllFromPool(typeof(GroupSchedule));
                    GroupSchedule[] result = new GroupSchedule[dtype.Length];

                    dtype.CopyTo(result, 0);
                    return result;
                }
            }
            /// <summary>Gets a group schedule by its id. Note that ordinary schedules (schedules, no G) are by definition EXCLUDED from this search operation and so specifying an id identifying a ordinary schedule will return null.</summary>
            /// <param name="id"></param>
            /// <returns></returns>
            public new GroupSchedule GetScheduleById(int id)
            {
                GroupSchedule[] all = this.GetSchedules();
                if (all == null) { return null; }
                // A group ID that is missing, or one that belongs to an ordinary schedule, returns
                // null. Duplicate IDs throw.
                return all.SingleOrDefault(ut => ut.ID == id);
            }
        }
        /// <summary>Wraps a schedule device entity as returned by the datalayer and adds the ability to do business logic stuff on it.</summary>
        public class ScheduleDeviceEntity : AbstractEntityAccess
        {
            /// <summary>Constructs a <see cref="ScheduleDeviceEntity"/> instance.</summary>
            internal ScheduleDeviceEntity()
            {
                if (ScheduleAccess.PoolCollectionStatus == PoolStatus.Uninitialized) { new ScheduleAccess().InitializePools(); }
            }

#region Get methods
            /// <summary>Gets the schedules devices associated with the specified device id.</summary>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public ScheduleDevice[] GetScheduleDevicesByDeviceId(int deviceId)
            {
                return GetSchedulesDevices().Where(entry => entry.DeviceId == deviceId).ToArray();
            }
            /// <summary>Gets the schedules devices connected to the specified schedule.</summary>
            /// <param name="scheduleId"></param>
            /// <returns></returns>
            public ScheduleDevice[] GetScheduleDevicesByScheduleId(int scheduleId)
            {
                return GetSchedulesDevices().Where(entry => entry.ScheduleId == scheduleId).ToArray();
            }
            /// <summary>Gets all schedules devices.</summary>
            /// <returns></returns>
            public ScheduleDevice[] GetSchedulesDevices()
            {
                // Same pool decision as the schedule getters, applied to the schedule/device
                // links.
                if ((PoolStatusProperties.SchedulesDevices == PoolStatus.Initializing) || (PoolStatusProperties.SchedulesDevices == PoolStatus.Disabled) || PoolStatusProperties.SchedulesDevices == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(ScheduleDevice))) {
                    DeviceData_V11 dataSet = DataInstances.SchedulesDevices.GetSchedulesDevices();
                    ScheduleDevice[] result = new ScheduleDevice[dataSet.SchedulesDevices.Count];

                    for (int i = 0; i < result.Length; i++) {
                        result[i] = GetEntityFromDataRow(dataSet.SchedulesDevices[i]);
                    }

                    // The returned status replaces the stored one. The marker is skipped when the
                    // status is Disabled.
                    PoolStatusProperties.SchedulesDevices = this.FlagAndUpdatePool(typeof(ScheduleDevice), result, PoolStatusProperties.SchedulesDevices);
                    if (PoolStatusProperties.SchedulesDevices != PoolStatus.Disabled) {
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleDevice), GetEntityMarkerFromDB(typeof(ScheduleDevice)));
                    }
                    InvocationEvalStateHelper.ForceEval();

                    return result;
                } else {
                    object[] res = EntityPool.GetAllFromPool(typeof(ScheduleDevice));
                    ScheduleDevice[] result = new ScheduleDevice[res.Length];
                    res.CopyTo(result, 0);

                    return result;
                }
            }
            /// <summary>Attempts to delete the relation of a schedule given the ids involved in the relation. Exceptions are thrown if the id is 0 or below, or if the relation is not found on the database.</summary>
            /// <param name="scheduleDevice"></param>
            public bool DeleteScheduleDevice(ScheduleDevice scheduleDevice)
            {
                int scheduleId = scheduleDevice.ScheduleId;
                int deviceId = scheduleDevice.DeviceId;

                return this.DeleteScheduleDeviceConnection(scheduleId, deviceId);
            }
            /// <summary>Attempts to save the relation of a schedule given the ids involved in the relation.</summary>
            /// <param name="scheduleDevice"></param>
            public bool SaveScheduleDevice(ScheduleDevice scheduleDevice)
            {
                int scheduleId = scheduleDevice.ScheduleId;
                int deviceId = scheduleDevice.DeviceId;

                return this.SaveScheduleDeviceConnection(scheduleId, deviceId);
            }
#endregion

#region Save/Delete
            /// <summary>Saves a schedule device given the id of the schedule and the id of the device.</summary>
            /// <param name="scheduleId"></param>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public bool SaveScheduleDeviceConnection(int scheduleId, int deviceId)
            {
                try {
                    return DataInstances.SchedulesDevices.SaveSchedulesDevices(GetDataRowFromIds(scheduleId, deviceId));
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleDevice>(EntityPoolDataAccessInstance);
                    // Relations are rebuilt before the check below, so the new link is already
                    // counted.
                    RuleRelationsPool.UpdateRelations();
                    // A device joining an enabled schedule that rules control switches only from
                    // On to TallyWithModesAtSource. Any other mode is left as set.
                    if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(deviceId)) {
                        DeviceAccess.DeviceEntity entityAccess = BusinessInstances.Device;
                        Device dev = entityAccess.GetDeviceById(deviceId);

                        if (dev != null && dev.ModeType == DeviceModeType.ScheduleDriven) {
                            dev.ModeType = DeviceModeType.ScheduleAndRuleDriven;
                            if (LogHelper.DebugLogging) {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices", string.Format("Device {0} is being tied to a schedule with id {1} that contains rules. DeviceTypeMode is being overwritten.", dev, scheduleId));
                            }
                            entityAccess.SaveDevice(dev, false);
                        }
                    }
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
            /// <summary>Deletes a schedule device given the id of the schedule and the id of the device.</summary>
            /// <param name="scheduleId"></param>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public bool DeleteScheduleDeviceConnection(int scheduleId, int deviceId)
            {
                try {
                    return DataInstances.SchedulesDevices.DeleteSchedulesDevicesById(scheduleId, deviceId);
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleDevice>(EntityPoolDataAccessInstance);
                    // Relations are rebuilt before the check, so the removed link no longer
                    // counts.
                    RuleRelationsPool.UpdateRelations();

                    // The device returns from TallyWithModesAtSource to On only when no enabled
                    // rule-bound schedule still holds it. Devices in other modes keep them.
                    if (!RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(deviceId)) {
                        DeviceAccess.DeviceEntity entityAccess = BusinessInstances.Device;
                        Device dev = entityAccess.GetDeviceById(deviceId);

                        if (dev != null && dev.ModeType == DeviceModeType.ScheduleAndRuleDriven) {
                            dev.ModeType = DeviceModeType.ScheduleDriven;
                            if (LogHelper.DebugLogging) {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices", string.Format("Device {0} is being removed from a schedule with id {1} that contains rules. This device is no longer tied to any rules. DeviceTypeMode is being overwritten.", dev, scheduleId));
                            }
                            entityAccess.SaveDevice(dev, false);
                        }
                    }
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
            /// <summary>Deletes all schedule device relations where the scheduleId is equal to the specified id.</summary>
            /// <param name="scheduleId"></param>
            /// <returns></returns>
            public bool DeleteScheduleDeviceConnectionsByScheduleId(int scheduleId)
            {
                try {
                    ScheduleDevice[] entries = GetScheduleDevicesByScheduleId(scheduleId);
                    bool success = true;

                    foreach (ScheduleDevice entry in entries) {
                        // These deletions go straight to the data layer. Unlike
                        // DeleteScheduleDeviceConnection, no device mode is switched here. The &&
                        // stops at the first failed delete.
                        success = success && DataInstances.SchedulesDevices.DeleteSchedulesDevicesById(entry.ScheduleId, entry.DeviceId);
                    }
                    return success;
                } finally {
                    // Marker, relations and the recalc request are refreshed even when the loop
                    // throws part way through.
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleDevice>(EntityPoolDataAccessInstance);
                    RuleRelationsPool.UpdateRelations();
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
            /// <summary>Deletes all schedule device relations where the deviceId is equal to the specified id.</summary>
            /// <param name="deviceId"></param>
            /// <returns></returns>
            public bool DeleteScheduleDeviceConnectionsByDeviceId(int deviceId)
            {
                try {
                    ScheduleDevice[] entries = GetScheduleDevicesByDeviceId(deviceId);
                    bool success = true;

                    foreach (ScheduleDevice entry in entries) {
                        // Data-layer deletes with no per-device mode switch. The first failure
                        // stops the rest.
                        success = success && DataInstances.SchedulesDevices.DeleteSchedulesDevicesById(entry.ScheduleId, entry.DeviceId);
                    }
                    return success;
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleDevice>(EntityPoolDataAccessInstance);
                    RuleRelationsPool.UpdateRelations();
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
#endregion

            /// <summary>Converts a business entity to a data-layer row.</summary>
            /// <param name="s"></param>
            /// <returns></returns>
            internal static DeviceData_V11.SchedulesDevicesRow GetDataRowFromEntity(ScheduleDevice s)
            {
                DeviceData_V11 dataSet = new DeviceData_V11();
                DeviceData_V11.SchedulesDevicesRow result = dataSet.SchedulesDevices.NewSchedulesDevicesRow();

                result.DeviceID = s.DeviceId;
                result.ScheduleID = s.ScheduleId;
                return result;
            }
            /// <summary>Converts a data-layer SchedulesDevices row to a business entity.</summary>
            /// <param name="dr"></param>
            /// <returns></returns>
            internal static ScheduleDevice GetEntityFromDataRow(DeviceData_V11.SchedulesDevicesRow dr)
            {
                ScheduleDevice result = new ScheduleDevice { ScheduleId = dr.ScheduleID, DeviceId = dr.DeviceID };
                
                // The link has no ID of its own, so one is composed from the two keys. For
                // example, schedule 12 and device 7 give "12_7". Invariant culture keeps the
                // digits free of locale formatting.
                result.ID = string.Format("{0}_{1}", result.ScheduleId.ToString(CultureInfo.InvariantCulture), result.DeviceId.ToString(CultureInfo.InvariantCulture));
                result.IsLightweight = false;

                return result;
            }

            internal static DeviceData_V11.SchedulesDevicesRow GetDataRowFromIds(int scheduleId, int deviceId)
            {
                DeviceData_V11 dataSet = new DeviceData_V11();
                DeviceData_V11.SchedulesDevicesRow result = dataSet.SchedulesDevices.NewSchedulesDevicesRow();

                result.DeviceID = deviceId;
                result.ScheduleID = scheduleId;
                return result;
            }
        }
        /// <summary>Wraps a schedule entry entity as returned by the datalayer and adds the ability to do business logic stuff on it.</summary>
        public sealed class ScheduleEntryEntity : AbstractEntityAccess
        {
            /// <summary>Constructs a <see cref="ScheduleEntryEntity"/> instance.</summary>
            internal ScheduleEntryEntity()
            {
                if (ScheduleAccess.PoolCollectionStatus == PoolStatus.Uninitialized) { new ScheduleAccess().InitializePools(); }
            }

#region Get methods
            /// <summary>Gets all schedule entries.</summary>
            /// <returns></returns>
            public ScheduleEntry[] GetScheduleEntries()
            {
                // Same pool decision, applied to schedule entries.
                if ((PoolStatusProperties.ScheduleEntries == PoolStatus.Initializing) || (PoolStatusProperties.ScheduleEntries == PoolStatus.Disabled) || PoolStatusProperties.ScheduleEntries == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(ScheduleEntry))) {
                    DeviceData_V11 entries = DataInstances.ScheduleEntry.GetScheduleEntries();
                    ScheduleEntry[] result = new ScheduleEntry[entries.ScheduleEntries.Count];

                    for (int i = 0; i < result.Length; i++) {
                        result[i] = GetEntityFromDataRow(entries.ScheduleEntries[i]);
                    }

                    // The returned status replaces the stored one. The marker is skipped when the
                    // status is Disabled.
                    PoolStatusProperties.ScheduleEntries = this.FlagAndUpdatePool(typeof(ScheduleEntry), result, PoolStatusProperties.ScheduleEntries);
                    if (PoolStatusProperties.ScheduleEntries != PoolStatus.Disabled) {
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleEntry), GetEntityMarkerFromDB(typeof(ScheduleEntry)));
                    }
                    InvocationEvalStateHelper.ForceEval();

                    return result;
                } else {
                    object[] res = EntityPool.GetAllFromPool(typeof(ScheduleEntry));
                    ScheduleEntry[] result = new ScheduleEntry[res.Length];
                    res.CopyTo(result, 0);

                    return result;
                }
            }
            /// <summary>Gets a schedule entry by its id.</summary>
            /// <param name="id"></param>
            /// <returns></returns>
            public ScheduleEntry GetScheduleEntryById(int id)
            {
                ScheduleEntry[] all = this.GetScheduleEntries();
                if (all == null) { return null; }
                // FirstOrDefault returns the first match, so duplicate entry IDs do not throw
                // here.
                return all.FirstOrDefault(ut => ut.ID == id);
            }

            /// <summary>Gets all schedule entries associated with the specified schedule.</summary>
            /// <param name="scheduleId"></param>
            /// <returns></returns>
            public ScheduleEntry[] GetScheduleEntriesByScheduleId(int scheduleId)
            {
                ScheduleEntry[] all = this.GetScheduleEntries();
                // The pooled getter is not shown returning null, but this guard keeps callers from
                // getting an exception if it does. A schedule with no entries gives an empty
                // array.
                if (all == null) { return null; }
                return all.Where(ut => ut.ScheduleId == scheduleId).ToArray();
            }
#endregion

#region Save/Delete
            /// <summary>Saves the specified schedule entry. It is regarded as new (Insert) if the id specified on the entity is 0 or lower and as Update otherwise. Exceptions are thrown if the id is greater than 0 but doesn't exist.</summary>
            /// <param name="s"></param>
            /// <returns></returns>
            public int SaveScheduleEntry(ScheduleEntry s)
            {
                DeviceData_V11.ScheduleEntriesRow row = GetDataRowFromEntity(s);
                bool AddNew = (s.ID < 1);
                int result = -1;

                try {
                    result = DataInstances.ScheduleEntry.SaveScheduleEntry(row);
                    return result;
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleEntry>(EntityPoolDataAccessInstance);
                    // Do log
                    LogAccess.EntityLogEntryEntity access = BusinessInstances.EntityLogEntry;
                    access.SaveEntityLogEntry(new EntityLogEntry {
                        EntityID = result,
                        Date = DateTime.Now,
                        EntityType = typeof(ScheduleEntry).Name,
                        Operation = AddNew ? "Add" : "Update",
                        OperationRelatedID = null,
                        AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                    });
                    IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                    InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                }
            }
            /// <summary>Deletes the specified schedule entry.</summary>
            /// <param name="id"></param>
            public bool DeleteScheduleEntryById(int id)
            {
                bool wasDeleted = false;

                try {
                    wasDeleted = DataInstances.ScheduleEntry.DeleteScheduleEntryById(id);
                    return wasDeleted;
                } finally {
                    IntraCommunicationStore.UpdateEntityMarker<ScheduleEntry>(EntityPoolDataAccessInstance);
                    // Do log
                    if (wasDeleted) {
                        LogAccess.EntityLogEntryEntity access = BusinessInstances.EntityLogEntry;
                        access.SaveEntityLogEntry(new EntityLogEntry {
                            EntityID = id,
                            Date = DateTime.Now,
                            EntityType = typeof(ScheduleEntry).Name,
                            Operation = "Delete",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                        });
                        IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture(); // Will most likely need recalc
                        InvocationEvalStateHelper.ForceEval(); // Will definitely need recalc
                    }
                }
            }
#endregion

            /// <summary>Converts a business entity to a data-layer row.</summary>
            /// <param name="s"></param>
            /// <returns></returns>
            internal static DeviceData_V11.ScheduleEntriesRow GetDataRowFromEntity(ScheduleEntry s)
            {
                DeviceData_V11 dataSet = new DeviceData_V11();
                DeviceData_V11.ScheduleEntriesRow result = dataSet.ScheduleEntries.NewScheduleEntriesRow();

                result.ScheduleEntryID = s.ID;
                // Each optional value is written only when present. Absent values leave the column
                // at its dataset default.
                if (s.TimeTriggered.HasValue) { result.ScheduleEntryTimeTriggered = s.TimeTriggered.Value; }
                if (s.Action != null) { result.DeviceActionID = s.Action.ID; }
                // An empty parameter set writes nothing, and the column is left unset.
                if (s.Parameters.Count > 0) { result.ScheduleEntryParameters = ParameterHelper.GetParametersString(s.InternalParamStore, false); }
                result.ScheduleEntryEnabled = s.Enabled;
                if (s.Index.HasValue) { result.ScheduleEntryIndex = s.Index.Value; }
                if (s.Name != null) { result.ScheduleEntryName = s.Name; }
                if (s.ScheduleId.HasValue) { result.ScheduleID = s.ScheduleId.Value; }
                return result;
            }

            /// <summary>Converts a data-layer ScheduleEntries row to a business entity.</summary>
            /// <param name="dr"></param>
            /// <returns></returns>
            internal static ScheduleEntry GetEntityFromDataRow(DeviceData_V11.ScheduleEntriesRow dr)
            {
                ScheduleEntry result = new ScheduleEntry();
                DeviceAction deviceAction = (dr.DeviceActionsRow == null) ? null : DeviceAccess.DeviceActionEntity.GetEntityFromDataRow(dr.DeviceActionsRow);

                result.ID = dr.ScheduleEntryID;

                if (!dr.IsDeviceActionIDNull()) {
                    // A lightweight DeviceAction holding only the ID stands in when the action ID
                    // is set but no action row was joined.
                    result.Action = (deviceAction == null) ? new DeviceAction { ID = dr.DeviceActionID, IsLightweight = true } : deviceAction;
                }
                if (!dr.IsScheduleEntryTimeTriggeredNull()) { result.TimeTriggered = dr.ScheduleEntryTimeTriggered; }
                if (!dr.IsScheduleEntryParametersNull()) {
                    result.Parameters = ParameterHelper.Parse(dr.ScheduleEntryParameters, result, typeof(EntityParameter), false);
                }
                result.Enabled = dr.ScheduleEntryEnabled;
                // A null index is read as 0, so a saved entry without an index comes back with
                // Index 0.
                result.Index = dr.IsScheduleEntryIndexNull() ? 0 : dr.ScheduleEntryIndex;
                result.Name = dr.IsScheduleEntryNameNull() ? null : dr.ScheduleEntryName;
                result.ScheduleId = dr.IsScheduleIDNull() ? default(int?) : dr.ScheduleID;
                // An entry counts as lightweight exactly when its action row was not available.
                result.IsLightweight = (deviceAction == null);
                return result;
            }
        }

        internal sealed class DataInstances
        {
            private static ScheduleDataAccess _scheduleDataAccess;
            private static ScheduleEntryDataAccess _scheduleEntryDataAccess;
            private static SchedulesDevicesDataAccess _schedulesDevicesDataAccess;

            /// <summary>Gets the cached instance of a <see cref="SchedulesDevicesDataAccess"/>. If unassigned when being fetched a new instance of <see cref="SchedulesDevicesDataAccess"/> will be returned.</summary>
            internal static SchedulesDevicesDataAccess SchedulesDevices
            {
                get
                {
                    // The data-access object is created on first use and then reused for every
                    // later call.
                    return _schedulesDevicesDataAccess ?? (_schedulesDevicesDataAccess = new SchedulesDevicesDataAccess());
                }
            }
            /// <summary>Gets the cached instance of a <see cref="ScheduleDataAccess"/>. If unassigned when being fetched a new instance of <see cref="ScheduleDataAccess"/> will be returned.</summary>
            internal static ScheduleDataAccess Schedule
            {
                get
                {
                    return _scheduleDataAccess ?? (_scheduleDataAccess = new ScheduleDataAccess());
                }
            }
            /// <summary>Gets the cached instance of a <see cref="ScheduleEntryDataAccess"/>. If unassigned when being fetched a new instance of <see cref="ScheduleEntryDataAccess"/> will be returned.</summary>
            internal static ScheduleEntryDataAccess ScheduleEntry
            {
                get
                {
                    return _scheduleEntryDataAccess ?? (_scheduleEntryDataAccess = new ScheduleEntryDataAccess());
                }
            }
        }

        internal sealed class PoolStatusProperties
        {
            /// <summary>
            /// volatile makes each thread read the latest written status instead of a cached one.
            /// </summary>
            private static volatile PoolStatus _schedulesPoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _groupSchedulesPoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _scheduleEntriesPoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _schedulesDevicesPoolStatus = PoolStatus.Uninitialized;

            /// <summary>Gets or sets the pool status of SchedulesDevices collection.</summary>
            internal static PoolStatus SchedulesDevices
            {
                get
                {
                    return _schedulesDevicesPoolStatus;
                }
                set
                {
                    _schedulesDevicesPoolStatus = value;
                }
            }

            /// <summary>Gets or sets the pool status of schedules (group schedules).</summary>
            internal static PoolStatus GroupSchedules
            {
                get
                {
                    return _groupSchedulesPoolStatus;
                }
                set
                {
                    _groupSchedulesPoolStatus = value;
                }
            }
            /// <summary>Gets or sets the pool status of schedules (schedules, no G).</summary>
            internal static PoolStatus Schedules
            {
                get
                {
                    return _schedulesPoolStatus;
                }
                set
                {
                    _schedulesPoolStatus = value;
                }
            }
            /// <summary>Gets or sets the pool status of schedule entries.</summary>
            internal static PoolStatus ScheduleEntries
            {
                get
                {
                    return _scheduleEntriesPoolStatus;
                }
                set
                {
                    _scheduleEntriesPoolStatus = value;
                }
            }

            /// <summary>Sets the pool statuses of schedules, group schedules and schedule entries to uninitialized.</summary>
            internal static void SetAllToUninitialized()
            {
                // Only these three statuses are reset. The next Get call on each of them reloads
                // from the database.
                GroupSchedules = PoolStatus.Uninitialized;
                ScheduleEntries = PoolStatus.Uninitialized;
                Schedules = PoolStatus.Uninitialized;
            }
        }
        internal static PoolStatus PoolCollectionStatus
        {
            get
            {
                return _poolCollectionStatus;
            }
            set
            {
                _poolCollectionStatus = value;
            }
        }

        protected override void InitializePools()
        {
            // Dont initialize pools more than once.
            if (PoolCollectionStatus != PoolStatus.Uninitialized) { return; }
            // The status moves to Initializing before any loading. A constructor or
            // ScheduleAccess() call reached again during loading then sees a status other than
            // Uninitialized and skips InitializePools instead of starting a second run.
            PoolCollectionStatus = PoolStatus.Initializing;
            string className = this.GetType().Name;

            // Check if pools are enabled
            if (EntityPool.PoolingEnabled) {
                // ScheduleAccess initialization
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(Schedule))) {
                    // While this flag is Initializing, GetSchedules takes the database branch. The
                    // list below is therefore read fresh and not from a pool that has not been
                    // filled yet.
                    PoolStatusProperties.Schedules = PoolStatus.Initializing;

                    Schedule[] allScheds = BusinessInstances.Schedule.GetSchedules();
                    // An empty table leaves the pool as it is, but the marker is still stored
                    // below so the empty pool counts as current.
                    if (allScheds.Length > 0) {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", className, allScheds[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(allScheds, typeof(Schedule));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", className, allScheds[0].GetType().Name));
                    }

                    // The pool is marked current with the marker read from the database. Without
                    // this, EntityMarkerValid would fail and every call would reload from the
                    // database.
                    EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(Schedule), GetEntityMarkerFromDB(typeof(Schedule)));
                    PoolStatusProperties.Schedules = PoolStatus.OpenForBusiness;
                } else {
                    PoolStatusProperties.Schedules = PoolStatus.Disabled;
                }

                // GroupScheduleAccess initialization
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(GroupSchedule))) {
                    // Same pattern as for ordinary schedules. Initializing forces
                    // GroupScheduleEntity.GetSchedules to read the database.
                    PoolStatusProperties.GroupSchedules = PoolStatus.Initializing;

                    GroupSchedule[] allScheds = BusinessInstances.GroupSchedule.GetSchedules();
                    if (allScheds.Length > 0) {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", className, allScheds[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(allScheds, typeof(GroupSchedule));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", className, allScheds[0].GetType().Name));
                    }

                    EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(GroupSchedule), GetEntityMarkerFromDB(typeof(GroupSchedule)));
                    PoolStatusProperties.GroupSchedules = PoolStatus.OpenForBusiness;
                } else {
                    PoolStatusProperties.GroupSchedules = PoolStatus.Disabled;
                }

                // ScheduleEntryAccess initialization
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(ScheduleEntry))) {
                    // Same pattern. Initializing forces GetScheduleEntries to read the database.
                    PoolStatusProperties.ScheduleEntries = PoolStatus.Initializing;

                    ScheduleEntry[] allEntries = BusinessInstances.ScheduleEntry.GetScheduleEntries();
                    if (allEntries.Length > 0) {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", className, allEntries[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(allEntries, typeof(ScheduleEntry));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", className, allEntries[0].GetType().Name));
                    }

                    EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleEntry), GetEntityMarkerFromDB(typeof(ScheduleEntry)));
                    PoolStatusProperties.ScheduleEntries = PoolStatus.OpenForBusiness;
                } else {
                    PoolStatusProperties.ScheduleEntries = PoolStatus.Disabled;
                }
                // The collection status becomes OpenForBusiness only after all three entity pools
                // are settled. A throw earlier leaves it at Initializing.
                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            } else {
                // With pooling off globally, all three statuses are Disabled. Each Get method then
                // always reads the database.
                PoolStatusProperties.Schedules = PoolStatus.Disabled;
                PoolStatusProperties.ScheduleEntries = PoolStatus.Disabled;
                PoolStatusProperties.GroupSchedules = PoolStatus.Disabled;
                LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", className));
                PoolCollectionStatus = PoolStatus.Disabled;
            }
        }
    }
}
