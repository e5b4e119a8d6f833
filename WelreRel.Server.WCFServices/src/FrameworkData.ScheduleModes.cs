/*
 * Exposes schedule-mode operations through this service class: saving modes, linking and unlinking
 * modes and schedules, reading modes and their schedules, and setting or reading the active mode.
 * Every method follows one pattern. It records a start time and logs the request with its
 * arguments, then takes a business-access object from BusinessInstances and calls it inside a lock
 * on LockHelper.GlobalPadlock. It then logs completion with either the value or, for arrays, the
 * length. Any exception thrown inside the try is logged as a failure with the same arguments and
 * rethrown unchanged. Because all these methods lock the one shared padlock, their business calls
 * run one at a time, together with any other code that locks that object.
 */
using System;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Contracts;
using WelreRel.Common.Contracts.Framework.CentralHub;
using WelreRel.Common.Contracts.Framework.Devices;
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
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// Implementation of the WelreRel Framework Data Service.
    /// </summary>
    public sealed partial class FrameworkData : ServiceShell, IFrameworkService
    {
        #region Public Methods

        #region Schedule Mode and Schedule Connection

        #region Save Schedule Mode

        /// <summary>
        /// Saves the schedule mode; an id below 1 saves a new one.
        /// </summary>
        /// <param name="scheduleMode">The schedule mode.</param>
        /// <returns>The id of the saved schedule mode.</returns>
        public Int32 SaveScheduleMode(ScheduleMode scheduleMode)
        {
            // The start time is captured before anything else and handed to both the completion
            // and the failure log calls, so either outcome is logged against the same starting
            // point.
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleMode);

            // The business-access object is fetched before the try block, so an exception raised
            // while obtaining it propagates without a failure log entry.
            var businessAccessManager = BusinessInstances.ScheduleMode;
            try
            {
                // This entry is written before the lock statement runs, so it records that the
                // lock is about to be requested; a thread waiting on the padlock has already
                // logged it.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                // Declared outside the lock so the value can be logged and returned after the lock
                // is released.
                Int32 returnValue;

                // The lock statement releases GlobalPadlock even when the business call throws, so
                // a failed save cannot leave other service methods blocked.
                lock (LockHelper.GlobalPadlock)
                {
                    // Deciding between insert and update from the id happens in the business
                    // layer; this method only passes the object through and returns the id it gets
                    // back.
                    returnValue = businessAccessManager.SaveScheduleMode(scheduleMode);
                }

                // Reached only when the business call succeeded; on an exception control jumps to
                // the catch and no lock-released entry is written.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // The saved id is logged as a plain value, followed by the original request
                // argument, so the entry pairs the input with its resulting id.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleMode
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                // The failure entry repeats the request arguments, so a failed call can be matched
                // to its initialization entry.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleMode
                );
                // A bare throw rethrows the same exception with its original stack trace, so the
                // caller sees the business-layer error rather than a wrapped one.
                throw;
            }
        }

        #endregion

        #region Save Schedule Mode Schedule

        /// <summary>
        /// Saves the connection between a schedule mode and a schedule.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        /// <param name="scheduleId">The schedule identifier.</param>
        public Boolean SaveScheduleModeScheduleConnection(Int32 scheduleModeId, Int32 scheduleId)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId, scheduleId);

            // Connection methods use the ScheduleModeSchedule business object, not the
            // ScheduleMode one used for saving and reading modes themselves.
            var businessAccessManager = BusinessInstances.ScheduleModeSchedule;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                Boolean returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // The Boolean result comes straight from the business layer and is passed back
                    // unchanged.
                    returnValue = businessAccessManager.SaveScheduleModeScheduleConnection(scheduleModeId, scheduleId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // Both ids are logged after the result, in the same order as the method
                // parameters.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleModeId,
                    scheduleId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                // Logs both ids so a failed link attempt identifies the exact pair involved.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId,
                    scheduleId
                );
                throw;
            }
        }

        #endregion

        #region Delete Schedule Mode Schedule

        /// <summary>
        /// Deletes the schedule mode schedule.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        /// <param name="scheduleId">The schedule identifier.</param>
        public Boolean DeleteScheduleModeScheduleConnection(Int32 scheduleModeId, Int32 scheduleId)
        {
            // Same request, lock and log sequence as the save-connection method, differing only in
            // the business call made.
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId, scheduleId);

            var businessAccessManager = BusinessInstances.ScheduleModeSchedule;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                Boolean returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // Removes the single link named by the pair of ids; the returned Boolean is
                    // passed through without interpretation.
                    returnValue = businessAccessManager.DeleteScheduleModeScheduleConnection(scheduleModeId, scheduleId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleModeId,
                    scheduleId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                // The exception is logged with both ids before being rethrown to the caller.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId,
                    scheduleId
                );
                throw;
            }
        }

        #endregion

        #region Delete Schedule Mode Schedule Connections by Schedule Id for Framework

        /// <summary>
        /// Deletes the schedule mode schedule connections by schedule identifier.
        /// </summary>
        /// <param name="scheduleId">The schedule identifier.</param>
        public Boolean DeleteScheduleModeScheduleConnectionsByScheduleId(Int32 scheduleId)
        {
            // Removes links by schedule id alone, so every mode link for that schedule is handled
            // in one locked call.
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleId);

            var businessAccessManager = BusinessInstances.ScheduleModeSchedule;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                Boolean returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // A single business call under the lock means the whole removal for this
                    // schedule runs without another padlocked service call interleaving.
                    returnValue = businessAccessManager.DeleteScheduleModeScheduleConnectionsByScheduleId(scheduleId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleId
                );

                // The business layer's Boolean is returned as is; this method adds no check of its
                // own on how many links were removed.
                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleId
                );
                throw;
            }
        }

        #endregion

        #region Delete Schedule Mode Schedule Connection by Schedule Mode Id for Framework

        /// <summary>
        /// Deletes the schedule mode schedule connections by schedule mode identifier.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        public Boolean DeleteScheduleModeScheduleConnectionsByScheduleModeId(Int32 scheduleModeId)
        {
            // Counterpart of the schedule-id removal, keyed on the mode side instead.
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId);

            var businessAccessManager = BusinessInstances.ScheduleModeSchedule;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                Boolean returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // All links for the given mode are removed in one locked call.
                    returnValue = businessAccessManager.DeleteScheduleModeScheduleConnectionsByScheduleModeId(scheduleModeId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleModeId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                // Failure is logged with the mode id only, matching the single argument logged on
                // initialization.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId
                );
                throw;
            }
        }

        #endregion

        #region Get All Schedules by Schedule Mode Id for Framework

        /// <summary>
        /// Gets all the schedules connected to a schedule mode for framework.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        public Schedule[] GetSchedulesByScheduleModeId(Int32 scheduleModeId)
        {
            // Reads the schedules linked to a mode through the ScheduleMode business object rather
            // than the connection object.
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId);

            var businessAccessManager = BusinessInstances.ScheduleMode;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                Schedule[] returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // The array is obtained under the lock; the lock ends before it is logged or
                    // returned, so the caller works with the array outside the lock.
                    returnValue = businessAccessManager.GetSchedulesByScheduleModeId(scheduleModeId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // Array results are logged by length, not content; for example, three linked
                // schedules log 3. If the business call returned null, reading Length would throw
                // inside the try and be logged as a failure.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Array,
                    returnValue.Length,
                    scheduleModeId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId
                );
                // Rethrows after logging so the caller still receives the error.
                throw;
            }
        }

        #endregion

        #region Get All Schedule Modes by Schedule Id for Framework

        /// <summary>
        /// Gets the schedule modes al the connected schedule modes to a schedule for framework.
        /// </summary>
        /// <param name="scheduleId">The schedule identifier.</param>
        public ScheduleMode[] GetScheduleModesByScheduleId(Int32 scheduleId)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleId);

            // Reads modes linked to a schedule, the reverse direction of the previous method.
            var businessAccessManager = BusinessInstances.ScheduleMode;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                ScheduleMode[] returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // The second argument is always passed as false from this endpoint, so callers
                    // of this service cannot choose it.
                    returnValue = businessAccessManager.GetScheduleModesByScheduleId(scheduleId, false);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // As with the other array result, only the count is logged, followed by the
                // schedule id.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Array,
                    returnValue.Length,
                    scheduleId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleId
                );
                throw;
            }
        }

        #endregion

        #region Get by Id for Framework

        /// <summary>
        /// Gets the schedule mode by identifier for framework.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        public ScheduleMode GetScheduleModeById(Int32 scheduleModeId)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId);

            // Single-item lookup through the ScheduleMode business object.
            var businessAccessManager = BusinessInstances.ScheduleMode;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                ScheduleMode returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // Whatever the business layer returns for the id, including any not-found
                    // result, is passed straight back to the caller.
                    returnValue = businessAccessManager.GetScheduleModeById(scheduleModeId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // Unlike the array methods, the returned object itself is passed to the completion
                // log, as a value.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    returnValue,
                    scheduleModeId
                );

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId
                );
                throw;
            }
        }

        #endregion

        #region Get All for Framework

        /// <summary>
        /// Gets all schedule modes for framework.
        /// </summary>
        public ScheduleMode[] GetScheduleModes()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // Reads every mode with no filter, using the same lock as the writes so it never runs
            // while a padlocked save or delete is in progress.
            var businessAccessManager = BusinessInstances.ScheduleMode;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                ScheduleMode[] returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    returnValue = businessAccessManager.GetScheduleModes();
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // No request arguments exist here, so the completion entry holds only the result
                // count.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, returnValue.Length);

                return returnValue;
            }
            catch (Exception exception)
            {
                // The failure entry carries just the exception, as there are no arguments to
                // repeat.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        #endregion

        #region Public Methods

        #region Set Active for Framework

        /// <summary>
        /// Sets the schedule mode active for framework.
        /// </summary>
        /// <param name="scheduleModeId">The schedule mode identifier.</param>
        public void SetScheduleModeActive(Int32 scheduleModeId)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), scheduleModeId);

            // Activation goes through the ScheduleMode business object; which mode becomes active
            // and what happens to others is decided there.
            var businessAccessManager = BusinessInstances.ScheduleMode;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                {
                    // The business call returns nothing, so success is known only from the absence
                    // of an exception.
                    businessAccessManager.SetScheduleModeActive(scheduleModeId);
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // Because there is no result, the completion entry logs true as its value; it is
                // written only when the activation did not throw.
                LogServiceRequestCompleted(
                    MethodBase.GetCurrentMethod(),
                    start,
                    ReturnType.Value,
                    true,
                    scheduleModeId
                );
            }
            catch (Exception exception)
            {
                // A failed activation is logged with the requested id and rethrown, so the caller
                // cannot mistake it for success.
                LogServiceRequestFailed(
                    MethodBase.GetCurrentMethod(),
                    start,
                    exception,
                    scheduleModeId
                );
                throw;
            }
        }

        #endregion

        #region Get Active for Framework

        /// <summary>
        /// Gets the active schedule mode for framework.
        /// </summary>
        public ScheduleMode GetActiveScheduleMode()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // Reads the current active mode, the counterpart of the activation method above.
            var businessAccessManager = BusinessInstances.ScheduleMode;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                ScheduleMode returnValue;

                lock (LockHelper.GlobalPadlock)
                {
                    // Read under the same padlock as activation, so it cannot run between the
                    // steps of a concurrent padlocked activation.
                    returnValue = businessAccessManager.GetActiveScheduleMode();
                }

                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                // The returned mode itself is logged as a value; there are no request arguments to
                // append.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception exception)
            {
                // Logs the failure with only the exception, then rethrows it unchanged.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        #endregion

        #endregion
        #endregion

        #endregion
    }
}
