/*
 * Runs the data collector as a Windows service that fires a self-pausing 10-second timer; each
 * tick may reset the data-source-value auto-increment counter on a cron schedule, checks watched
 * sources for changes and then collects from every applicable source. The service owns one static
 * timer, and each start builds a fresh DataCollectorServiceImplementation whose Elapsed handler
 * does the work. Constructing that implementation blocks until no upgrade scripts remain, loads
 * the reset schedule from the "DataSourceValueReinitSchedule" system setting (falling back to
 * 04:00 daily) and subscribes to setting saves so a changed schedule applies without a restart.
 * Counter resets and the upgrade check share LockHelper.GlobalPadlock.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using NCrontab;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using WelreRel.Server.BusinessAccess.Helpers;
using Timer = System.Timers.Timer;

namespace WelreRel.Server.WinSvcServiceHost
{
    public class DataCollectorService : ServiceBase
    {
        /// <summary>
        /// Static, so it is shared by every service instance in the process; it stays non-null from
        /// the first start until StopCollectorTimer closes it.
        /// </summary>
        private static Timer _collectorTimer;
        private DataCollectorServiceImplementation _serviceImplementation;

        private const string LogCategoryCollectorSvcStartup = "Data Collector Service - Startup";
        private const string LogCategoryCollectorSvcShutdown = "Data Collector Service - Shutdown";

        private const string LogCategoryCollectorSvcExecution = "Data Collector Service - Execution";

        private const string DefaultReinitCronSchedule = "0 4 * * *"; // every day at 4:00

        /// <summary>
        /// Held in a static field so FreeEventListeners can remove the same delegate instance that
        /// AssignEventListeners added.
        /// </summary>
        private static EventHandler<BusinessAccess.EntityStorageEventArgs<Common.Entities.SystemSetting>> _systemSettingSavedHandler;

        public DataCollectorService()
        {
           ServiceName = "WelreRelDataCollectorService";
        }

        protected override void OnStart(string[] args)
        {
            StartCollectorTimer();
        }

        protected override void OnStop()
        {
            StopCollectorTimer();
        }

        /// <summary>
        /// Elapsed runs on thread-pool threads, so the pool cap set here on non-Windows platforms
        /// bounds how many run at once; the 10-second interval never changes, so it also sets the
        /// gap between passes.
        /// </summary>
        public static Timer CreateCollectorTimer(DataCollectorServiceImplementation serviceImplementation)
        {
            if (!EnvironmentHelper.IsWindowsPlatform)
                ThreadPool.SetMaxThreads(30, 30);

            var timer = new Timer
                                {
                                    AutoReset = true,
                                    Interval = 10000 // first execution after 10 seconds
                                };

            timer.Elapsed += serviceImplementation.CollectorTimerOnElapsed;
            return timer;
        }

        /// <summary>
        /// The implementation is built first because its constructor does all the setup (and may
        /// wait for upgrades); a running timer is stopped and restarted so the next tick is a full
        /// interval away.
        /// </summary>
        private void StartCollectorTimer()
        {
            _serviceImplementation = new DataCollectorServiceImplementation();

            if (_collectorTimer == null)
                _collectorTimer = CreateCollectorTimer(_serviceImplementation);

            if (_collectorTimer.Enabled) 
                _collectorTimer.Stop();

            _collectorTimer.Start();
        }

        /// <summary>
        /// Close releases the timer; clearing both fields lets the next OnStart build a new timer
        /// and a new implementation.
        /// </summary>
        private void StopCollectorTimer()
        {
            LogHelper.Logger.LogStatus(LogCategoryCollectorSvcShutdown, "Service shut down requested");
            if (_collectorTimer == null) return;

            _collectorTimer.Close();
            _collectorTimer = null;
            _serviceImplementation = null; // destructor is not called immediately - therefore we set it to null explicitly
        }

        public class DataCollectorServiceImplementation
        {
            /// <summary>
            /// Each thread that runs collection code is switched to this culture, whatever the
            /// machine's own culture is.
            /// </summary>
            private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");


            /// <summary>
            /// Moment after which the next tick resets the counter; always computed by
            /// ScheduleNextReinit from the current cron schedule.
            /// </summary>
            private DateTime _nextReinit;
            private CrontabSchedule _reinitCronSchedule;
            private DataCollectorEngine _collectorEngine;

            /// <summary>
            /// Stays true until the first pass finishes without throwing, so each failed first pass
            /// writes the "first pull" event again on the next tick.
            /// </summary>
            private bool _firstElapsedTimer = true;

            /// <summary>
            /// Starts at construction time and is replaced by whatever the watcher engine returns,
            /// so each check covers only the time since the previous one.
            /// </summary>
            private DateTime _lastCheckpoint;


            public DataCollectorServiceImplementation()
            {
                Init();
            }

            /// <summary>
            /// Runs when the collector removes this object, which removes the settings-save
            /// subscription and logs the shutdown.
            /// </summary>
            ~DataCollectorServiceImplementation()
            {
                FreeEventListeners();
                LogHelper.Logger.LogStatus(LogCategoryCollectorSvcShutdown, "Service shut down gracefully");

            }

            /// <summary>
            /// Polls every 5 seconds until UpgradeHelper reports no upgrade scripts, logging the
            /// pause only once; the flag is read under GlobalPadlock so it is not read while
            /// another holder of that lock is working with it. Because Init calls this, OnStart
            /// does not return until the upgrade scripts are gone.
            /// </summary>
            private void WaitForUpgradeScriptsToExecute()
            {
                var logged = false;
                while (true)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    bool exists;
                    lock (LockHelper.GlobalPadlock)
                    {
                        exists = UpgradeHelper.UpgradeScriptsExists;
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                    if (exists)
                    {
                        if (!logged)
                        {
                            LogHelper.Logger.LogStatus(LogCategoryCollectorSvcStartup, "Upgrade scripts exists. Pausing Data Collector Service [CollectFromExternalSources].");
                            logged = true;
                        }
                        Thread.Sleep(5000);
                        continue;
                    }

                    return;
                }
            }

            private void ForceCulture()
            {
                Thread.CurrentThread.CurrentCulture = Culture;
                Thread.CurrentThread.CurrentUICulture = Culture;
            }

            /// <summary>
            /// Compared only when the timer ticks, so the reset actually runs on the first tick
            /// after the scheduled moment.
            /// </summary>
            private bool TimeForReinitialization
            {
                get
                {
                    if (DateTime.Now > _nextReinit)
                        return true;
                    return false;
                }
            }

            /// <summary>
            /// The default schedule is set first so a failed settings lookup still leaves a usable
            /// schedule. A stored setting goes through the same handler used for live changes, and
            /// the final call schedules the next reset again from the current time.
            /// </summary>
            private void InitCronSchedule()
            {
                _reinitCronSchedule = CrontabSchedule.Parse(DefaultReinitCronSchedule);    
                try
                {
                    var setting = BusinessInstances.SystemSetting.GetSystemSettingByName("DataSourceValueReinitSchedule");
                    if (setting != null)
                    {
                        HandleSavedSystemSettingReinitScheduleChanged(setting);
                    }
                }
                catch (Exception x)
                {
                    LogHelper.Logger.LogWarning(LogCategoryCollectorSvcStartup, string.Format("Failed to init cron schedule. Error: {0}", LogHelper.BuildExceptionString(x)));
                }
                ScheduleNextReinit(DateTime.Now);
            }


            /// <summary>
            /// The order matters: the culture is set before anything logs or parses, upgrades must
            /// finish before the settings are read, and the save listener is attached only once a
            /// schedule exists for it to replace.
            /// </summary>
            private void Init()
            {
                LogHelper.Logger.LogInfo(LogCategoryCollectorSvcStartup, string.Format("Service is starting up. Running as {0}.", Environment.UserName));
                ForceCulture();


                WaitForUpgradeScriptsToExecute();

                InitCronSchedule();

                _collectorEngine = DataCollectorEngine.Instance;
                AssignEventListeners();

                _lastCheckpoint = DateTime.Now;
            }

            /// <summary>
            /// The timer is disabled for the whole pass, so a slow pass never overlaps the next
            /// tick; re-enabling it restarts the 10-second count from the end of the pass.
            /// </summary>
            internal void CollectorTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)

            {
                var timer = sender as Timer;
                if (timer != null) 
                    timer.Enabled = false;

                try
                {
                    // Thread-pool threads do not keep the culture set in Init, so it is set again
                    // on every tick.
                    ForceCulture();

                    if (TimeForReinitialization)
                    {
                        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                        lock (LockHelper.GlobalPadlock)
                        {
                            // The time is taken before the reset, so the next run is counted from
                            // when this one began; e.g. with "0 4 * * *" and a tick at 04:00:05
                            // the next reset is 04:00 the following day.
                            var now = DateTime.Now;

                            var dataSourceValueBi = BusinessAccess.DataCollection.BusinessInstances.DataSourceValue;

                            dataSourceValueBi.ReinitializeAutoIncrementCounter();
                            ScheduleNextReinit(now);
                        }
                        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                    }

                    if (_firstElapsedTimer)
                    {
                        try
                        {
                            EventLog.WriteEntry("WelreRelDataCollectorService", "First pull from collector service is now executed.", EventLogEntryType.Information);
                        }
                        catch (Exception x)
                        {
                            LogHelper.Logger.LogError(LogCategoryCollectorSvcStartup, x);
                        }
                    }

                    if (_collectorEngine.FileSystemWatchersAllowed)
                    {
                        // The returned checkpoint becomes the starting point of the next check.
                        _lastCheckpoint = _collectorEngine.WatcherEngine.CheckForChangedDataSourcesAndHandleChanged(_lastCheckpoint);

                    }


                    _collectorEngine.CollectFromSourcesApplicableForCollection();

                    if (_firstElapsedTimer)
                        SignalizeFirstLoopCompleted();
                }
                finally
                {
                    // Re-enabled even when the pass throws, so collection continues on the next tick.
                    if (timer != null) 
                        timer.Enabled = true;
                }
            }

            /// <summary>
            /// Event log failures are only logged, and the flag is cleared anyway, so the
            /// first-pull messages appear once after a successful first pass.
            /// </summary>
            private void SignalizeFirstLoopCompleted()
            {
                try
                {
                    EventLog.WriteEntry("WelreRelDataCollectorService", "First pull from collector service has completed execution.", EventLogEntryType.Information);
                }
                catch (Exception x)
                {
                    LogHelper.Logger.LogError(LogCategoryCollectorSvcStartup, x);
                }

                _firstElapsedTimer = false;
            }

            private void FreeEventListeners()
            {
                if (_systemSettingSavedHandler != null) 
                    BusinessInstances.SystemSetting.EntitySaved -= _systemSettingSavedHandler;
            }
            private void AssignEventListeners()
            {
                if (_systemSettingSavedHandler == null) 
                    _systemSettingSavedHandler = OnSystemSettingSaved;

                BusinessInstances.SystemSetting.EntitySaved += _systemSettingSavedHandler;
            }

            /// <summary>
            /// NCrontab's GetNextOccurrence returns the first match after the given time; the
            /// default schedule is used if none has been parsed yet.
            /// </summary>
            private void ScheduleNextReinit(DateTime lastReinit)
            {
                var cron = _reinitCronSchedule ?? CrontabSchedule.Parse(DefaultReinitCronSchedule);
                _nextReinit = cron.GetNextOccurrence(lastReinit);
            }

            /// <summary>
            /// Only a save of the setting named exactly "DataSourceValueReinitSchedule"
            /// (case-sensitive) changes the schedule; saves of other settings are ignored.
            /// </summary>
            private void OnSystemSettingSaved(object sender, BusinessAccess.EntityStorageEventArgs<Common.Entities.SystemSetting> e)
            {
                if (e.Entity != null)
                {
                    var setting = e.Entity;

                    var isDataSourceValueReinitSetting = "DataSourceValueReinitSchedule".Equals(setting.Name);
                    if (isDataSourceValueReinitSetting)
                    {
                        HandleSavedSystemSettingReinitScheduleChanged(setting);
                    }
                }
            }

            private void HandleSavedSystemSettingReinitScheduleChanged(Common.Entities.SystemSetting setting)
            {
                LogHelper.Logger.LogInfo(LogCategoryCollectorSvcExecution, string.Format("Request for change of reinit schedule for data source values ({0}).", setting.Value == null ? "N/A" : setting.Value.ToString()));
                try
                {
                    if (setting.Value == null)
                        throw new NullReferenceException(string.Format("SystemSetting with ID {0}, name {1} had a null value.", setting.ID, setting.Name));
                    _reinitCronSchedule = CrontabSchedule.Parse(setting.Value.ToString());
                    ScheduleNextReinit(DateTime.Now);

                }
                catch (NullReferenceException x)
                {
                    LogHelper.Logger.LogWarning(LogCategoryCollectorSvcExecution, string.Format("Setting for reinit schedule has a null value. Defaulting to {0}. Error: {1}", DefaultReinitCronSchedule, LogHelper.BuildExceptionString(x)));
                    // fail-safe to revert - can always default to DefaultReinitCronSchedule!
                    _reinitCronSchedule = CrontabSchedule.Parse(DefaultReinitCronSchedule);
                    ScheduleNextReinit(DateTime.Now);
                }
                catch (CrontabException x)
                {
                    LogHelper.Logger.LogWarning(LogCategoryCollectorSvcExecution, string.Format("Failed to parse crontab schedule. Attempting to parse {0}. Defaulting to {1}. Error: {2}", setting.Value, DefaultReinitCronSchedule, LogHelper.BuildExceptionString(x)));
                    // fail-safe to revert - can always default to DefaultReinitCronSchedule!
                    _reinitCronSchedule = CrontabSchedule.Parse(DefaultReinitCronSchedule);
                    ScheduleNextReinit(DateTime.Now);

                }
            }
        }



    }
}
