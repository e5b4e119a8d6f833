/*
 * Keeps a FileSystemWatcher for each data source whose polling schedule is WhenModified, and asks
 * the DataCollectorEngine to collect when a watched file is created or changed.
 * InitializeFileSystemWatchers builds the first set of watchers. After that,
 * CheckForChangedDataSourcesAndHandleChanged is called repeatedly with the previous checkpoint: it
 * reads data source entries from the entity log, adds, recreates or removes watchers, and returns
 * the checkpoint to pass on the next call. Watcher events run on their own threads. They wait
 * until the file can be opened exclusively and is non-empty, drop repeated Changed events inside a
 * configurable window, and then collect while holding GlobalPadlock and CollectorPadlock. The live
 * watcher list is shared by reference through StaticStore.FileSystemWatcherContainers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using System.IO;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
    public class FileSystemWatcherEngine
    {
        /// <summary>
        /// Pairs a data source id with its watcher. Because this is a struct, List.Remove finds an
        /// entry by comparing both fields, so the id and the same watcher instance must both match.
        /// </summary>
        public struct FileSystemWatcherContainer
        {
            public int DataSourceId;
            public FileSystemWatcher Watcher;
        }

        /// <summary>
        /// Wait in milliseconds between attempts to read a file that is still locked or empty.
        /// </summary>
        private const int RetryDelay = 250;
        /// <summary>
        /// Upper bound in milliseconds on how long one event keeps retrying before it gives up with
        /// a timeout warning.
        /// </summary>
        private const int MaximumRetryPeriod = 1000;
        private const string LogPrefix = "BusinessAccessDataCollection - FileSystemWatcher";

        private readonly DataCollectorEngine _collectorEngine;
        private readonly List<FileSystemWatcherContainer> _watchers = new List<FileSystemWatcherContainer>();
        /// <summary>
        /// Maps a full file path to the time its last accepted event was recorded. Event threads
        /// read and write it, so every access takes lock(_changeDict).
        /// </summary>
        private readonly Dictionary<string, DateTime> _changeDict = new Dictionary<string, DateTime>();
        /// <summary>
        /// The entity log operations that can change watchers. They are also the only cases
        /// AdjustFileSystemWatchers handles.
        /// </summary>
        private readonly String[] _fileWatcherTriggerLogEvents = new []{ "Add", "Delete", "Update" };

        /// <summary>
        /// Null until the first read of FileSystemWatchersDuplicateEventLimit, which then caches
        /// the result for the life of the engine.
        /// </summary>
        private TimeSpan? _duplicateEventsLimitTimeSpan = null;

        public FileSystemWatcherEngine(DataCollectorEngine eng)
        {
            _collectorEngine = eng;
        }

        /// <summary>
        /// Creates watchers for every data source currently scheduled as WhenModified. Then it
        /// publishes the list, which is the same instance later calls keep changing.
        /// </summary>
        public void InitializeFileSystemWatchers()
        {
            DataSource[] sources = BusinessInstances.DataSource.GetDataSources(false);
            foreach (DataSource ds in sources.Where(d => d.Polling != null && d.Polling.Type == DataSourcePollScheduleType.WhenModified))
                CreateFileSystemWatcherForDataSource(ds);

            StaticStore.FileSystemWatcherContainers = this._watchers;
        }

        /// <summary>
        /// Window within which a second Changed event for the same path is ignored. It is read once
        /// from configuration; every failure path falls back to 1500 ms, and every branch assigns a
        /// value, so the Value read at the end cannot hit a null.
        /// </summary>
        public TimeSpan FileSystemWatchersDuplicateEventLimit
        {
            get
            {
                try
                {
                    if (_duplicateEventsLimitTimeSpan == null)
                    {
                        // A missing section, a missing key, an empty value, a non-integer value or
                        // an exception all give 1500 ms. For example, the value "2000" gives a
                        // two-second window and "abc" gives 1500 ms.
                        var section = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");

                        if (section == null)
                        {
                            LogHelper.Logger.LogWarning(LogPrefix, "Setting section missing for business layer. Setting for duplicate limit for file system watchers could not be found in configuration file. Value will be set to 1500.");
                            _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0,1500);
                        }
                        else if (section.GetValue("fileSystemWatchersDuplicateEventLimit") != null)
                        {
                            var value = section.GetValue("fileSystemWatchersDuplicateEventLimit");

                            if (!String.IsNullOrEmpty(value))
                            {
                                Int32 ms;
                                var success = Int32.TryParse(value, out ms);

                                if (success)
                                    _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0,ms);
                                else
                                {
                                    LogHelper.Logger.LogWarning(LogPrefix, "Could not parse value for fileSystemWatchersDuplicateEventLimit to integer. Value will be set to 1500.");
                                    _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0,1500);
                                }
                            }
                            else
                            {
                                LogHelper.Logger.LogWarning(LogPrefix, "Could not find value for fileSystemWatchersDuplicateEventLimit. Value will be set to 1500.");
                                _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0,1500);
                            }
                        }
                        else
                        {
                            LogHelper.Logger.LogWarning(LogPrefix, "Could not find value for fileSystemWatchersDuplicateEventLimit. Setting is missing. Value will be set to 1500.");
                            _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0,1500);
                        }
                    }
                }
                catch
                {
                    // The bare catch turns any configuration error into the default, so reading
                    // this property never throws.
                    LogHelper.Logger.LogWarning(LogPrefix, "Failed to read configuration for file system watchers duplicate event threshold. Value will be set to 1500.");
                    _duplicateEventsLimitTimeSpan = new TimeSpan(0,0,0,0, 1500);
                }

                return _duplicateEventsLimitTimeSpan.Value;
            }
        }

        /// <summary>
        /// Call it periodically and feed the returned checkpoint back in as lastCheckpoint. Reading
        /// the log and changing watchers both happen under GlobalPadlock, the same lock the event
        /// path takes before collecting, so collections never run while watchers are being rebuilt.
        /// </summary>
        public DateTime CheckForChangedDataSourcesAndHandleChanged(DateTime lastCheckpoint)
        {
            LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
            DateTime thisCheckpoint;
            lock (LockHelper.GlobalPadlock)
            {
                var entries = GetChangedDataSourceLogEntries(lastCheckpoint, out thisCheckpoint);

                if (entries.Length != 0)
                    AdjustFileSystemWatchers(entries);
            }
            LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());

            return thisCheckpoint;
        }

        /// <summary>
        /// Returns at most one log entry per data source id, the newest Add, Delete or Update, and
        /// sets the checkpoint to the newest date among all entries read.
        /// </summary>
        private EntityLogEntry[] GetChangedDataSourceLogEntries(DateTime lastCheckpoint, out DateTime thisCheckpoint)
        {
            // With no new entries, the checkpoint moves to the current time so the next query
            // starts from here.
            thisCheckpoint = DateTime.Now;
            var relevantEntries = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry.GetEntityLogEntriesRegisteredNewerThan(lastCheckpoint);

            if (relevantEntries.Length == 0)
                return relevantEntries;

            // The checkpoint comes from every returned entry, not only the data source ones, so
            // entries for other entity types still move it forward.
            thisCheckpoint = relevantEntries.OrderByDescending(entry => entry.Date).Select(entry => entry.Date).First();

            var datasourceEntries = relevantEntries.Where(entry => _fileWatcherTriggerLogEvents.Contains(entry.Operation) && typeof(DataSource).Name.Equals(entry.EntityType))
                .OrderByDescending(entry => entry.Date);

            var dict = new Dictionary<int, EntityLogEntry>(relevantEntries.Length);

            // Entries arrive newest first, so the first entry seen for an id wins. If id 5 has an
            // Add and then a later Update, only the Update is kept and handled.
            foreach (var entry in datasourceEntries)
                if (entry != null && !dict.ContainsKey(entry.EntityID))
                    dict.Add(entry.EntityID, entry);

            return dict.Values.ToArray(); 
        }

        /// <summary>
        /// Each entry holds one of the three trigger operations because of the earlier filter. Any
        /// other value throws NotSupportedException and stops processing of the remaining entries.
        /// </summary>
        private void AdjustFileSystemWatchers(EntityLogEntry[] entries)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                switch (entries[i].Operation)
                {
                    case "Add":
                        AddFileSystemWatcher(entries[i].EntityID);
                        break;
                    case "Delete":
                        DeleteFileSystemWatcher(entries[i].EntityID);
                        break;
                    case "Update":
                        UpdateFileSystemWatcher(entries[i].EntityID);
                        break;
                    default:
                        throw new NotSupportedException(String.Format("Operation {0} is not supported by this method.", entries[i].Operation ?? "N/A"));
                }
            }
        }

        /// <summary>
        /// Handles a data source reported as added. If it is WhenModified and of an eligible type,
        /// its watcher is rebuilt and one collection runs at once.
        /// </summary>
        private void AddFileSystemWatcher(int dataSourceId)
        {
            // Log
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug(LogPrefix, String.Format("Datasource with id {0} flagged as added on server.", dataSourceId));

            DataSource source = BusinessInstances.DataSource.GetDataSourceById(dataSourceId, false);

            // If not found remove other File system watchers for the source with this id.
            if (source == null)
            {
                LogHelper.Logger.LogWarning(LogPrefix, String.Format("Did not find datasource with id {0} even if the datasource was flagged as updated on server. Attempting to remove already registered FSWs.", dataSourceId));
                // The id is in the log but the source no longer exists, so any watcher left for it
                // is removed.
                RemoveFileSystemWatcherForDataSource(dataSourceId);
            }

            // Check for polling config exist.
            else if (source.Polling == null)
                throw new EntityDataException("DataSource does not contain polling configuration.");

            // Check that the dspc is of right type and that the address of the source matches criteria.
            else if (source.Polling.Type == DataSourcePollScheduleType.WhenModified && EligableForFileSystemWatcher(source))
            {
                // Removing first keeps a single container per id when an Add is seen for a source
                // that already has a watcher.
                RemoveFileSystemWatcherForDataSource(dataSourceId);
                CreateFileSystemWatcherForDataSource(source);

                LogHelper.Logger.LogInfo(LogPrefix, String.Format("Created FSW for datasource with id {0}, name {1}. Initiating first collection.", dataSourceId, source.Name ?? "N/A"));

                // Collects right away so values are stored without waiting for the first file
                // event.
                _collectorEngine.Collect(source);
            }

            StaticStore.FileSystemWatcherContainers = this._watchers;
        }

        /// <summary>
        /// The four excluded types receive values by injection or events rather than from a watched
        /// file.
        /// </summary>
        private bool EligableForFileSystemWatcher(DataSource ds)
        {
            return ds.SourceType != DataSourceType.ValueInjected
                   && ds.SourceType != DataSourceType.TelldusSensorEvent 
                   && ds.SourceType != DataSourceType.TelldusDeviceEvent
                   && ds.SourceType != DataSourceType.TelldusRawEvent;
        }

        /// <summary>
        /// Rebuilds the watcher when the source is still WhenModified, so changes such as a new
        /// address take effect. It removes the watcher when the schedule has moved away from
        /// WhenModified. Unlike the add path, it runs no collection.
        /// </summary>
        private void UpdateFileSystemWatcher(int dataSourceId)
        {
            // Log
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug(LogPrefix, String.Format("Datasource with id {0} flagged as updated on server. Checking need for update of FSW.", dataSourceId));

            DataSource source = BusinessInstances.DataSource.GetDataSourceById(dataSourceId, false);

            // If not found remove other File system watchers for the source with this id.
            if (source == null)
            {
                LogHelper.Logger.LogWarning(LogPrefix, String.Format("Did not find datasource with id {0} even if the datasource was flagged as updated on server. Attempting to remove already registered FSWs.", dataSourceId));
                RemoveFileSystemWatcherForDataSource(dataSourceId);
            }
            else
            {
                // Taken before the polling check so the code can decide whether a non-WhenModified
                // source still has a watcher to drop.
                bool hasInitialFsw = HasFileSystemWatcher(source);

                if (source.Polling == null)
                    throw new EntityDataException("DataSource does not contain polling configuration.");

                if(source.Polling.Type == DataSourcePollScheduleType.WhenModified)
                {
                    RemoveFileSystemWatcherForDataSource(dataSourceId);
                    CreateFileSystemWatcherForDataSource(source);
                }

                else if(hasInitialFsw)
                    RemoveFileSystemWatcherForDataSource(dataSourceId);
            }

            StaticStore.FileSystemWatcherContainers = this._watchers;
        }

        private void DeleteFileSystemWatcher(int dataSourceId)
        {
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug(LogPrefix, String.Format("Datasource with id {0} flagged as deleted on server. Removing FSW.", dataSourceId));
            
            // Goes straight to removal. A deleted id cannot be looked up, so no source check is
            // needed.
            RemoveFileSystemWatcherForDataSource(dataSourceId);
            
        }

        private void RemoveFileSystemWatcherForDataSource(int dataSourceId)
        {
            // ToArray takes a snapshot, because removing from _watchers while enumerating a lazy
            // Where over it would throw InvalidOperationException.
            var matching = _watchers.Where(w => w.DataSourceId == dataSourceId).ToArray();
            var hasMatch = false;

            for (int i = 0; i < matching.Length; i++)
            {
                // Events are switched off and both handlers detached before the container is
                // dropped, so the watcher raises no more collections.
                matching[i].Watcher.EnableRaisingEvents = false;
                matching[i].Watcher.Created -= FileSystemWatcher_FileChanged;
                matching[i].Watcher.Changed -= FileSystemWatcher_FileChanged;

                LogHelper.Logger.LogInfo(LogPrefix, String.Format("Removing FileSystemWatcher for datasource with id {0}.", dataSourceId));
                hasMatch = true;
                _watchers.Remove(matching[i]);
            }

            if (hasMatch == false)
            {
                // The warning is throttled per data source id through the allowance bag, so
                // repeated updates to a source without a watcher do not flood the log.
                if (LogHelper.AllowanceBag.AllowedToLog(typeof(DataSource), dataSourceId))
                {
                    LogHelper.Logger.LogWarning(LogPrefix, String.Format("Did not find any matching FileSystemWatchers for datasource with id {0}. If this data source is populated by value injection (such as through REST or Telldus events), this may indicate that this data source is created with the wrong data source type but data injected in this data source will still be stored. Further logging related to this data source will be discarded during the logging grace period.", dataSourceId));
                    LogHelper.AllowanceBag.SignalizeLogged(typeof(DataSource), dataSourceId);
                }                
            }

            StaticStore.FileSystemWatcherContainers = this._watchers;
        }

        /// <summary>
        /// Watches exactly one file: the watcher's folder is the address's directory and its filter
        /// is the file name. A request whose address fails the eligibility check, or whose folder
        /// is missing, only logs a message and registers nothing.
        /// </summary>
        private void CreateFileSystemWatcherForDataSource(DataSource ds)
        {
            var uri = ds.Address;

            if (!uri.IsEligableForPollByFileSystemWatcher(true))
            {
                String warning = String.Format("Request was made to create a FileSystemWatcher for the datasource with id {0}, name {1} but the address {2} does not match criterias.",
                    ds.ID, ds.Name, ds.Address);
                LogHelper.Logger.LogWarning(LogPrefix, warning);
                return;
            }

            FileSystemWatcher watcher = new FileSystemWatcher();

            var folder = Path.GetDirectoryName(uri.LocalPath);
            var filename = Path.GetFileName(uri.LocalPath);

            try
            {
                if (folder != null && Directory.Exists(folder))
                {
                    watcher.Path = folder;
                    watcher.Filter = filename;
                    watcher.IncludeSubdirectories = false;
                    // FileName catches the file appearing or being renamed into place; Size and
                    // LastWrite catch edits.
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

                    var container = new FileSystemWatcherContainer()
                                      {
                                          DataSourceId = ds.ID,
                                          Watcher = watcher
                                      };

                    // Both Created and Changed go to the same handler. Deleted and Renamed are not
                    // subscribed, so they trigger nothing.
                    watcher.Created += FileSystemWatcher_FileChanged;
                    watcher.Changed += FileSystemWatcher_FileChanged;
                    watcher.EnableRaisingEvents = true;

                    // The container is added only after every setup step succeeds. If any step
                    // throws, the catch below logs the error and the list stays unchanged.
                    _watchers.Add(container);
                }
                else
                {
                    // A missing folder is logged unless its path starts with the given prefix.
                    if (String.IsNullOrEmpty(folder) || (!String.IsNullOrEmpty(folder) && !folder.StartsWith(@"C:\MyDataSource")))
                        LogHelper.Logger.LogWarning(LogPrefix, String.Format("The specified directory {0} does not exist. FSW could not be created.", folder));
                }
            }
            catch (Exception fswException)
            {
                LogHelper.Logger.LogError(LogPrefix, 
                                        String.Format("Failed to create FileSystemWatcher. Error: {0}", LogHelper.BuildExceptionString(fswException)));
            }

        }

        /// <summary>
        /// Turns event raising on or off for every registered watcher without removing any of them.
        /// </summary>
        private void SetFileSystemWatchersEnabled(bool value)
        {
            for (int i = 0; i < _watchers.Count; i++)
                _watchers[i].Watcher.EnableRaisingEvents = value;
        }

        /// <summary>
        /// Runs on a watcher thread, so the retry and sleep work below does not block the
        /// collector's own polling.
        /// </summary>
        private void FileSystemWatcher_FileChanged(object sender, FileSystemEventArgs e)
        {
            CheckAvailabilityAndCollect(sender as FileSystemWatcher, e.FullPath, e.ChangeType);
        }

        /// <summary>
        /// Finds every data source whose address equals the watched file, so two sources with the
        /// same address are both collected from one event.
        /// </summary>
        private DataSource[] GetMatchingDataSources(FileSystemWatcher watcher)
        {
            var sources = BusinessInstances.DataSource.GetDataSources(false);
            // Rebuilds the full path from the watcher's folder and filter. For example, C:\data
            // plus values.csv becomes the file URI for C:\data\values.csv, which is then compared
            // with each source Address.
            var addressToMatch = new Uri(watcher.Path + Path.DirectorySeparatorChar + watcher.Filter);

            // Sources without an address (sensor, injected) match nothing.
            var matchingSources = sources.Where(d => addressToMatch.Equals(d.Address)).ToArray();

            return matchingSources;
        }

        /// <summary>
        /// Returns false only when the path was recorded less than the duplicate limit ago. Paths
        /// never seen before are always allowed.
        /// </summary>
        private bool AllowedToCollectFromPath(string fullPath)
        {
            lock (_changeDict)
            {
                if (_changeDict.ContainsKey(fullPath))
                {
                    // _changeDict is touched here under its own lock, from the event threads.
                    var dictTime = _changeDict[fullPath];
                    // Example: recorded 1000 ms ago with a 1500 ms limit gives 10,000,000 ticks
                    // against 15,000,000, so the event is skipped. At 1600 ms it is allowed.
                    var timeDifference = DateTime.Now.Subtract(dictTime).Ticks;

                    var duplicateLimit = FileSystemWatchersDuplicateEventLimit.Ticks;

                    if (timeDifference < duplicateLimit)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Records or overwrites the last accepted event time for the path under the dictionary
        /// lock.
        /// </summary>
        private void UpdateChangeDict(string fullPath, DateTime d)
        {
            lock (_changeDict)
            {
                if (_changeDict.ContainsKey(fullPath))
                    _changeDict[fullPath] = d;
                else
                    _changeDict.Add(fullPath, d);
            }
        }

        /// <summary>
        /// Retries every RetryDelay ms until the file can be opened exclusively and is non-empty,
        /// then collects once and returns. Attempts happen at about 0, 250, 500, 750 and 1000 ms,
        /// so after roughly five tries the time passes MaximumRetryPeriod and the event is dropped.
        /// If the file disappears meanwhile, the loop ends silently.
        /// </summary>
        private void CheckAvailabilityAndCollect(FileSystemWatcher watcher, string fullPath, WatcherChangeTypes type)
        {
            DateTime startPoint = DateTime.Now;
            bool isAlreadyChanged = false;

            while (File.Exists(fullPath))
            {
                try
                {
                    if (FileWriteCompleted(fullPath) && EligableForCollection(fullPath))
                    {
                        // Only Changed events are checked for duplicates, and only on the first
                        // pass that finds the file ready. Created events always go through.
                        if (type == WatcherChangeTypes.Changed && !isAlreadyChanged)
                        {
                            if (!AllowedToCollectFromPath(fullPath))
                            {
                                if (LogHelper.DebugLogging)
                                    LogHelper.Logger.LogDebug(LogPrefix, String.Format("Multiple change events for path {0} within limit period. Event skipped.", fullPath));

                                isAlreadyChanged = true;
                                return;
                            }
                            else
                                isAlreadyChanged = true;
                        }

                        // The time is recorded for Created events too, so a Changed event that
                        // follows a Created one within the limit is treated as a duplicate.
                        UpdateChangeDict(fullPath, DateTime.Now);

                        var matchingDs = GetMatchingDataSources(watcher);

                        if (matchingDs != null && matchingDs.Length > 0)
                        {
                            // Locks are taken in the order GlobalPadlock then CollectorPadlock.
                            // Any other code that takes both must use the same order to avoid
                            // deadlock.
                            LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod());
                            lock (LockHelper.GlobalPadlock)
                            {
                                LogHelper.LogLockTaken(System.Reflection.MethodBase.GetCurrentMethod(), "CollectorPadLock");
                                lock (LockHelper.CollectorPadlock)
                                {
                                    foreach (var ds in matchingDs)
                                    {
                                        // Added check for AllowedToStoreValuesAt due to the fact that the _collectorEngine.Collect method only checks for filter and not the delay
                                        if (ds.AllowedToStoreValuesAt(DateTime.Now))
                                            _collectorEngine.Collect(ds);
                                    }
                                }
                                LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod(), "CollectorPadLock");
                            }
                            LogHelper.LogLockReleased(System.Reflection.MethodBase.GetCurrentMethod());
                        }
                        else
                        {
                            LogHelper.Logger.LogError(LogPrefix, String.Format("Failed to find matching datasource for path {0}.", fullPath));
                        }

                        // One pass that finds the file ready ends the event, whether sources
                        // matched or not.
                        return;
                    }
                }
                catch (IOException ioex)
                {
                    // IO and other errors are logged and the loop retries after the delay, still
                    // bounded by MaximumRetryPeriod.
                    LogHelper.Logger.LogError(LogPrefix, String.Format("Failed to check availibility due to IO exception. Error: {0}", LogHelper.BuildExceptionString(ioex)));
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError(LogPrefix, String.Format("Failed to check availibility. Error: {0}", LogHelper.BuildExceptionString(ex)));
                }

                var timePassed = DateTime.Now - startPoint;

                if (timePassed.TotalMilliseconds > MaximumRetryPeriod)
                {
                    LogHelper.Logger.LogWarning(LogPrefix, String.Format("Failed to read file {0} due to timeout.", fullPath));
                    return;
                }
                else
                    System.Threading.Thread.Sleep(RetryDelay);
            }
        }

        /// <summary>
        /// Public lookup by data source id. The update path also uses it to decide whether a
        /// leftover watcher must be removed.
        /// </summary>
        public bool HasFileSystemWatcher(DataSource ds)
        {
            FileSystemWatcher existing = _watchers.Where(d => d.DataSourceId == ds.ID).Select(d => d.Watcher).FirstOrDefault();

            return existing != null;
        }

        /// <summary>
        /// Empty files are not collected. The retry loop keeps waiting for content until the
        /// timeout.
        /// </summary>
        private bool EligableForCollection(string filename)
        {
            if (!File.Exists(filename))
                return false;

            return new FileInfo(filename).Length > 0;
        }

        private bool FileWriteCompleted(string filename)
        {
            try
            {
                // Opening with FileShare.None fails with an IOException while any other handle is
                // open, which is taken as a sign the writer has not finished.
                using (File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true; 
                }
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
