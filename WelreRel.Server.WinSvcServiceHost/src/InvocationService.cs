/*
 * Runs a Windows service whose one background thread drives device invocation. At startup it waits
 * out pending upgrade scripts, reads the loop settings from the configuration section, loads
 * plugins, purges precalculated events, wires external event monitoring and starts the license and
 * maintenance timers. It then loops until a static stop flag is set. On each pass, unless clients
 * or a data source save postpone it, the loop stores power consumption on a loop-count schedule
 * and recalculates device events when their stored recalc time has passed. It then serves a plugin
 * action request, or else handles external events, one execution queue item, auto synchronization
 * or the next event stack. Shared business access is serialized through LockHelper.GlobalPadlock,
 * which the timer callbacks also take, and next-run times are shared through
 * IntraCommunicationStore and the event entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using static WelreRel.Server.BusinessAccess.ScenarioAccess;
using static WelreRel.Server.BusinessAccess.DeviceAccess;
using WelreRel.Server.BusinessAccess.Invocation;
using static WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess;
using static WelreRel.Server.BusinessAccess.SettingsAccess;
using static WelreRel.Server.BusinessAccess.StatesAccess;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using static WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Xml;
using WelreRel.Common.Helpers;
using System.Diagnostics;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using static WelreRel.Server.BusinessAccess.CalcAccess;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.PowerConsumption;
using static WelreRel.Server.BusinessAccess.RuleAccess;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.Scenarios;
using WelreRel.Server.BusinessAccess.Invocation.Monitoring;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.Plugins;
using static WelreRel.Server.BusinessAccess.LogAccess;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.BusinessAccess.Plugins.Engines;
using static WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess;
using Timer = System.Timers.Timer;
using BusinessInstances = WelreRel.Server.BusinessAccess.BusinessInstances;
using InvocationBusinessInstances = WelreRel.Server.BusinessAccess.Invocation.BusinessInstances;
using DataCollectionBusinessInstances = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances;

namespace WelreRel.Server.WinSvcServiceHost
{
    /// <summary>
    /// Service instances only start and stop the worker thread. ProcessDeviceEvents is static, so
    /// all loop state lives in static fields and in that method's locals, never in the instance.
    /// </summary>
    public class InvocationService : ServiceBase
    {
        /// <summary>
        /// Hours of log history to keep. It starts at 168 (7 days) and is replaced at startup by
        /// logStorageLimitHours when the configuration section exists. Each maintenance run reads
        /// it to pick its deletion cutoff.
        /// </summary>
        static private int _logHours = 168;
        private Thread _invoker;
        /// <summary>
        /// Set true to ask the worker loop to exit. Volatile, so the write from the service control
        /// thread is seen by the worker at its next loop check. That can come up to one full pass
        /// plus its sleep later.
        /// </summary>
        private static volatile bool _serviceIsStopping;
        /// <summary>
        /// The license and maintenance timers are read back inside their own Elapsed handlers to
        /// change their interval and restart, so they are kept in static fields.
        /// </summary>
        private static Timer _licenseCheckTimer;
        private static Timer _maintenanceTimer;
        private static Timer _heartbeatTimer;
        private const string LogCategoryInvocationSvcStartup = "Invocation Service - Startup";
        private const string LogCategoryInvocationSvcExecution = "Invocation Service - Execution";
        private const string LogCategoryInvocationSvcShutdown = "Invocation Service - Shutdown";
        /// <summary>
        /// Created once at startup by SetupExternalEventMonitoring. ProcessExternalEvents and
        /// CheckIfExternalEventsRequiresProcessing dereference it, so it must be set before the
        /// main loop starts.
        /// </summary>
        static private ExternalEventProcessor _queueProcessor;

        public InvocationService()
        {
            // Matches the source string passed to every EventLog.WriteEntry call in this class.
            ServiceName = "WelreRelInvocationService";
        }

        protected override void OnStart(string[] args)
        {
            // The 60000 ms request is made before the thread starts. The slow startup work
            // (upgrade wait, settings, plugins) then runs on the worker, so OnStart returns right
            // after Start.
            ServiceInitiator.RequestAdditionalTime(this, 60000);
            StartInvokerThread();
        }

        protected override void OnStop()
        {
            // OnStop blocks for about five seconds at most in StopInvokerThread before forcing the
            // worker down.
            LogHelper.Logger.LogStatus(LogCategoryInvocationSvcShutdown, "Service shut down requested");
            StopInvokerThread();
        }

        private void StartInvokerThread()
        {
            // A still-running worker from an earlier start gets ten waits of 500 ms (5 s) to leave
            // its loop after the stop flag is raised, and is then aborted. This keeps at most one
            // invoker thread alive.
            if (_invoker != null && _invoker.IsAlive)
            {
                _serviceIsStopping = true;
                int loopCounter = 0;
                while (_invoker.IsAlive && loopCounter < 10)
                {
                    loopCounter++;
                    Thread.Sleep(500);
                }
                if (_invoker.IsAlive) _invoker.Abort();
            }
            _invoker = new Thread(ProcessDeviceEvents) { Name = "Invoker", Priority = ThreadPriority.BelowNormal };
            // The flag is cleared only after any old thread is gone and before Start. Otherwise
            // the new loop could see a leftover true and exit at once.
            _serviceIsStopping = false;
            _invoker.Start();
        }

        private void StopInvokerThread()
        {
            // Raising the flag first lets the loop finish its current pass and exit on its own.
            // The polling below only waits for that to happen.
            _serviceIsStopping = true;
            int loopCounter = 0;
            try
            {
                // If _invoker is null the property access throws and the catch logs a forced
                // shutdown. Either way, finally clears the reference so a later start creates a
                // fresh thread.
                if (!_invoker.IsAlive)
                {
                    LogHelper.Logger.LogStatus(LogCategoryInvocationSvcShutdown, "Service shut down gracefully");
                    return;
                }

                while (_invoker.IsAlive && loopCounter < 10)
                {
                    loopCounter++;
                    Thread.Sleep(500);
                }

                // A thread still alive after ten 500 ms polls (5 s) is aborted. A thread that
                // exits during the last poll falls to the graceful branch.
                if (_invoker.IsAlive && loopCounter >= 10)
                {
                    LogHelper.Logger.LogWarning(LogCategoryInvocationSvcShutdown, "Forcing service shut down");
                    _invoker.Abort();
                }
                else
                {
                    LogHelper.Logger.LogStatus(LogCategoryInvocationSvcShutdown, "Service shut down gracefully");
                }
            }
            catch
            {
                LogHelper.Logger.LogWarning(LogCategoryInvocationSvcShutdown, "Forcing service shut down");
            }
            finally
            {
                _invoker = null;
            }
        }

        /// <summary>
        /// Waits here during transition/upgrade, as long as upgrade scripts exist.
        /// </summary>
        private static void WaitForUpgradeScriptsToExecute()
        {
            // firstLoop limits the pause message to a single log entry, however long the wait
            // lasts.
            bool firstLoop = true;
            while (true)
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool result;
                // The flag is read under the global padlock that guards all shared business
                // access. The lock is released before sleeping, so other threads are not blocked
                // during the 5 s wait.
                lock (LockHelper.GlobalPadlock)
                {
                    result = UpgradeHelper.UpgradeScriptsExists;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                if (result)
                {
                    if (firstLoop)
                    {
                        LogHelper.Logger.LogStatus(LogCategoryInvocationSvcStartup, "Upgrade scripts exists. Pausing Invocation Service [ProcessDeviceEvents].");
                        firstLoop = false;
                    }
                    // Polls every 5 s with no timeout. ProcessDeviceEvents cannot go on until no
                    // upgrade scripts remain.
                    Thread.Sleep(5000);
                }
                else return;
            }
        }

        private static void CheckLicenseAndAdjustDevices(ref SystemSettingEntity settingAccess, ref DeviceEntity deviceAccess)
        {
            // The helper is built only when a license is needed to enable all devices, or when the
            // server currently has devices disabled. Otherwise this call does nothing.
            if (LicenseHelper.NeedLicenseToEnableAllDevices || StaticStore.DisabledByServer > 0)
            {
                LicenseHelper licenseHelper = new LicenseHelper(ref settingAccess, ref deviceAccess);
                licenseHelper.CheckLicenseAndAdjustDevices();
            }
        }

        private static void CheckLicenseStatus(ref SystemSettingEntity settingAccess, ref DeviceEntity deviceAccess)
        {
            // Called from the license timer while it holds the global padlock. After the
            // support-service check, it stores when the next check should happen.
            LicenseHelper licenseHelper = new LicenseHelper(ref settingAccess, ref deviceAccess);
            licenseHelper.PerformLicenseCheckAgainstSupportServices();

            //Calc next license check and save to cache
            double millisecondsToNextLicenseCheck = GetSuggestedMsToNextLicenseCheck();
            IntraCommunicationStore.SetNextLicenseCheckOccasion(DateTime.Now.AddMilliseconds(millisecondsToNextLicenseCheck));
        }

        private static double GetSuggestedMsToNextLicenseCheck()
        {
            // The upper bound of Random.Next is exclusive, so hours runs from 8 to 167. For
            // example, 8 gives 28,800,000 ms and 167 gives 601,200,000 ms. Each call creates a new
            // Random.
            int hours = new Random().Next(8, 168);
            double millisecondsToNextCheck = TimeSpan.FromHours(hours).TotalMilliseconds;
            return millisecondsToNextCheck;
        }

        private static void CheckAdjustAndSetRecalcOccasion(ref DeviceEventEntity evtAccess, ref int precalcLimitHours, ref DateTime? nextRecommendedCalcOccasion)
        {
            // precalcLimitHours / 2 is integer division done before conversion to double. 48 gives
            // 24, 25 gives 12, and 1 gives 0, which the next line turns into a one-hour delay.
            double forceRecalcFactor = precalcLimitHours / 2;
            DateTime nextScheduledCalc = DateTime.Now.AddHours(forceRecalcFactor == 0 ? 1 : forceRecalcFactor);
            // An earlier recommended occasion from the recalc wins. For example, an event due in 3
            // hours replaces a 24-hour default.
            if (nextRecommendedCalcOccasion != null && nextRecommendedCalcOccasion.Value.CompareTo(nextScheduledCalc) < 0)
            {
                nextScheduledCalc = (DateTime)nextRecommendedCalcOccasion;
                LogHelper.Logger.LogInfo(LogCategoryInvocationSvcExecution, string.Format("Rescheduling next calculation due to timeline requirements. Next scheduled recalc is {0}.", nextScheduledCalc));
            }
            // Anything more than 20 hours ahead is pulled in to 8 hours from now. With a limit of
            // 48, the 24-hour schedule becomes now+8h; a limit of 24 gives 12 hours, which is
            // kept.
            if (nextScheduledCalc.CompareTo(DateTime.Now) > 0 && nextScheduledCalc.Subtract(DateTime.Now).TotalHours > 20)
            {
                nextScheduledCalc = DateTime.Now.AddHours(8);
            }

            // Stored on the event entity, which RecalcOfDeviceEventsNeeded reads back on every
            // loop pass.
            evtAccess.SetNextRecalcOccasion(nextScheduledCalc);
        }

        private static bool RecalcOfDeviceEventsNeeded(ref DeviceEventEntity evtAccess, ref SystemStateEntity stateAccess)
        {
            // True once the stored occasion lies strictly in the past. Setting it to now or
            // earlier therefore forces a recalc at a later check.
            return evtAccess.GetNextRecalcOccasion(ref stateAccess).CompareTo(DateTime.Now) < 0;
        }

        private static void SignalizeFirstLoopCompleted(ref bool firstLoop)
        {
            // Clears the caller's flag through ref, so the first-pass handling stops. It is called
            // only from the non-postponed branch, so while invocation stays postponed
            // HandleFirstLoop repeats on every pass.
            if (firstLoop)
            {
                try
                {
                    // A failed event log write is only logged, so it cannot stop the loop.
                    EventLog.WriteEntry("WelreRelInvocationService", "First pull from invocation service has completed execution.", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                }
                firstLoop = false;
            }
        }

        private static void HandleFirstLoop(bool firstLoop, DeviceEventEntity evtAccess)
        {
            if (firstLoop)
            {
                //Signalize start in event log
                try
                {
                    EventLog.WriteEntry("WelreRelInvocationService", "First pull from invocation service is now executed.", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                }
                // Setting the next recalc to one second ago makes RecalcOfDeviceEventsNeeded true
                // later in the same pass. The first unpostponed pass therefore always recalculates
                // before any event stack is pulled.
                evtAccess.SetNextRecalcOccasion(DateTime.Now.AddSeconds(-1));
            }
        }

        private static void SetupExternalEventMonitoring(DeviceEntity deviceAccess, DeviceEventEntity deviceEventAccess, DataSourceEntity dataSourceAccess, DataSourceValueEntity dataSourceValueAccess)
        {
            // The processor is kept in _queueProcessor for the loop and also registered with
            // ExternalEventMonitoring through its interface. The caller holds the global padlock
            // while this runs.
            _queueProcessor = new ExternalEventProcessor(deviceAccess, deviceEventAccess, dataSourceAccess, dataSourceValueAccess);
            ExternalEventMonitoring.CreateInstance((IExternalEventProcessor)_queueProcessor);
        }

        private static void LoadPlugins()
        {
            // Assemblies are published on PluginHost before the loop starts calling
            // PluginHost.InvocationLoop.OnLoop and checking ActionRequestorEvents.
            List<System.Reflection.Assembly> plugins = PluginLoader.LoadPlugInAssemblies();
            PluginHost.PluginAssemblies = plugins;
        }

        private static void HandleDataSourceExpirationNotification(ref DeviceEventEntity evtAccess)
        {
            try
            {
                // Only InvalidOperationException is caught here, so the loop goes on after that
                // kind of failure. Any other exception reaches the outer handler in
                // ProcessDeviceEvents and ends the worker.
                if (DataSourceTimeStampCache.DataSourceValueHasExpired)
                {
                    evtAccess.HandleDataSourceExpirationNotification();
                }
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, string.Format("Failed to handle data source expiration notification. Life will go on. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        static private bool GetAutoSynchEnabled()
        {
            // A stored bool is used as is, and other values are parsed as text ("True" or "false"
            // work, "1" does not). A missing setting, a null value or a failed parse all yield
            // false, with an error logged.
            bool autoSyncEnabled = false;
            Common.Entities.SystemSetting sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("AutoSyncEnabled");
            if (sysSetting != null)
            {
                if (sysSetting.Value is bool) autoSyncEnabled = (bool)sysSetting.Value;
                else if (sysSetting.Value != null)
                {
                    if (!bool.TryParse(sysSetting.Value.ToString(), out autoSyncEnabled))
                    {
                        //Not possible to parse. Disable auto sync.
                        LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to parse auto synchronization enabled state. Auto synchronization will be disabled.");
                        autoSyncEnabled = false;
                    }
                }
                else
                {
                    //No matter the cause, auto sync needs to be disabled. Report to system log and disable.
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization enabled value. Auto synchronization will be disabled.");
                }
            }
            else
            {
                //No matter the cause, auto sync needs to be disabled. Report to system log and disable.
                LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization enabled state. Auto synchronization will be disabled.");
                //No sync, disable state
                autoSyncEnabled = false;
            }
            return autoSyncEnabled;
        }

        private static int GetAutoSynchInterval()
        {
            // The value is in minutes. A stored Int32 is used, and other values are parsed as
            // text, so "90" gives 90. Any missing, null or unparseable value yields 0, which
            // AutoSynchronizeDevices replaces with 120.
            int autoSyncInterval;
            Common.Entities.SystemSetting sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("AutoSyncIntervalMinutes");
            if (sysSetting != null)
            {
                if (sysSetting.Value is Int32) autoSyncInterval = (int)sysSetting.Value;
                else if (sysSetting.Value != null)
                {
                    if (!Int32.TryParse(sysSetting.Value.ToString(), out autoSyncInterval))
                    {
                        LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to parse auto synchronization interval state. Auto synchronization will be disabled.");
                        autoSyncInterval = 0;
                    }
                }
                else
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization interval value. Auto synchronization will be disabled.");
                    autoSyncInterval = 0;
                }
            }
            else
            {
                LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization interval state. Auto synchronization will be disabled.");
                autoSyncInterval = 0;
            }
            return autoSyncInterval;
        }

        static private bool GetAutoSynchAtStartupEnabled()
        {
            // Follows the same pattern for AutoSyncAtServerStartup and is consulted only on the
            // first auto sync pass. Every failure path returns false.
            bool autoSyncEnabled;
            Common.Entities.SystemSetting sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("AutoSyncAtServerStartup");
            if (sysSetting != null)
            {
                if (sysSetting.Value is bool) autoSyncEnabled = (bool)sysSetting.Value;
                else if (sysSetting.Value != null)
                {
                    if (!bool.TryParse(sysSetting.Value.ToString(), out autoSyncEnabled))
                    {
                        //No matter the cause, auto sync needs to be disabled.
                        LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to parse auto synchronization startup state. Auto synchronization at startup will be disabled.");
                        autoSyncEnabled = false;
                    }
                }
                else
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization startup value. Auto synchronization at startup will be disabled.");
                    autoSyncEnabled = false;
                }
            }
            else
            {
                //No matter the cause, auto sync needs to be disabled. Report to system log and disable.
                LogHelper.Logger.LogError(LogCategoryInvocationSvcExecution, "Failed to get auto synchronization startup state. Auto synchronization at startup will be disabled.");
                //No sync, no state
                autoSyncEnabled = false;
            }
            return autoSyncEnabled;
        }

        /// <summary>
        /// New version, allowing clients to "permanently" postpone invocation by setting invocation postponement flag in lock helper.
        /// </summary>
        public static void ProcessDeviceEvents()
        {
            // Any exception escaping setup or the loop is logged and rethrown, which ends the
            // worker thread. Nothing in this class starts a new one.
            try
            {
                LogHelper.Logger.LogInfo(LogCategoryInvocationSvcStartup, string.Format("Service is starting up. Running as {0}.", Environment.UserName));
                // Both cultures are set before any settings are read or log text is formatted, so
                // dates and numbers written by this thread use that culture.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("sv-se");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("sv-se");

                // The upgrade wait comes first, so no business objects are created and no events
                // are purged while upgrade scripts remain.
                WaitForUpgradeScriptsToExecute();

                bool firstLoop = true;
                bool invocationPausePriorSignalized = false;
                bool skipInvocationSignalized = false;

                XmlNode settings = ConfigHelper.GetSection("welreRel.server/welreRel.server.serviceLayer");

                int loopCounter;
                int invocationThreadSleep;
                int precalcLimitHours;
                int maxHistoricTimelineHours;
                DeviceEventEntity evtAccess;
                SystemStateEntity stateAccess;
                DeviceEntity deviceAccess;
                DeviceTypeEntity deviceTypeAccess = BusinessInstances.DeviceType;
                DeviceModeEntity deviceModeAccess;
                DeviceActionEntity deviceActionAccess;
                InvocationEngine invocationEngine;
                ScenarioEntity scenarioAccess;
                ScheduleEntity scheduleAccess;
                ScenariosDevicesEntity scenariosDevicesAccess;
                EntityRuleSetEntity entityRuleSetAccess;
                ExecutionQueueAccess execAccess;
                SystemSettingEntity settingAccess;
                DataSourceEntity dataSourceAccess;
                DataSourceValueEntity dataSourceValueAccess;
                RuleSetEvaluationAccess ruleSetEvaluationAccess;

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                // All business access objects are fetched under the global padlock. They are then
                // held in locals and passed by ref into the calls made by the loop.
                lock (LockHelper.GlobalPadlock)
                {
                    evtAccess = new DeviceEventEntity();
                    stateAccess = BusinessInstances.SystemState;
                    deviceAccess = BusinessInstances.Device;
                    deviceModeAccess = BusinessInstances.DeviceMode;
                    deviceActionAccess = BusinessInstances.DeviceAction;
                    invocationEngine = new InvocationEngine();
                    scenarioAccess = BusinessInstances.Scenario;
                    scheduleAccess = new ScheduleEntity();
                    scenariosDevicesAccess = new ScenariosDevicesEntity();
                    execAccess = InvocationBusinessInstances.ExecutionQueue;
                    entityRuleSetAccess = BusinessInstances.EntityRuleSet;
                    dataSourceAccess = DataCollectionBusinessInstances.DataSource;
                    dataSourceValueAccess = DataCollectionBusinessInstances.DataSourceValue;
                    ruleSetEvaluationAccess = new RuleSetEvaluationAccess();
                    settingAccess = BusinessInstances.SystemSetting;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // loopCounter starts at -1, so the first pass's power check sees -1 % 72000 = -1
                // and skips. The counter reaches 0 on the second pass, which stores.
                loopCounter = -1;
                //if not set or can't be parsed into an integer, set it to sleep for a second after each pull
                invocationThreadSleep = 1000;
                //if no settings are found, set it to recalc 48 hours into the future
                precalcLimitHours = 48;
                maxHistoricTimelineHours = 168; //(=24 hours*7 days)

                // DateTime.MinValue marks both the next recalc and the next license check as
                // already due in the shared store.
                IntraCommunicationStore.SetNextRecalcOccasion(DateTime.MinValue);
                IntraCommunicationStore.SetNextLicenseCheckOccasion(DateTime.MinValue);

                // Without a configuration section, the defaults above stay (1000 ms sleep, 48 h
                // precalc, 168 h history, 168 h log) and a warning goes to the event log.
                if (settings != null)
                {
                    string invocationThreadSleepStr = settings.GetValue("invocationThreadSleep");
                    bool parseResult = false;

                    if (invocationThreadSleepStr != null)
                        parseResult = Int32.TryParse(invocationThreadSleepStr, out invocationThreadSleep);

                    // A missing or non-integer invocationThreadSleep falls back to 1000 ms.
                    // TryParse leaves 0 on failure, so this reset is what avoids a zero sleep.
                    if (invocationThreadSleepStr == null || !parseResult)
                    {
                        invocationThreadSleep = 1000;
                        try
                        {
                            EventLog.WriteEntry("WelreRelInvocationService", string.Format("Could not parse invocationThreadSleep value in settings. Default settings for the service will be used. Thread will sleep for {0}ms after each execution.", invocationThreadSleep), EventLogEntryType.Warning);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                        }
                    }
                    string precalcLimitHoursStr = settings.GetValue("precalcLimitHours");
                    if (precalcLimitHoursStr != null)
                        parseResult = Int32.TryParse(precalcLimitHoursStr, out precalcLimitHours);

                    // Within an existing section, a missing or bad precalcLimitHours falls back to
                    // 24, not the 48 used when the whole section is absent.
                    if (precalcLimitHoursStr == null || !parseResult)
                    {
                        precalcLimitHours = 24;
                        try
                        {
                            EventLog.WriteEntry("WelreRelInvocationService", string.Format("Could not parse precalcLimitHours value in settings. Default settings for the service will be used. PrecalcLimitHours is set to {0}.", precalcLimitHours.ToString(CultureInfo.InvariantCulture)), EventLogEntryType.Warning);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                        }
                    }
                    string maxHistoricTimelineHoursStr = settings.GetValue("maxHistoricTimelineHours");
                    if (maxHistoricTimelineHoursStr != null)
                        parseResult = Int32.TryParse(maxHistoricTimelineHoursStr, out maxHistoricTimelineHours);

                    if (maxHistoricTimelineHoursStr == null || !parseResult)
                    {
                        maxHistoricTimelineHours = 168; //(=24 hours*7 days)
                        try
                        {
                            EventLog.WriteEntry("WelreRelInvocationService", string.Format("Could not parse maxHistoricTimelineHours value in settings. Default settings for the service will be used. MaxHistoricTimelineHours is set to {0}.", maxHistoricTimelineHours.ToString(CultureInfo.InvariantCulture)), EventLogEntryType.Warning);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                        }
                    }

                    // Log retention is read only when the section exists; otherwise the field
                    // keeps 168.
                    _logHours = GetLogHourSetting(settings);
                }
                else
                {
                    try
                    {
                        EventLog.WriteEntry("WelreRelInvocationService", "This service has configuration settings stored in the configuration file but no matching section could be found. Default settings for the service will be used.", EventLogEntryType.Warning);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                    }
                }


                LoadPlugins();

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // Runs once, before the timers start and before the first pass forces a
                    // recalculation.
                    evtAccess.PurgePrecalculatedDeviceEvents();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The device event and data source instances passed here come from the shared
                    // business instance holders, not from the locals above. Only deviceAccess is
                    // shared with the loop.
                    SetupExternalEventMonitoring(deviceAccess, InvocationBusinessInstances.DeviceEvent, DataCollectionBusinessInstances.DataSource, DataCollectionBusinessInstances.DataSourceValue);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The timers start last, after plugins and external monitoring exist. The
                // maintenance timer fires almost at once (1 ms) and the license timer after 20 s,
                // both on thread pool threads that contend with this loop for the global padlock.
                SetupTimers();

                // The stop flag is checked only between passes, so a long recalc or event stack
                // finishes before the loop exits.
                while (!_serviceIsStopping)
                {
                    #region First loop handling

                    //Evaluate first loop
                    HandleFirstLoop(firstLoop, evtAccess);

                    #endregion

                    #region Loop counter handling

                    // When loopCounter reaches Int32.MaxValue it resets to 0 before the increment
                    // at the end of the pass, so the ++ never overflows. Landing on 0 also
                    // triggers a power consumption store.
                    if (loopCounter > (Int32.MaxValue - 1))
                        loopCounter = 0;

                    #endregion

                    #region Postpone/skip handling

                    // Postponement comes from two sources: a client setting
                    // LockHelper.InvocationPostponed, or a data source value save in progress.
                    // While either holds, the pass only writes its one-time debug note, increments
                    // the counter, calls the plugin hook and sleeps.
                    if (!LockHelper.InvocationPostponed && !StaticStore.DataSourceValuesSaving)
                    {
                        //Reset postpone "signalization booleans" set
                        invocationPausePriorSignalized = false;

                        if (skipInvocationSignalized)
                        {
                            skipInvocationSignalized = false;
                            if (LogHelper.DebugLogging)
                            {
                                // ReSharper disable HeuristicUnreachableCode
                                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, string.Format("Invocation has been resumed by the client."));
                                // ReSharper restore HeuristicUnreachableCode
                            }
                        }

                        //Perform power consumption storage
                        if (PowerConsumptionStorageOperationNeeded(loopCounter))
                            StorePowerConsumption();

                        // Either flag means devices or the license key changed. Both are cleared
                        // under the lock before the license check, so a change made during the
                        // check raises them again for the next pass.
                        if (StaticStore.DevicesJustRefreshedFromStore || StaticStore.LicenseKeyJustSavedToStore)
                        {
                            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                            lock (LockHelper.GlobalPadlock)
                            {
                                StaticStore.DevicesJustRefreshedFromStore = false;
                                StaticStore.LicenseKeyJustSavedToStore = false;
                                CheckLicenseAndAdjustDevices(ref settingAccess, ref deviceAccess);
                            }
                            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                        }

                        #region Recalc needed

                        // The recalc check runs before any event work, so a due recalc (always due
                        // on the first pass) completes before the event stack is pulled.
                        if (RecalcOfDeviceEventsNeeded(ref evtAccess, ref stateAccess))
                        {
                            RecalcDeviceEvents(ref evtAccess, ref stateAccess, ref deviceAccess, ref precalcLimitHours, maxHistoricTimelineHours);
                        } //End recalc needed

                        #endregion

                        #region Actions Requested in Plugin processing

                        // A pending plugin action request takes the whole pass. External events,
                        // the execution queue and the event stack all wait for a pass with no
                        // request.
                        if (ActionRequestorEvents.ActionRequested())
                        {
                            ActionRequestorEvents.HandleActionRequested();
                        }
                        else
                        #endregion
                        {

                            #region External Event Handling

                            // External events are handled before the execution queue count is read
                            // in this pass.
                            bool externalEventProcessingRequired = CheckIfExternalEventsRequiresProcessing();
                            if (externalEventProcessingRequired)
                            {
                                ProcessExternalEvents();
                            }

                            #endregion

                            #region Execution process

                            int executionQueueCount;
                            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                            // Only the count is read under the dedicated queue lock. The dequeue
                            // below takes the global padlock instead, and at most one queued item
                            // is executed per pass.
                            lock (LockHelper.ExecutionQueuePadLock)
                            {
                                executionQueueCount = ExecutionQueue.Count;
                            }
                            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");

                            if (executionQueueCount > 0)
                            {
                                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                                lock (LockHelper.GlobalPadlock)
                                {
                                    execAccess.DequeueAndExecuteSingle(ref deviceAccess);
                                }
                                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                            }

                            #endregion

                            #region Check next run time and perform new event stack if time has come

                            // Auto sync and the event stack run only when the queue was empty at
                            // the count. Queued executions therefore drain one per pass, a sleep
                            // interval apart, before new events are pulled.
                            if (executionQueueCount == 0)
                            {
                                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                                lock (LockHelper.GlobalPadlock)
                                {
                                    // Rechecked under the lock. If a recalc is due, the pull is
                                    // skipped and the next pass recalculates first.
                                    if (!RecalcOfDeviceEventsNeeded(ref evtAccess, ref stateAccess))
                                    {
                                        DateTime nowTime = DateTime.Now;
                                        // A due auto sync takes this pass in place of the event
                                        // stack pull. AutoSynchronizeDevices treats
                                        // DateTime.MinValue as its startup case.
                                        if (IntraCommunicationStore.GetNextAutoSyncOccasion().CompareTo(nowTime) < 0)
                                        {
                                            AutoSynchronizeDevices();
                                        }
                                        else
                                        {
                                            bool syncFromScheduleNeeded = evtAccess.PullAndExecuteEventStackV2(
                                                    ref deviceAccess,
                                                    ref deviceTypeAccess,
                                                    ref deviceModeAccess,
                                                    ref deviceActionAccess,
                                                    ref invocationEngine,
                                                    ref scenarioAccess,
                                                    ref stateAccess,
                                                    ref scenariosDevicesAccess,
                                                    ref scheduleAccess,
                                                    ref execAccess,
                                                    ref dataSourceAccess,
                                                    ref dataSourceValueAccess,
                                                    ref ruleSetEvaluationAccess,
                                                    ref entityRuleSetAccess
                                                    );

                                            // A false result sets the next recalc to now. That is
                                            // already in the past at the next pass's check, so the
                                            // next pass recalculates device events before pulling
                                            // again.
                                            if (!syncFromScheduleNeeded)
                                            {
                                                evtAccess.SetNextRecalcOccasion(DateTime.Now);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (LogHelper.DebugLogging)
                                        {
                                            LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, "Skipping PullAndExecuteEventStack due to recalc necessary.");
                                        }
                                    }

                                    #region Handle data source expiration notification
                                    // Expiration handling runs under the same lock after the pull
                                    // or the skip, including passes where a recalc is pending.
                                    HandleDataSourceExpirationNotification(ref evtAccess);
                                    #endregion
                                }
                                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                            }
                            #endregion
                        }
                        
                        #region First loop completed
                        // Reached only in the non-postponed branch, including passes that served a
                        // plugin action request.
                        SignalizeFirstLoopCompleted(ref firstLoop); 
                        #endregion
                    }
                    else
                    {
                        // The postpone note is logged once per postponement.
                        // skipInvocationSignalized then makes the next unpostponed pass log the
                        // resume.
                        if (!invocationPausePriorSignalized)
                        {
                            invocationPausePriorSignalized = true;
                            skipInvocationSignalized = true;
                            if (LogHelper.DebugLogging)
                            {
                                // ReSharper disable HeuristicUnreachableCode
                                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, string.Format("Invocation has been postponed by the client or a DataSourceValues saving operation. No more information about these types of events will be written to the log during this session."));
                                // ReSharper restore HeuristicUnreachableCode
                            }
                        }
                    }


                    #endregion

                    loopCounter++;

                    // The plugin loop hook runs on every pass, postponed or not, outside any lock
                    // taken here.
                    PluginHost.InvocationLoop.OnLoop();

                    //Let thread sleep for 1000 ms by default (if nothing else given in config)
                    Thread.Sleep(invocationThreadSleep);

                }//End while service is not being stopped
            }
            catch (ThreadAbortException ex1)
            {
                // If logging the abort itself fails, the original ThreadAbortException is thrown
                // from the inner catch; otherwise throw rethrows it unchanged.
                try
                {
                    LogHelper.Logger.LogWarning(LogCategoryInvocationSvcShutdown, string.Format("Thread aborted. Exception: {0}", LogHelper.BuildExceptionString(ex1)));
                }
                catch
                {
                    throw ex1;
                }
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged as fatal and written to the event log, then
                // rethrown. This ends the worker thread, and the outer loop is not resumed.
                try
                {
                    LogHelper.Logger.LogFatal(LogCategoryInvocationSvcShutdown, string.Format("Main Thread Error. Exception: {0}", LogHelper.BuildExceptionString(ex)));
                }
                catch
                {
                    throw ex;
                }
                try
                {
                    EventLog.WriteEntry("WelreRelInvocationService", string.Format("Error processing device events. Exception: {0}", LogHelper.BuildExceptionString(ex)), EventLogEntryType.Error);
                }
                catch (Exception ex2)
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcShutdown, ex2);
                }
                throw;
            }
            // Reached only when the loop ends because _serviceIsStopping was set.
            LogHelper.Logger.LogStatus(LogCategoryInvocationSvcShutdown, "Service shut down gracefully");
        }

        private static void StorePowerConsumption()
        {
            LogHelper.Logger.LogStatus(LogCategoryInvocationSvcExecution, "Storing power consumption data");

            // Runs on the worker thread without taking the global padlock, and builds a fresh
            // calculator over the shared consumption tracker on every call.
            ConsumptionCalculator consumptionCalculator = new ConsumptionCalculator(new DevicePowerConsumptionDataAccess(), InvocationBusinessInstances.ConsumptionTracker);
            consumptionCalculator.ProcessAndStoreTrackedConsumptionEvents(); //Store tracked consumption level changes and cleanup consumption tracker

            LogHelper.Logger.LogStatus(LogCategoryInvocationSvcExecution, "Power consumption data stored");
        }

        /// <summary>
        /// Power consumption is stored once every 72,000 loop cycles.
        /// </summary>
        private static bool PowerConsumptionStorageOperationNeeded(int loopCount)
        {
            // A counter of 0, 72,000, 144,000 and so on triggers a store. With the default 1000 ms
            // sleep, 72,000 passes take at least 72,000 s, about 20 hours, plus the work time of
            // each pass.
            return loopCount % 72000 == 0;
        }

        private static int GetLogHourSetting(XmlNode settings)
        {
            //Read setting or set stream hours to 7 days (ntimes 24 hours), i.e. 168
            int logHours = 168;
            // The value is in hours. Missing or non-integer values fall back to 168, overwriting
            // the 0 that TryParse leaves on failure. A parsed 24 makes maintenance delete log
            // entries older than a day.
            string logStorageLimitHoursStr = settings.GetValue("logStorageLimitHours");
            bool parseResult = false;

            if (logStorageLimitHoursStr != null)
                parseResult = Int32.TryParse(logStorageLimitHoursStr, out logHours);

            if (logStorageLimitHoursStr == null || !parseResult)
            {
                logHours = 168;
                try
                {
                    EventLog.WriteEntry("WelreRelInvocationService", string.Format("Could not parse logStorageLimitHours value in settings. Default settings for the service will be used. Thread clear log entries older than {0} hours.", logHours), EventLogEntryType.Warning);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError(LogCategoryInvocationSvcStartup, ex);
                }
            }
            return logHours;
        }

        private static void SetupTimers()
        {
            //License
            SetupLicenseCheckTimer();
            //Maintenance
            SetupMaintenanceTimer();
            //Heartbeat
            SetupHeartbeatTimer();
        }

        private static void SetupHeartbeatTimer()
        {
        }

        private static void SetupLicenseCheckTimer()
        {
            // The license timer is created only on Windows. Elsewhere no periodic license check
            // runs and _licenseCheckTimer stays null.
            if (EnvironmentHelper.IsWindowsPlatform)
            {
                // A one-shot first check runs 20 s after startup. The handler then sets a new
                // random interval of 8 to 167 hours and restarts the timer, so checks never
                // overlap.
                _licenseCheckTimer = new Timer { AutoReset = false, Interval = 20000 };
                _licenseCheckTimer.Elapsed += delegate
                {
                    SystemSettingEntity settingAccess = BusinessInstances.SystemSetting;
                    DeviceEntity deviceAccess = BusinessInstances.Device;
                    // The whole check runs under the global padlock, so the worker loop waits at
                    // its next lock until the check is done.
                    lock (LockHelper.GlobalPadlock)
                    {
                        _licenseCheckTimer.Enabled = false;
                        CheckLicenseStatus(ref settingAccess, ref deviceAccess);
                        _licenseCheckTimer.Interval = GetSuggestedMsToNextLicenseCheck();
                        _licenseCheckTimer.Start();
                    }
                };
                _licenseCheckTimer.Start();
            }
        }

        private static void SetupMaintenanceTimer()
        {
            // Each run does all maintenance steps under the global padlock on a thread pool
            // thread. The first run comes about 1 ms after setup, while the loop is starting.
            _maintenanceTimer = new Timer { AutoReset = false, Interval = 1 };
            _maintenanceTimer.Elapsed += delegate
                                             {
                                                 LogHelper.Logger.LogStatus(LogCategoryInvocationSvcExecution,
                                                                            "Initiating maintenance");
                                                 lock (LockHelper.GlobalPadlock)
                                                 {
                                                     DeviceEventEntity evtAccess = new DeviceEventEntity();
                                                     EntityLogEntryEntity logAccess  = BusinessInstances.EntityLogEntry;

                                                     //Cleanup events
                                                     evtAccess.DeleteExpiredHistoricEvents();

                                                     //Cleanup log
                                                     logAccess.DeleteLogEntriesOlderThan(DateTime.Now.AddHours(-_logHours));

                                                     //Shrink database
                                                     LogHelper.Logger.LogStatus(LogCategoryInvocationSvcExecution,
                                                                                "Shrinking DB");
                                                     MaintenanceAccess maintenanceAccess = new MaintenanceAccess();
                                                     maintenanceAccess.Shrink();

                                                     // The disabled device count is only reported here;
                                                     // no devices are changed.
                                                     if (StaticStore.DisabledByServer > 0)
                                                     {
                                                         LogHelper.Logger.LogStatus("BusinessAccess - Licensing", string.Format("{0} devices currently disabled by server due to missing license.", StaticStore.DisabledByServer));
                                                     }
                                                 }
                                                 // The one-shot first run (1 ms interval) switches the
                                                 // timer to repeat every 8 minutes.
                                                 if (!_maintenanceTimer.AutoReset && Convert.ToInt64(_maintenanceTimer.Interval) == 1)
                                                 {
                                                     _maintenanceTimer.Interval = 480000; //8 minutes
                                                     _maintenanceTimer.AutoReset = true;
                                                     _maintenanceTimer.Enabled = true;
                                                 }
                                                 LogHelper.Logger.LogStatus(LogCategoryInvocationSvcExecution,
                                                                            "Maintenance completed");
                                             };
            _maintenanceTimer.Start();
        }


        private static void ProcessExternalEvents()
        {
            _queueProcessor.ProcessQueue();
        }

        private static bool CheckIfExternalEventsRequiresProcessing()
        {
            return _queueProcessor.QueueRequiresProcessing;
        }

        private static void AutoSynchronizeDevices()
        {
            // DateTime.MinValue marks the first auto sync pass, where the startup setting decides
            // whether to sync right away. Later passes use AutoSyncEnabled instead.
            if (IntraCommunicationStore.GetNextAutoSyncOccasion().Equals(DateTime.MinValue))
            {
                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, "Auto Synchronization startup procedure in progress.");
                bool syncAtStartup = GetAutoSynchAtStartupEnabled();
                // interval defaults to 120 minutes and is read from settings only when syncing is
                // enabled. A disabled sync is therefore checked again 120 minutes later.
                int interval = 120;
                if (syncAtStartup)
                {
                    interval = GetAutoSynchInterval();
                    //run right away from start
                    DeviceEventEntity evtAccess = new DeviceEventEntity();
                    LogHelper.Logger.LogInfo(LogCategoryInvocationSvcExecution, "Auto Synchronization at startup commencing.");
                    evtAccess.SyncAutoSyncDevices();
                }
                else
                {
                    LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, "Auto Synchronization at startup disabled.");
                }

                //default setting
                if (interval < 1)
                    interval = 120; //if invalid interval value, set some valid

                // If AutoSyncIntervalMinutes is unset, it yields 0, which is replaced by 120, so
                // the next check is two hours away. A setting of 30 gives now+30 minutes.
                IntraCommunicationStore.SetNextAutoSyncOccasion(DateTime.Now.AddMinutes(interval));
                LogHelper.Logger.LogInfo(LogCategoryInvocationSvcExecution, string.Format("Next auto synchronization check is at {0}.", IntraCommunicationStore.GetNextAutoSyncOccasion()));
            }
            else
            {
                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, "Auto Synchronization threshold passed.");
                bool autoSyncEnabled = GetAutoSynchEnabled();
                int interval = 120;
                if (autoSyncEnabled)
                {
                    interval = GetAutoSynchInterval();
                    DeviceEventEntity evtAccess = new DeviceEventEntity();
                    LogHelper.Logger.LogInfo(LogCategoryInvocationSvcExecution, "Auto Synchronization commencing.");
                    evtAccess.SyncAutoSyncDevices();
                }
                else
                {
                    LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution, "Auto Synchronization disabled.");
                }

                //default setting
                if (interval < 1)
                    interval = 120; //if invalid interval value, set some valid

                IntraCommunicationStore.SetNextAutoSyncOccasion(DateTime.Now.AddMinutes(interval));
                LogHelper.Logger.LogInfo(LogCategoryInvocationSvcExecution, string.Format("Next auto synchronization check is at {0}.", IntraCommunicationStore.GetNextAutoSyncOccasion()));
            }
        }

        /// <summary>
        /// Called from the loop without a lock held. It takes the global padlock only around the
        /// recalc itself and sets the next occasion after releasing it.
        /// </summary>
        private static void RecalcDeviceEvents(ref DeviceEventEntity evtAccess, ref SystemStateEntity stateAccess, ref DeviceEntity deviceAccess, ref int precalcLimitHours, int maxHistoricTimelineHours)
        {
            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution,
                    string.Format("Initiating recalc of device events. Time for recalc limit was {0}.", evtAccess.GetNextRecalcOccasion(ref stateAccess)));
            }

            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            // The recalc may return null. In that case CheckAdjustAndSetRecalcOccasion schedules
            // from half of precalcLimitHours, capped at 8 hours when that is over 20.
            DateTime? nextRecommendedCalcOccasion;
            lock (LockHelper.GlobalPadlock)
            {
                //Find event time span from config settings
                DateTime dtBeforeTimeFrame = DateTime.Now.AddHours(-24);
                // The window runs from 24 h back to precalcLimitHours ahead. With 48 it covers
                // now−24h to now+48h.
                DateTime dtAfterTimeFrame = DateTime.Now.AddHours(precalcLimitHours);

                //If any entity rule sets exist (such as from power models), add maxHistoricTimelineHours as affected for recalculations as well
                if (RuleHelper.GetEntityRuleSetTypeCount() > 0)
                {
                    // When entity rule sets are present, the start moves back by
                    // maxHistoricTimelineHours more. With 168, the window starts at now−192h.
                    dtBeforeTimeFrame = dtBeforeTimeFrame.AddHours(-maxHistoricTimelineHours);
                }

                //Perform recalc
                nextRecommendedCalcOccasion = evtAccess.RecalcDeviceEvents(ref deviceAccess, dtBeforeTimeFrame, dtAfterTimeFrame, true);
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

            //Make sure regular recalcs occur as well - if no other events has been raised before end of precalculation time as set in config file
            CheckAdjustAndSetRecalcOccasion(ref evtAccess, ref precalcLimitHours, ref nextRecommendedCalcOccasion);

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug(LogCategoryInvocationSvcExecution,
                    string.Format("Recalc of device events completed. Next recommended recalc (if no adjustments has been committed) expires {0}.", nextRecommendedCalcOccasion));
            }
        }
    }
}
