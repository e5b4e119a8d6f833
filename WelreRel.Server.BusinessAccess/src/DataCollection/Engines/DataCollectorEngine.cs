using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Server.BusinessAccess.DataCollection.Factories;
using WelreRel.Server.BusinessAccess.Helpers;
using EntityLogAccess = WelreRel.Server.BusinessAccess.LogAccess.EntityLogEntryEntity;

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
    /// <summary>
    /// Class that provides actions for collection from different types of <see cref="DataSource">data sources</see>.
    /// </summary>
    public sealed class DataCollectorEngine
    {
        /// <summary>
        /// Watcher engine
        /// </summary>
        private readonly FileSystemWatcherEngine _watcherEngine;

        /// <summary>
        /// Determines if file system watchers are allowed to initialize their listeners (<c>null</c> = not yet checked).
        /// </summary>
        private bool? _fileSystemWatchersAllowed;

        /// <summary>
        /// Represents a container for entities used by collector.
        /// </summary>
        private class CollectorContainer
        {
            /// <summary>
            /// Represents a data source that should initiate collection.
            /// </summary>
            public DataSource DataSource;

            /// <summary>
            /// Represents a data source entity object instance that has reference to database where data was collected and where information about collection will be stored.
            /// </summary>
            public DataSourceAccess.DataSourceEntity DataSourceAccess;

            /// <summary>
            /// Represents a data source value entity object instance that has reference to database where data was collected.
            /// </summary>
            public DataSourceAccess.DataSourceValueEntity DataSourceValueAccess;

            /// <summary>
            /// Represents a entity log entry object instance that has reference to where log entries will be stored in the database.
            /// </summary>
            public EntityLogAccess EntityLogAccess;
        }

        /// <summary>
        /// Gets the file system watcher engine that manages watchers for all data sources.
        /// </summary>
        /// <value>The watcher engine.</value>
        public FileSystemWatcherEngine WatcherEngine { get { return _watcherEngine; } }

        #region "Singleton stuff"

        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static DataCollectorEngine _instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCollectorEngine"/> class.
        /// </summary>
        private DataCollectorEngine()
        {
            // Initializing _watcherEngine field here to prevent all datacollector instance methods from running if FileSystemWatchers cannot be initialized (Wasn't possible via field to pass instance to factory factory method).
            if (FileSystemWatchersAllowed)
            {
                // Logged around the lock so lock waits can be traced. When reached through
                // Instance the lock is already held on this thread; .NET monitors are re-entrant,
                // so the nested lock does not block.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The watcher engine receives this instance before construction finishes. When
                    // watchers are not allowed, the engine stays null, and WatcherEngine returns
                    // null.
                    _watcherEngine = new FileSystemWatcherEngine(this);
                    _watcherEngine.InitializeFileSystemWatchers();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static DataCollectorEngine Instance
        {
            get
            {
                lock (LockHelper.GlobalPadlock)
                {
                    // Lazy creation under the global lock, so concurrent first callers all get one
                    // instance and the constructor runs only once.
                    return _instance ?? (_instance = new DataCollectorEngine());
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets value indicating if file system watchers are allowed. Configured in config file.
        /// </summary>
        public bool FileSystemWatchersAllowed
        {
            get
            {
                try
                {
                    // The setting is read once and then cached for the lifetime of the instance,
                    // so configuration changes need a restart to take effect.
                    if (!_fileSystemWatchersAllowed.HasValue)
                    {
                        XmlNode businessLayerNode = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
                        // Every path that cannot produce an explicit parsable "true" ends in
                        // false, so watchers are on only when configured so.
                        if (businessLayerNode == null)
                        {
                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - FileSystemWatcher", "Setting section missing for business layer. Setting for file system watchers allowed could not be found in configuration file. File system watchers are off.");
                            _fileSystemWatchersAllowed = false;
                        }
                        else
                        {
                            if (businessLayerNode.GetValue("fileSystemWatchersAllowed") != null)
                            {
                                string fsw = businessLayerNode.GetValue("fileSystemWatchersAllowed");
                                if (!string.IsNullOrEmpty(fsw))
                                {
                                    bool parsed;
                                    // A value that does not parse, such as "yes" or "1", counts
                                    // the same as "false".
                                    if (bool.TryParse(fsw, out parsed) && parsed)
                                    {
                                        _fileSystemWatchersAllowed = true;
                                    }
                                    else
                                    {
                                        LogHelper.Logger.LogWarning("BusinessAccessDataCollection - FileSystemWatcher", "File system watchers turned off.");
                                        _fileSystemWatchersAllowed = false;
                                    }
                                }
                                else
                                {
                                    LogHelper.Logger.LogWarning("BusinessAccessDataCollection - FileSystemWatcher", "File system watchers turned off.");
                                    _fileSystemWatchersAllowed = false;
                                }
                            }
                            else
                            {
                                LogHelper.Logger.LogWarning("BusinessAccessDataCollection - FileSystemWatcher", "File system watchers turned off due to missing config.");
                                _fileSystemWatchersAllowed = false;
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure while reading configuration is swallowed and turns watchers off,
                    // so the Value read below always has a value.
                    LogHelper.Logger.LogWarning("BusinessAccessDataCollection - FileSystemWatcher", "Failed to read configuration for file system watchers allowed. File system watchers will be turned off.");
                    _fileSystemWatchersAllowed = false;
                }
                return _fileSystemWatchersAllowed.Value;
            }
        }

        /// <summary>
        /// Collects data from sources that seem to be targeted for collection (expired next run).
        /// Source collection initiation (collections) are threaded.
        /// </summary>
        public void CollectFromSourcesApplicableForCollection()
        {
            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", "Initiating collection.");
            }

            // These access objects are shared by every work item queued in this pass, not created
            // per data source.
            DataSourceAccess.DataSourceEntity dataSourceAccess = BusinessInstances.DataSource;
            DataSourceAccess.DataSourceValueEntity dataSourceValueAccess = BusinessInstances.DataSourceValue;
            EntityLogAccess entityLogAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;

            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            // Selecting sources and queueing them happens under the global lock. The queued
            // collections themselves run later on pool threads and take the lock again only around
            // their saves.
            lock (LockHelper.GlobalPadlock)
            {
                // Method that retrieves data sources that are targeted for collection and who has a next run time expiring.
                DataSource[] dataSourcesApplicableForCollection = GetDataSourcesApplicableForCollection(dataSourceAccess);

                // Log amount of collectable data sources!
                if (dataSourcesApplicableForCollection != null && dataSourcesApplicableForCollection.Length > 0)
                {
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", string.Format("Found {0} DataSources applicable for collection.", dataSourcesApplicableForCollection.Length));
                    }
                }
                else
                {
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", "No DataSources targetted for collection.");
                    }
                }

                // Let's collect!
                if (dataSourcesApplicableForCollection != null && dataSourcesApplicableForCollection.Length > 0)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "CollectorPadLock");
                    // Each data source gets its own container. The loop variable is not captured
                    // by a closure, so every work item sees its own source.
                    for (int i = 0; i < dataSourcesApplicableForCollection.Length; i++)
                    {
                        // Creating a container for current datasource specified in loop that can be used by both current thread and ThreadPool thread.
                        var collectorContainer = new CollectorContainer {DataSource = dataSourcesApplicableForCollection[i], DataSourceAccess = dataSourceAccess, DataSourceValueAccess = dataSourceValueAccess, EntityLogAccess = entityLogAccess};
                        WaitCallback wc = CollectByContainer;
                        // Queueing returns immediately. This method does not wait for any
                        // collection to finish, and failures are only logged inside
                        // CollectByContainer.
                        ThreadPool.QueueUserWorkItem(wc, collectorContainer);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "CollectorPadLock");
                }
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Gets the data sources applicable for collection. Not all data sources will be picked. 
        /// </summary>
        /// <returns>Array of <see cref="DataSource"/>.</returns>
        private DataSource[] GetDataSourcesApplicableForCollection(DataSourceAccess.DataSourceEntity srcAccess)
        {
            // Get data sources that are targeted for collection: date now expired source next run.
            DataSource[] dataSourcesApplicableForCollection = srcAccess.GetDataSources(false);

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", string.Format("Found {0} DataSources in total.", dataSourcesApplicableForCollection == null ? 0 : dataSourcesApplicableForCollection.Length));
            }
            
            // A source is kept only when all of these hold: it is not event-driven, storing values
            // is allowed now, no file system watcher handles it, and either it has no NextRun or
            // now is strictly after NextRun. A null NextRun means the source is due immediately.
            dataSourcesApplicableForCollection = dataSourcesApplicableForCollection.Where(s => CanUseCollectorForDataSource(s) && s.AllowedToStoreValuesAt(DateTime.Now) && DataSourceCanOnlyBeCollectedAtSpecifiedIntervals(s) &&(s.NextRun.HasValue ? DateTime.Now.CompareTo(s.NextRun) > 0 : true)).ToArray();
            return dataSourcesApplicableForCollection;
        }

        /// <summary>
        /// Determines whether a data source ca only be collected from a specific interval and not be watched by file system watcher.
        /// </summary>
        /// <param name="dataSource">The data source.</param>
        /// <returns><c>true</c> if collector can be used; otherwise, <c>false</c>.</returns>
        private bool DataSourceCanOnlyBeCollectedAtSpecifiedIntervals(DataSource dataSource)
        {
            // True when watchers are off, or when no watcher is registered for this source.
            // Watched sources are then collected only through their watcher and never by polling.
            return !FileSystemWatchersAllowed || (FileSystemWatchersAllowed && !WatcherEngine.HasFileSystemWatcher(dataSource));
        }

        /// <summary>
        /// Collects one data source value using current thread and synchronously.
        /// </summary>
        /// <param name="ds">The data source.</param>
        public void Collect(DataSource ds)
        {
            // Unlike the pooled path, this uses fresh access objects and runs synchronously on the
            // calling thread.
            var srcAccess = new DataSourceAccess.DataSourceEntity();
            var valueAccess = new DataSourceAccess.DataSourceValueEntity();
            EntityLogAccess logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;

            var container = new CollectorContainer { DataSource = ds, DataSourceAccess = srcAccess, DataSourceValueAccess = valueAccess, EntityLogAccess = logAccess };
            CollectByContainer(container);
        }

        /// <summary>
        /// Determines whether a collector can be used for data source.
        /// </summary>
        /// <param name="ds">The data source.</param>
        /// <returns><c>true</c> if collector can be used; otherwise, <c>false</c>.</returns>
        private bool CanUseCollectorForDataSource(DataSource ds)
        {
            // Event-driven and common sources get values pushed in from events, so they are never
            // polled by a collector.
            return ds.SourceType != DataSourceType.TelldusSensorEvent &&
                   ds.SourceType != DataSourceType.TelldusDeviceEvent &&
                   ds.SourceType != DataSourceType.TelldusRawEvent &&
                   ds.SourceType != DataSourceType.ValueInjected;
        }

        /// <summary>
        /// Method that does a collect by a data source container.
        /// </summary>
        /// <param name="obj">The container that relates to a data source.</param>
        private void CollectByContainer(object obj)
        {
            // Captured before collection starts, so Time sources compute their next run from
            // the initiation time and not from when the collection ended.
            DateTime rightNow = DateTime.Now;
            var container = (CollectorContainer)obj;

            EntityLogAccess entityLogAccess = container.EntityLogAccess;
            DataSourceAccess.DataSourceValueEntity dataSourceValueAccess = container.DataSourceValueAccess;
            DataSourceAccess.DataSourceEntity dataSourceAccess = container.DataSourceAccess;
            DataSource ds = container.DataSource;

            try
            {
                // Log collect initiation
                if (entityLogAccess == null) 
                    entityLogAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;

                // The initiation entry is saved before collecting, so a failed collection still
                // leaves a trace in the entity log.
                var entry = new EntityLogEntry {EntityID = ds.ID, Date = DateTime.Now, EntityType = ds.GetType().Name, Operation = "CollectionInitiated", OperationRelatedID = null, AdditionalInfo = string.Format("Collection from data source with id {0}, name {1} has been initiated.", ds.ID, ds.Name ?? "N/A")};
                entityLogAccess.SaveEntityLogEntry(entry);

                // Collection time! Get values from data source - start by creating a collector for collect
                AbstractCollector collector = CollectorFactory.CreateCollector(ds);
                // Start collect.
                if (collector.Collect())
                {
                    // Dirty way to replace parameter that has been sent by value to function.
                    ds = HandleSuccessfullCollection(entityLogAccess, rightNow, ds, dataSourceValueAccess, collector,
                                                     ref dataSourceAccess);
                }
                else
                {
                    // A false return from Collect is a normal failure. Exceptions take the catch
                    // path below, which sets status Exception instead of Failure.
                    HandleUnsuccessfullCollection(dataSourceValueAccess, entityLogAccess, rightNow, ds, dataSourceAccess);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", string.Format("Failed to collect data for data source with id {0} and name {1}. Exception: {2}", ds.ID, ds.Name ?? "N/A", LogHelper.BuildExceptionString(ex)));

                if (entityLogAccess != null)
                {
                    var entry = new EntityLogEntry { EntityID = ds.ID, Date = DateTime.Now, EntityType = ds.GetType().Name, Operation = "CollectionFailed", OperationRelatedID = null, AdditionalInfo = ex.Message };

                    // A source without polling configuration cannot be rescheduled, so the problem
                    // is only logged and nothing more is saved for it.
                    if (ds.Polling == null)
                    {
                        LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", string.Format("DataSource with id {0} does not contain polling configuration.", ds.ID));
                        return;
                    }

                    DataSourcePollingConfiguration polling = ds.Polling;

                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    lock (LockHelper.GlobalPadlock)
                    {
                        if (polling.Value.HasValue && polling.Type != DataSourcePollScheduleType.Manual)
                        {
                            if (polling.Type == DataSourcePollScheduleType.Interval)
                            {
                                // Interval sources are rescheduled relative to the current time,
                                // so any time spent collecting delays the next run.
                                ds.NextRun = DateTime.Now.Add(polling.Value.Value);
                            }
                            else if (polling.Type == DataSourcePollScheduleType.Time)
                            {
                                ds.NextRun = GetNextRunDate(rightNow, polling.Value.Value, polling.Rate.HasValue ? polling.Rate.Value : new TimeSpan());
                            }
                            // Status and run times are saved only for non-manual sources that have
                            // a poll value. Otherwise only the log entry below is written.
                            ds.Status = DataSourceStatus.Exception;
                            ds.LastRun = DateTime.Now;
                            dataSourceAccess.SaveDataSourceNextRunAndStatus(ds, ds.LastRun, ds.NextRun, ds.Status);
                        }

                        // Save log after updated ds
                        entityLogAccess.SaveEntityLogEntry(entry);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Handles the successfull collection.
        /// </summary>
        /// <param name="entityLogAccess">The entity log access.</param>
        /// <param name="initiated">The datetime when collection was initiated.</param>
        /// <param name="dataSource">The data source.</param>
        /// <param name="dataSourceValueAccess">The data source value access.</param>
        /// <param name="collector">The collector.</param>
        /// <param name="dataSourceAccess">The data source access.</param>
        /// <returns>Data source as changed during collection.</returns>
        private DataSource HandleSuccessfullCollection(EntityLogAccess entityLogAccess, DateTime initiated,
                                                       DataSource dataSource,
                                                       DataSourceAccess.DataSourceValueEntity dataSourceValueAccess,
                                                       Collectors.AbstractCollector collector,
                                                       ref DataSourceAccess.DataSourceEntity dataSourceAccess)
        {
            // Values are taken before the lock. The log text counts every collected value,
            // including ones SaveValues later skips as already stored.
            DataSourceValue[] collected = collector.GetCollectedValues();
            var log = new EntityLogEntry { EntityID = dataSource.ID, Date = DateTime.Now, EntityType = dataSource.GetType().Name, Operation = "CollectionComplete", OperationRelatedID = null, AdditionalInfo = string.Format("Collection from data source with id {0}, name {1} was successfull. {2} value(dataSource) collected.", dataSource.ID, dataSource.Name ?? "N/A", collected.Length) };

            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                // Values are stored before the source's status and NextRun, so a source is never
                // marked successful ahead of its values.
                SaveValues(ref dataSourceAccess, ref dataSourceValueAccess, ref dataSource, ref collected);

                if (dataSource.Polling == null)
                    throw new EntityDataException("DataSource does not contain polling configuration.");

                DataSourcePollingConfiguration polling = dataSource.Polling;

                // Sources with a poll value that are not Manual get a new NextRun. Manual sources
                // only get status and LastRun, and keep their NextRun unchanged.
                if (polling.Value.HasValue && polling.Type != DataSourcePollScheduleType.Manual)
                {
                    if (polling.Type == DataSourcePollScheduleType.Interval)
                    {
                        dataSource.NextRun = DateTime.Now.Add(polling.Value.Value);
                    }
                    else if (polling.Type == DataSourcePollScheduleType.Time)
                    {
                        // Uses the initiation time so a slow collection does not push the schedule
                        // into the following slot.
                        dataSource.NextRun = GetNextRunDate(initiated, polling.Value.Value, polling.Rate.HasValue ? polling.Rate.Value : new TimeSpan());
                    }
                    dataSource.Status = DataSourceStatus.Success;
                    dataSource.LastRun = DateTime.Now;
                    dataSourceAccess.SaveDataSource(dataSource);
                }
                else if (polling.Type == DataSourcePollScheduleType.Manual)
                {
                    dataSource.Status = DataSourceStatus.Success;
                    dataSource.LastRun = DateTime.Now;
                    dataSourceAccess.SaveDataSource(dataSource);
                }

                // Save log after updated ds
                entityLogAccess.SaveEntityLogEntry(log);
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

            // Deletion happens outside the global lock and only after values and status are saved,
            // so a failed save leaves the source file in place.
            if (collector.DeleteSourceDocumentWhenCollected)
            {
                if (collector.Address.IsFile)
                {
                    // Delete source file after successfull collection
                    if (dataSource.Impersonation != null && dataSource.Impersonation.Enabled)
                    {
                        ImpersonationConfiguration impCnf = dataSource.Impersonation;
                        // The delete runs under the configured account. A file that access, when
                        // removed by others, may otherwise deny to the service account.
                        using (new Impersonator(impCnf.User, impCnf.Domain, impCnf.Password))
                        {
                            File.Delete(collector.Address.LocalPath);
                        }
                    }
                    else
                    {
                        // Assume current thread name is what we want because impersonator has not been set
                        File.Delete(collector.Address.LocalPath);
                    }
                }
            }
            return dataSource;
        }

        /// <summary>
        /// Handles the unsuccessfull collection.
        /// </summary>
        /// <param name="dataSourceValueAccess">The data source value access.</param>
        /// <param name="entityLogAccess">The entity log access.</param>
        /// <param name="initiated">The datetime when collection was initiated.</param>
        /// <param name="dataSource">The data source.</param>
        /// <param name="dataSourceAccess">The data source access.</param>
        private static void HandleUnsuccessfullCollection(DataSourceAccess.DataSourceValueEntity dataSourceValueAccess,
                                                   EntityLogAccess entityLogAccess, DateTime initiated, DataSource dataSource,
                                                   DataSourceAccess.DataSourceEntity dataSourceAccess)
        {
            // The log entry is built before the failure value is created, but it is saved only
            // after the source is updated.
            var logEntry = new EntityLogEntry {EntityID = dataSource.ID, Date = DateTime.Now, EntityType = dataSource.GetType().Name, Operation = "CollectionFailed", OperationRelatedID = null, AdditionalInfo = string.Format("Collection from data source with id {0}, name {1} was unsuccessfull.", dataSource.ID, dataSource.Name ?? "N/A")};

            DataSourceValue failureValue;
            lock (LockHelper.GlobalPadlock)
            {
                // A failure value is written only when one is configured and the source has never
                // stored any value, so existing history never gets a failure value added to it.
                if (!string.IsNullOrEmpty(dataSource.FailureValue) && !dataSourceAccess.HasCollectedAtLeastOneValue(dataSource.ID, ref dataSourceValueAccess))
                {
                    dataSourceAccess.CreateAndSaveFailureValue(dataSource, null, out failureValue);
                }
            }

            if (dataSource.Polling == null)
                throw new EntityDataException("DataSource does not contain polling configuration.");

            DataSourcePollingConfiguration polling = dataSource.Polling;

            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            lock (LockHelper.GlobalPadlock)
            {
                // As in the success path, Manual sources and sources without a poll value keep
                // their status and run times unchanged. Only the log entry is written for them.
                if (polling.Value.HasValue && polling.Type != DataSourcePollScheduleType.Manual)
                {
                    if (polling.Type == DataSourcePollScheduleType.Interval)
                    {
                        dataSource.NextRun = DateTime.Now.Add(polling.Value.Value);
                    }
                    else if (polling.Type == DataSourcePollScheduleType.Time)
                    {
                        dataSource.NextRun = GetNextRunDate(initiated, polling.Value.Value, polling.Rate.HasValue ? polling.Rate.Value : new TimeSpan());
                    }
                    dataSource.Status = DataSourceStatus.Failure;
                    dataSource.LastRun = DateTime.Now;
                    dataSourceAccess.SaveDataSourceNextRunAndStatus(dataSource, dataSource.LastRun, dataSource.NextRun, dataSource.Status);
                }

                // Save log after updated ds
                entityLogAccess.SaveEntityLogEntry(logEntry);
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Gets the next run date.
        /// </summary>
        /// <param name="startDate">The datetime that the originating method is using.</param>
        /// <param name="pollValue">The poll value, se local time.</param>
        /// <param name="pollRate">The poll rate.</param>
        /// <returns>Date time representing next run based on poll value and poll rate.</returns>
        public static DateTime GetNextRunDate(DateTime startDate, TimeSpan pollValue, TimeSpan pollRate)
        {
            // pollValue is a time of day from midnight; pollRate is the repeat interval. Which
            // branch runs depends on which of them is zero and on whether the rate exceeds 24
            // hours.
            if (pollValue.Ticks == 0) // No value specified; rely on rate.
            {
                // With both zero, startDate minus its midnight is never negative, so the condition
                // below is never true, and the result is always the next day's midnight.
                if (pollRate.Ticks == 0)
                {
                    // No rate either; no sensible value could be calculated. Best guess is next day at beginning off day.
                    if (startDate.Ticks - startDate.Date.Ticks < pollValue.Ticks)
                    {
                        return startDate.Date.AddTicks(pollValue.Ticks);
                    }
                    return startDate.Date.AddDays(1).AddTicks(pollValue.Ticks);

                }
                // Rate but no value
                if (pollRate.TotalHours > 24)
                {
                    // Attempt for those having specified a time span > 24hrs. If someone have specified a time span being exactly 24 hours add at day border is tested.
                    DateTime timestamp = (startDate.Add(pollRate)).RoundDateTime(1, DateTimeRoundingDirection.Up); // Round to closest date border
                    return timestamp;
                }
                else
                {
                    // Get timestamp at current day with 0 time value so that we can add
                    DateTime timestamp = startDate.Date.Add(pollValue);
                    // Now add current rate until new date exceeds right now.
                    DateTime ret = timestamp;
                    // Steps from midnight in whole rates until the start time is reached or
                    // passed. Example: start 10:20 with rate 1h gives 11:00.
                    while (ret < startDate)
                    {
                        ret = ret.Add(pollRate);
                    }
                    // Once stepping crosses midnight, the run moves to the next day's midnight.
                    // Example: start 22:00 with rate 5h steps 0, 5, 10, 15, 20, then 01:00 on the
                    // next day, so the result is the next day at 00:00.
                    if (ret.Date != startDate.Date) // Poll date will not be same day, but the next day.
                    {
                        ret = timestamp.AddDays(1);
                    }
                    return ret;
                }
            }
            else if (pollRate.TotalHours > 24)
            {
                // Attempt for those having specified a time span > 24hrs. If someone have specified a time span being exactly 24 hours add at day border is tested.
                DateTime timestamp = (startDate.Add(pollRate)).RoundDateTime(1, DateTimeRoundingDirection.Up); // Round to closest date border
                return timestamp;
            }
            else
            {
                // Get timestamp at current day with value set
                DateTime timestamp = startDate.Date.Add(pollValue);
                // Now add current rate until new date exceeds right now.
                DateTime ret = timestamp;
                // The loop stops at the first time on or after start. Example: value 06:00, rate
                // 4h, start 13:00 steps 06:00, 10:00, 14:00 and returns 14:00. A zero rate skips
                // the loop, which prevents an endless loop.
                while (pollRate.Ticks > 0 && ret < startDate)
                {
                    ret = ret.Add(pollRate);
                }
                // With a zero rate, a time of day already passed moves to tomorrow. Example: value
                // 06:00 with start 13:00 gives the next day at 06:00, while start 05:00 gives
                // today at 06:00.
                if(ret.Date != startDate.Date || ret < startDate) // Poll date will not be same day, but the next day.
                {
                    ret = timestamp.AddDays(1);
                }
                return ret;
            }
        }

        /// <summary>
        /// Saves the values collected from a collector, and puts it in a storage specified in a given data source.
        /// </summary>
        /// <param name="srcAccess">The data source access.</param>
        /// <param name="valueAccess">The data source value access.</param>
        /// <param name="src">The source.</param>
        /// <param name="values">The values.</param>
        private void SaveValues(ref DataSourceAccess.DataSourceEntity srcAccess, ref DataSourceAccess.DataSourceValueEntity valueAccess, ref DataSource src, ref DataSourceValue[] values)
        {
            // Select new values only - existing would violate unique key cosntraint in database
            DataSourceValue[] existingValues = srcAccess.GetDataSourceValuesByDataSourceId(src.ID);
            int total = values.Length;
            int savedCount = 0;
            // Only values whose Timestamp is not already stored are saved, because stored
            // timestamps would collide with the unique key. They are saved in ascending timestamp
            // order. Each collected value scans all existing values.
            foreach (DataSourceValue v in values.Where(v => existingValues.FirstOrDefault(v2 => v2.Timestamp.Equals(v.Timestamp)) == null).OrderBy(v => v.Timestamp))
            {
                valueAccess.SaveDataSourceValue(v, SourceType.Internal);
                savedCount++;
            }

            if (LogHelper.DebugLogging)
            {
                // savedCount counts new values saved; total counts all collected values. They differ
                // by the number of values skipped as already stored.
                LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection", string.Format("Saved {0} collected value(dataSource) out of {4} all in all from DataSource with id {1}, name {2}, type name {3}.", savedCount, src.ID, src.Name ?? "N/A", src.TypeName ?? "N/A", total));
            }
        }
    }
}
