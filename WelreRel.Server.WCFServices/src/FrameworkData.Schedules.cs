/*
 * Exposes schedule queries, schedule and group-schedule saves, deletes and conversions, and
 * calculated device events as service operations, each a thin wrapper around one business-layer
 * call. Every method records a start time, logs the request, logs the lock as taken, and makes its
 * business call while holding LockHelper.GlobalPadlock. After the lock it logs the release and
 * logs completion with a count or value, then returns. On an exception it logs the failure with
 * the same start time and rethrows. Because all methods share the one global lock, no two of these
 * calls run their business work at the same time.
 */
using System;
using System.Linq;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using static WelreRel.Server.BusinessAccess.CalcAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;

namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// Represents a provider for schedule data.
    /// </summary>
    public partial class FrameworkData
    {
        #region Schedule

        /// <summary>
        /// Get device event entities that will 
        /// be caused by the mode program. That is,
        /// the events including change actions.
        /// </summary>
        public DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdExtended(int deviceId, DateTime @from, DateTime to, ScheduleCalculationMode calculationMode, bool includeMostPreviousEvent)
        {
            // The start time taken here is passed to both LogServiceRequestCompleted and
            // LogServiceRequestFailed, so whichever log ends the request gets the same start
            // value.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // Calculation methods build a new ScheduleEntity per request, while the list, save,
            // delete and convert methods further down use the shared instances on
            // BusinessInstances.
            var schedule = new ScheduleEntity();

            try
            {
                DeviceEvent[] events;
                // The calculation overload used here requires two out flags; their values are
                // received and then ignored, since only the events array is returned.
                bool unusedFirst, unusedSecond;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The lock covers both the calculation and the loop that sets RulesFulfilled after
                // it. No other request can therefore change the data between calculating the
                // events and evaluating their rules. An event with ControlledByRule false gets
                // RulesFulfilled null, and one with ControlledByRule true gets the bool from
                // DeviceEventHelper. The null marks an event not controlled by any rule, which
                // stays distinct from false, where the rules were evaluated and not met.
                lock (LockHelper.GlobalPadlock)
                {
                    // StaticStore.ActiveScheduleModeId is read while the lock is held. An empty
                    // action array is passed, not a caller-supplied one, and
                    // includeMostPreviousEvent is forwarded unchanged.
                    events = schedule.GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                        deviceId, StaticStore.ActiveScheduleModeId, @from, to, calculationMode, new DeviceAction[]{}, true, includeMostPreviousEvent,
                        out unusedFirst, out unusedSecond);

                    //--- set RulesFulfilled
                    foreach (var deviceEvent in events)
                        deviceEvent.RulesFulfilled = deviceEvent.ControlledByRule
                            ? (bool?) DeviceEventHelper.DeviceEventRulesFulfilled(deviceEvent)
                            : null;
                }
                // This release log is reached only when the locked block finishes without
                // throwing; on an exception control jumps to the catch block instead.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Array, events.Length,
                    deviceId, from, to, calculationMode, includeMostPreviousEvent);

                // The completion log above records events.Length, so an empty result logs a count
                // of 0 and still returns the empty array.
                return events;
            }
            catch (Exception ex)
            {
                // The failure is logged with the same arguments as the completion log. The bare
                // throw then rethrows the original exception with its stack trace kept.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(), s, ex,
                    deviceId, from, to, calculationMode, includeMostPreviousEvent);

                throw;
            }
        }

        /// <summary>
        /// Get device event entities that will
        /// be caused by the mode program.
        /// </summary>
        public DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdAndScheduleModeIdExtended(
            int deviceId, int scheduleModeId, DateTime from, DateTime to, 
            ScheduleCalculationMode calculationMode, bool includeMostPreviousEvent)
        {
            // Same flow as the active-mode variant above, except that the caller chooses the
            // schedule mode rather than StaticStore.ActiveScheduleModeId.
            var s = DateTime.Now;
            // Unlike the active-mode variant, this initialization log includes the request
            // arguments, though not includeMostPreviousEvent.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceId, scheduleModeId, from, to, calculationMode);

            // A fresh ScheduleEntity is created for this request, matching the other calculation
            // methods.
            var schedule = new ScheduleEntity();
            try
            {
                DeviceEvent[] events;
                bool unusedFirst, unusedSecond;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // scheduleId is passed where the active-mode variant passes
                    // StaticStore.ActiveScheduleModeId; the empty action array, the true flag and
                    // both discarded out flags are the same.
                    events = schedule.GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                        deviceId, scheduleModeId, from, to, 
                        calculationMode, new DeviceAction[]{}, true, includeMostPreviousEvent,
                        out unusedFirst, out unusedSecond);
                
                    //--- set RulesFulfilled Rules
                    foreach (var deviceEvent in events)
                        deviceEvent.RulesFulfilled = deviceEvent.ControlledByRule
                            ? (bool?)DeviceEventHelper.DeviceEventRulesFulfilled(deviceEvent)
                            : null;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Array, events.Length, 
                    deviceId, scheduleModeId, from, to, calculationMode, includeMostPreviousEvent);

                // Returned events carry RulesFulfilled as set inside the lock: null when not
                // rule-controlled, otherwise the helper's result.
                return events;
            }
            catch (Exception ex)
            {
                // The failure log carries the full argument list, including
                // includeMostPreviousEvent, which the initialization log omits.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(), s, ex, 
                    deviceId, scheduleModeId, from, to, calculationMode, includeMostPreviousEvent);

                throw;
            }
        }

        /// <summary>
        /// Get device event entities that will be caused by the mode program
        /// of the active schedule mode, for the given actions (all actions when none).
        /// </summary>
        public DeviceEvent[] GetCalculatedDeviceEventsByDeviceId(int deviceId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction[] actions)
        {
            // This variant forwards the caller's actions and uses a shorter overload of the
            // calculation. It does not set RulesFulfilled, so that property stays as the entity
            // returned it.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceId, from, to, calculationMode);

            var schedule = new ScheduleEntity();
            try
            {
                DeviceEvent[] events;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The single statement under the lock both reads the active schedule mode id and
                // runs the calculation, so both happen under the same lock hold.
                lock (LockHelper.GlobalPadlock)
                    events = schedule.GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(deviceId, StaticStore.ActiveScheduleModeId, from, to, calculationMode, actions);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, events.Length, deviceId, from, to, calculationMode);

                // events.Length is logged before returning, so a null array from the entity would
                // throw at the completion log and be reported through the catch block.
                return events;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, deviceId, from, to, calculationMode);
                throw;
            }
        }

        /// <summary>
        /// Get the dates of the events of one action that the mode program
        /// of the active schedule mode causes for a device.
        /// </summary>
        public DateTime[] GetCalculatedDeviceEventDatesByDeviceId(int deviceId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction action)
        {
            // Returns dates rather than event entities, for exactly one action rather than an
            // array of them.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceId, from, to, calculationMode, action);

            var schedule = new ScheduleEntity();
            try
            {
                DateTime[] dates;
                // The out flag from the dates calculation is required by its signature and
                // discarded here.
                bool unusedScheduleEntriesFound;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // Active-mode dates calculation for one action, with the true flag passed as in
                // the other calculation calls.
                lock (LockHelper.GlobalPadlock)
                    dates = schedule.GetCalculatedDeviceEventDatesByDeviceIdAndScheduleModeId(
                        deviceId, StaticStore.ActiveScheduleModeId, from, to, calculationMode, action, true, out unusedScheduleEntriesFound);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, dates.Length, deviceId, from, to, calculationMode, action);

                return dates;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, deviceId, from, to, calculationMode, action);
                throw;
            }
        }

        /// <summary>
        /// Get device event entities that one schedule causes, for the given
        /// actions (all actions when none).
        /// </summary>
        public DeviceEvent[] GetCalculatedDeviceEventsByScheduleId(int scheduleId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction[] actions)
        {
            // Calculates by schedule rather than by device, so no schedule mode id is supplied.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleId, from, to, calculationMode);

            var schedule = new ScheduleEntity();
            try
            {
                DeviceEvent[] events;
                // Discarded out flag; in this overload it comes before the trailing true argument
                // instead of after it.
                bool unusedEventsCalculated;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The caller's actions array is forwarded as given.
                lock (LockHelper.GlobalPadlock)
                    events = schedule.GetCalculatedDeviceEventsByScheduleId(scheduleId, from, to, calculationMode, actions, out unusedEventsCalculated, true);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, events.Length, scheduleId, from, to, calculationMode);

                return events;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, scheduleId, from, to, calculationMode);
                throw;
            }
        }

        /// <summary>
        /// Get the dates, in order, of the events of one action that one schedule causes.
        /// </summary>
        public DateTime[] GetCalculatedDeviceEventDatesByScheduleId(int scheduleId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction action)
        {
            // Builds the dates from full events rather than calling a dates-only calculation as
            // the device-based variant does.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleId, from, to, calculationMode, action);

            var schedule = new ScheduleEntity();
            try
            {
                DeviceEvent[] events;
                bool unusedEventsCalculated;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The single action is wrapped in a one-element array so the array-based
                // calculation can be reused.
                lock (LockHelper.GlobalPadlock)
                    events = schedule.GetCalculatedDeviceEventsByScheduleId(scheduleId, from, to, calculationMode, new DeviceAction[] { action }, out unusedEventsCalculated, true);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                var dates = (from evt in events orderby evt.Date select evt.Date).ToArray();
                // The dates were projected from the events and sorted ascending after the lock was
                // released; the sort runs on the local array only, so it needs no lock. For
                // example, events at 10:00 and 08:00 give [08:00, 10:00]. Equal dates stay as
                // separate entries, so the count logged here equals the number of events.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, dates.Length, scheduleId, from, to, calculationMode, action);

                return dates;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, scheduleId, from, to, calculationMode, action);
                throw;
            }
        }

        /// <summary>
        /// Get the state a device is expected to have at the given date under
        /// the active schedule mode; null when the schedules give none.
        /// </summary>
        public DeviceState GetExpectedDeviceStateByDeviceIdAndDate(int deviceId, DateTime date, ScheduleCalculationMode calcMode)
        {
            // Returns a single state for one moment under the active schedule mode, not a list of
            // events.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), deviceId, date, calcMode);

            var schedule = new ScheduleEntity();
            try
            {
                // The container is a nullable struct, so the calculation can report "no expected
                // state" as a null container.
                DeviceStateContainer? container;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    container = schedule.GetExpectedDeviceStateContainerByDeviceIdAndDate(deviceId, StaticStore.ActiveScheduleModeId, date, calcMode);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                var state = container.HasValue ? container.Value.State : null;
                // When the container has no value, the state is null. A null state is logged as
                // the value and returned to the caller as is.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Value, state, deviceId, date, calcMode);

                return state;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, deviceId, date, calcMode);
                throw;
            }
        }

        /// <summary>
        /// Get all schedule entities that exist in the domain.
        /// </summary>
        public Schedule[] GetSchedules()
        {
            // List methods from here on use the shared business instances instead of creating a
            // new entity per request.
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // BusinessInstances.Schedule is read before the try block, so any failure in reading
            // it is not passed to LogServiceRequestFailed.
            var schedule = BusinessInstances.Schedule;
            try
            {
                Schedule[] schedules;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The whole fetch runs under the global lock, so it cannot overlap a save or
                // delete made through this class.
                lock (LockHelper.GlobalPadlock)
                    schedules = schedule.GetSchedules();
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, schedules.Length);

                return schedules;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// Get all schedules that contains to device with [deviceId] as ScheduleEntry
        /// </summary>
        public Schedule[] GetSchedulesByDeviceId(int id)
        {
            // The request is logged with the device id as its only argument.
            var s = DateTime.Now;
            // The MethodBase kept in i is used only for the initialization log; later log calls
            // fetch the current method again.
            var i = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(i, id);

            var schedule = BusinessInstances.Schedule;
            try
            {
                Schedule[] schedules;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    schedules = schedule.GetSchedulesByDeviceId(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, schedules.Length, id);

                return schedules;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Group schedules are served by BusinessInstances.GroupSchedule, which is a separate
        /// business instance from the one used for plain schedules.
        /// </summary>
        public GroupSchedule[] GetGroupSchedules()
        {
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // The same GetSchedules name is called here as in the plain-schedule list, but on the
            // group-schedule instance, so it returns GroupSchedule entities.
            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                GroupSchedule[] schedules;
                
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    schedules = schedule.GetSchedules();
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, schedules.Length);

                return schedules;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// Group-schedule counterpart of GetSchedulesByDeviceId, with the same logging and locking.
        /// </summary>
        public GroupSchedule[] GetGroupSchedulesByDeviceId(int id)
        {
            var s = DateTime.Now;
            var i = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(i, id);

            // Uses the group-schedule business instance rather than BusinessInstances.Schedule.
            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                GroupSchedule[] schedules;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    schedules = schedule.GetSchedulesByDeviceId(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, schedules.Length, id);

                return schedules;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Here s is the schedule being saved, while d holds the start time that the other methods
        /// keep in s.
        /// </summary>
        public int SaveSchedule(Schedule s)
        {
            var d = DateTime.Now;
            var m = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(m, s);

            var schedule = BusinessInstances.Schedule;
            try
            {
                int returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The int from the business layer is returned without change and is logged as a
                // value, together with the saved schedule.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.SaveSchedule(s);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), d, ReturnType.Value, returnValue, s);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), d, ex, s);
                throw;
            }
        }

        /// <summary>
        /// Group-schedule counterpart of SaveSchedule; the parameter g is the group schedule and d
        /// the start time.
        /// </summary>
        public int SaveGroupSchedule(GroupSchedule g)
        {
            var d = DateTime.Now;
            var m = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(m, g);

            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                int returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // SaveSchedule is called on the group-schedule instance, and its int result is
                // returned without change.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.SaveSchedule(g);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), d, ReturnType.Value, returnValue, g);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), d, ex, g);
                throw;
            }
        }

        /// <summary>
        /// Deletes one schedule through the shared schedule instance and returns the business
        /// layer's bool.
        /// </summary>
        public bool DeleteScheduleById(int id)
        {
            var s = DateTime.Now;
            var m = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(m, id);

            var schedule = BusinessInstances.Schedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The lock means the delete cannot run while another request in this class is
                // calculating events or saving.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteScheduleById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue, id);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Unlike DeleteScheduleById, the request, completion and failure logs here are called
        /// without the schedule id or option.
        /// </summary>
        public bool DeleteScheduleByIdWithOptions(int scheduleId, DeletionOption option)
        {
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var schedule = BusinessInstances.Schedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // Both scheduleId and option are forwarded to the business layer unchanged.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteScheduleByIdWithOptions(scheduleId, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// All ids are handed over in one call within a single lock hold, so no other request in
        /// this class runs between the individual deletions.
        /// </summary>
        public bool DeleteSchedulesByIdWithOptions(int[] scheduleIds, DeletionOption option)
        {
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var schedule = BusinessInstances.Schedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The combined bool for the whole batch comes from the business layer, not from
                // this method.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteSchedulesByIdWithOptions(scheduleIds, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// Group-schedule counterpart of DeleteScheduleById, logging the id like it does.
        /// </summary>
        public bool DeleteGroupScheduleById(int id)
        {
            var s = DateTime.Now;
            var m = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(m, id);

            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // DeleteScheduleById is called on the group-schedule instance.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteScheduleById(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue, id);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, id);
                throw;
            }
        }

        /// <summary>
        /// Group-schedule counterpart of DeleteScheduleByIdWithOptions, with the same argument-free
        /// logging.
        /// </summary>
        public bool DeleteGroupScheduleByIdWithOptions(int scheduleId, DeletionOption option)
        {
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // scheduleId and option are forwarded to the group-schedule instance.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteScheduleByIdWithOptions(scheduleId, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// Group-schedule counterpart of the batch delete; all ids go to the business layer in one
        /// locked call.
        /// </summary>
        public bool DeleteGroupSchedulesByIdWithOptions(int[] scheduleIds, DeletionOption option)
        {
            var s = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                bool returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The bool for the whole batch comes back from the group-schedule instance.
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.DeleteSchedulesByIdWithOptions(scheduleIds, option);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), s, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex);
                throw;
            }
        }

        /// <summary>
        /// The conversion takes the global lock like the data calls do, so it cannot overlap a save
        /// or delete in this class.
        /// </summary>
        public GroupSchedule ConvertToGroupSchedule(Schedule s)
        {
            var d = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), s);

            // The conversion is performed by the group-schedule business instance.
            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                GroupSchedule returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.ConvertToGroupSchedule(s);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), d, ReturnType.Value, returnValue, s);

                // The converted group schedule is logged as the value and also returned to the
                // caller.
                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), d, ex, s);
                throw;
            }
        }

        /// <summary>
        /// Here d is the start time and g is the group schedule to convert.
        /// </summary>
        public Schedule ConvertToSchedule(GroupSchedule g)
        {
            // The conversion back to a plain schedule is also performed under the global lock.
            var d = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), g);

            // BusinessInstances.GroupSchedule, not BusinessInstances.Schedule, performs this
            // conversion as well.
            var schedule = BusinessInstances.GroupSchedule;
            try
            {
                Schedule returnValue;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                    returnValue = schedule.ConvertToSchedule(g);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(), d, ReturnType.Value, returnValue, g);

                return returnValue;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), d, ex, g);
                throw;
            }
        }

        /// <summary>
        /// Looks up the devices for one schedule through the shared schedule instance.
        /// </summary>
        public Device[] GetDevicesByScheduleId(int id)
        {
            var s = DateTime.Now;
            var i = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(i, id);

            var schedule = BusinessInstances.Schedule;
            try
            {
                Device[] devices;
                //--- locking operation
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // The devices are fetched under the global lock, and devices.Length is logged
                // afterwards as the result count.
                lock (LockHelper.GlobalPadlock)
                    devices = schedule.GetDevicesByScheduleId(id);
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                //--- locking operation

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), s, ReturnType.Array, devices.Length, id);

                return devices;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), s, ex, id);
                throw;
            }
        }
        #endregion
    }
}
