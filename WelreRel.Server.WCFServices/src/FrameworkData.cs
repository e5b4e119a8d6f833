/*
 * Exposes calendar-date, system-setting and system-state operations as one WCF service class. Each
 * method passes the call to a shared business object from BusinessInstances and returns its result
 * unchanged. Every method follows the same sequence: take the start time, log the request, log the
 * lock attempt, call the business object inside a lock on LockHelper.GlobalPadlock, log the
 * release, then log completion with the result kind and its length or value. Any exception is
 * logged with the start time and arguments and then rethrown, so WCF returns it to the client as a
 * fault; the service behavior puts exception details into that fault and accepts messages whatever
 * address they were sent to. The static constructor runs once to build a shared culture and to ask
 * the registry to set its exists-in-registry parameter for all devices. Each instance constructor
 * then applies that culture and a thread name to the calling thread.
 */
#region usings

using System;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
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
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Common.Entities;

#endregion

namespace WelreRel.Server.WCFServices
{
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any, IncludeExceptionDetailInFaults = true)]
    public sealed partial class FrameworkData : ServiceShell, IFrameworkService, ICalendarDateDefinitionContract, ISystemSettingContract, ISystemStateContract, IDeviceContract, IDeviceGroupContract, IDeviceModeContract, IDeviceStateContract, IDeviceTypeContract, IDeviceActionContract, IRegistryContract, IPlatformStoreContract, IScheduleContract, IScheduleEntryContract, ISystemTimeContract, ISunCalcContract, IEntityPoolContract, IVersionContract, IEntityLogContract, IScenarioContract, IStateSyncContract, IDataSourceContract, IDataSourceValueContract, IEntityRuleSetContract, ITemperaturNuDataSourceContract, IPostponeContract, ILicensingContract, IEnvironmentContract, ICentralHubContract, IEventMonitoringContract, IPeripheralDeviceContract, IScheduleModeContract
    {
        #region Private Fields

        /// <summary>
        /// Name given to the thread that serves a request. The constructor compares the current
        /// name with it first, so a thread that already has this name is not renamed.
        /// </summary>
        private const string ThreadName = "FrameworkData";
        /// <summary>
        /// Culture shared by all instances. It is built once in the static constructor and assigned
        /// to each serving thread, so dates and numbers formatted during a call follow Swedish
        /// (Sweden) conventions rather than the host machine's.
        /// </summary>
        private static readonly CultureInfo ThreadCulture;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used. A throw
        /// here surfaces as TypeInitializationException and leaves the type unusable in that
        /// application domain, so only failures outside the device registry update are rethrown.
        /// </summary>
        static FrameworkData()
        {
            // CreateSpecificCulture returns a specific culture rather than a neutral one, so the
            // result can be assigned to CurrentCulture as well as CurrentUICulture.
            ThreadCulture = CultureInfo.CreateSpecificCulture("sv-se");

            // The startup debug line is written only when the logger is enabled and debug logging
            // is on. The error calls below are made without these checks.
            if (LogHelper.Logger.Enabled)
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("WCFServices - Service Startup", "Creating FrameworkData");
                }
            }

            try
            {
                // Failures while getting the registry business object reach the outer catch. Such
                // a failure stops the type from initializing.
                var registry = BusinessInstances.Registry;

                // A failure while updating the devices is only logged and then swallowed, so the
                // service still starts.
                try
                {
                    registry.SetExistsInRegistryParameterForAllDevices();
                }
                catch (Exception exception)
                {
                    LogHelper.Logger.LogError("WCFServices - Service Startup", string.Format("Failed to set exists in registry for devices. Error: {0}", LogHelper.BuildExceptionString(exception)));
                }
            }
            catch (Exception exception)
            {
                LogHelper.Logger.LogError("WCFServices - Service Startup", string.Format("Failed invoking FrameworkData. Error: {0}", LogHelper.BuildExceptionString(exception)));
                // Rethrowing from a static constructor makes the runtime wrap the exception in
                // TypeInitializationException. Later attempts to create the service fail with that
                // same exception, and this constructor does not run again.
                throw;
            }
        }

        /// <summary>
        /// Runs for each service instance that WCF creates and prepares the thread it runs on. Name
        /// and culture stay on the thread after the call, so a reused thread keeps them.
        /// </summary>
        public FrameworkData()
        {
            // On .NET Framework, a thread's Name can be set only once. A thread that already has
            // another name throws here; the empty catch ignores that, and the thread keeps its
            // first name.
            if (!ThreadName.Equals(Thread.CurrentThread.Name))
            {
                try
                {
                    Thread.CurrentThread.Name = ThreadName;
                }
                catch
                {
                }
            }

            // Setting both values makes parsing and formatting (CurrentCulture) and resource
            // lookup (CurrentUICulture) follow the shared culture for the rest of the call.
            Thread.CurrentThread.CurrentCulture = ThreadCulture;
            Thread.CurrentThread.CurrentUICulture = ThreadCulture;
        }

        #endregion

        #region IFrameworkService Members
        #region CalendarDateDefinitionEntity

        /// <summary>
        ///     Retrieve CalendarDates by time period.
        /// </summary>
        /// <returns>A list (array) of CalendarDates</returns>
        public CalendarDate[] GetCalendarDatesByTimePeriod(DateTime from, DateTime to)
        {
            // The start time is taken before any logging and passed to the completion or failure
            // entry, so each entry can be related to when the request arrived. DateTime.Now is
            // local time.
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            // The from and to values go to each log call in this method, so the request,
            // completion and failure entries all carry the same arguments.
            LogServiceRequestInitialized(currentMethod, from, to);

            var entity = BusinessInstances.CalendarDate;

            try
            {
                // This entry is written before the lock is entered. A long gap before the release
                // entry therefore includes time spent waiting for other requests that hold the
                // global lock.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                CalendarDate[] retObj;
                // Only the business call runs inside the global lock. All logging happens outside
                // it, so logging time does not add to how long other requests wait.
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetCalendarDatesByTimePeriod(from, to);
                }
                // If the business call throws, the lock statement still releases the lock, but
                // this entry is skipped and the failure entry is written instead.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Array results are logged by their length, for example 0 for an empty period. A
                // null array from the business object would throw on Length here, after the lock
                // is released, and the catch would report the call as failed.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length, from, to);

                return retObj;
            }
            catch (Exception ex2)
            {
                // Logs the start time, the exception and the same arguments. The bare throw keeps
                // the original stack trace, and WCF turns the exception into a fault for the
                // client.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, from, to);
                throw;
            }
        }
        #region CalendarDateDefinitionEntity

        /// <summary>
        ///     Delete a persistent CalendarDateDefinition object.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool DeleteCalendarDateDefinitionById(int id)
        {
            // The id is logged at start, completion and failure. A false result is therefore
            // logged next to the id that was asked for.
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, id);

            var entity = BusinessInstances.CalendarDate;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // The business object decides what happens for an id that does not exist; its
                    // bool is returned as it is.
                    retObj = entity.DeleteCalendarDateDefinitionById(id);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, id);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, id);
                throw;
            }
        }

        /// <summary>
        ///     Return all CalendarDateDefinitions.
        /// </summary>
        /// <returns>A list (array) of CalendarDateDefinitions</returns>
        public CalendarDateDefinition[] GetCalendarDateDefinitions()
        {
            var now = DateTime.Now;
            // This method takes no arguments, so the request, completion and failure entries carry
            // only the method and timing.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.CalendarDate;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                CalendarDateDefinition[] retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetCalendarDateDefinitions();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The definitions are logged only by count, not by content.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Save a persistent CalendarDateDefinition.
        /// </summary>
        /// <returns>ID of the saved object</returns>
        public int SaveCalendarDateDefinition(CalendarDateDefinition c)
        {
            // The definition passed in is logged at each stage. The int returned is whatever id
            // the business object reports for the saved record.
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, c);

            var entity = BusinessInstances.CalendarDate;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // Saves run under the same global lock as reads, so a save never overlaps any
                    // other call that takes this lock.
                    retObj = entity.SaveCalendarDateDefinition(c);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, c);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, c);
                throw;
            }
        }

        #endregion

        #endregion


        #region SystemSettingEntity

        /// <summary>
        ///     Return all persistent SystemSettings.
        /// </summary>
        /// <returns>A list (array) of SystemSettings</returns>
        public SystemSetting[] GetSystemSettings()
        {
            // The business object's array is returned directly, without copying or filtering in
            // this method.
            var now = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemSetting[] retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetSystemSettings();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Retrieve a SystemSetting by id.
        /// </summary>
        /// <returns>A persistent SystemSetting</returns>
        public SystemSetting GetSystemSettingById(int id)
        {
            var now = DateTime.Now;
            // The request entry here carries only the method, while the id goes only to the
            // business call.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemSetting retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetSystemSettingById(id);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // A single object is logged as a value and returned as it is. Nothing in this
                // method checks it for null.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Retrieve a SystemSettings by Name.
        /// </summary>
        /// <returns>A persistent SystemSetting</returns>
        public SystemSetting GetSystemSettingByName(string name)
        {
            var now = DateTime.Now;
            // Matching by name, including case and what happens for a name that is not found, is
            // decided by the business object inside the lock.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemSetting retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetSystemSettingByName(name);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Save a persistent SystemSetting.
        /// </summary>
        /// <returns>ID of the saved object</returns>
        public int SaveSystemSetting(SystemSetting setting)
        {
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            // The whole setting object goes to the logging helpers. What they record from it
            // depends on how they format their arguments.
            LogServiceRequestInitialized(currentMethod, setting);

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.SaveSystemSetting(setting);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, setting);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, setting);
                throw;
            }
        }

        /// <summary>
        /// Save a system setting by name and string value.
        /// </summary>
        /// <returns>ID of the saved object</returns>
        public int SaveSystemSettingByNameAndStringValue(string name, string value)
        {
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            // Both name and value are logged at each stage. The business object turns them into a
            // saved setting and returns its id.
            LogServiceRequestInitialized(currentMethod, name, value);

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // Setting the value from a plain string leaves any conversion or validation to
                    // the business object.
                    retObj = entity.SaveSystemSettingByNameAndStringValue(name, value);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, name, value);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, name, value);
                throw;
            }
        }

        /// <summary>
        ///     Delete a persistent SystemSetting.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool DeleteSystemSettingById(int id)
        {
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            // This follows the same pattern as the calendar definition delete, but uses the system
            // setting business object.
            LogServiceRequestInitialized(currentMethod, id);

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.DeleteSystemSettingById(id);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, id);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, id);
                throw;
            }
        }

        /// <summary>
        ///     Gets the names of system defined system setting values.
        /// </summary>
        /// <returns>
        ///     The names of system defined system setting values.
        /// </returns>
        public string[] GetSystemDefinedSystemSettingNames()
        {
            var now = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemSetting;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string[] retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // This is a read with no arguments, yet it still waits for the global lock
                    // like every other call in this class.
                    retObj = entity.GetSystemDefinedSystemSettingNames();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        #endregion

        #region SystemStateEntity

        /// <summary>
        ///     Return all persistent SystemStates.
        /// </summary>
        /// <returns>A list (array) of SystemStates</returns>
        public SystemState[] GetSystemStates()
        {
            var now = DateTime.Now;
            // The state list is logged by count; an empty list completes normally with a length of
            // 0.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemState[] retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetSystemStates();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Gets the names of the System Defined System States.
        /// </summary>
        /// <returns>The names of System Defined System States</returns>
        public string[] GetSystemDefinedSystemStateNames()
        {
            var now = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string[] retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // Names come from the system state business object. The returned array goes to
                    // the client unchanged.
                    retObj = entity.GetSystemDefinedSystemStateNames();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Array, retObj.Length);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Retrieve a SystemState by id.
        /// </summary>
        /// <returns>A persistent SystemState</returns>
        public SystemState GetSystemStateById(int id)
        {
            var now = DateTime.Now;
            // The id passed in is not logged by this method. A failure entry shows only the
            // method, timing and exception.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemState retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.GetSystemStateById(id);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Retrieve a SystemState by the the name of it.
        /// </summary>
        /// <returns>A persistent SystemState</returns>
        public SystemState GetSystemStateByName(string name)
        {
            var now = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                SystemState retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // The returned state, or whatever the business object gives for an unknown
                    // name, is passed back without checks.
                    retObj = entity.GetSystemStateByName(name);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2);
                throw;
            }
        }

        /// <summary>
        ///     Save a persistent SystemState.
        /// </summary>
        /// <returns>ID of the saved object</returns>
        public int SaveSystemState(SystemState s)
        {
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            // The state passed in is logged at start and again with the returned id on completion,
            // so the log links each save to its id.
            LogServiceRequestInitialized(currentMethod, s);

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    retObj = entity.SaveSystemState(s);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, s);

                return retObj;
            }
            catch (Exception ex2)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, s);
                throw;
            }
        }

        /// <summary>
        ///     Delete a persistent SystemState by ID.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool DeleteSystemStateById(int id)
        {
            var now = DateTime.Now;
            var currentMethod = MethodBase.GetCurrentMethod();
            LogServiceRequestInitialized(currentMethod, id);

            var entity = BusinessInstances.SystemState;

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool retObj;
                lock (LockHelper.GlobalPadlock)
                {
                    // Removing a state runs under the global lock, so no read of the states
                    // overlaps the delete.
                    retObj = entity.DeleteSystemStateById(id);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), now, ReturnType.Value, retObj, id);

                return retObj;
            }
            catch (Exception ex2)
            {
                // The failure entry repeats the id given at start, so a failed delete can be
                // matched to its request.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), now, ex2, id);
                throw;
            }
        }

        #endregion

        #endregion
    }
}
