/*
 * Keeps entity log entries in memory in two static queues, one for routine collection and
 * device-event operations and one for everything else, all guarded by one lock object.
 * SaveEntityLogEntry stamps each entry with a rolling ID and routes it by its Operation. Reads
 * merge both queues into one date-ordered list, and the two pruning methods rebuild the queues in
 * place. The public methods report to LogHelper each time they take and release the named lock. A
 * configuration flag, read once and then cached, reports whether logs are held only in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.Cache
{
    internal sealed class EntityLogCache
    {
        /// <summary>
        /// Label passed to LogHelper on every take and release of LogPadlock.
        /// </summary>
        private const string LockName = "LogLock";

        private static bool? _useEntityLogCache;

        private enum PriorityQueueType
        {
            Low, High
        } ;

        /// <summary>
        /// Must run while LogPadlock is held, because it reads and writes the shared counter. Since
        /// _counter starts at 1, the first ID handed out is 2. Once the counter reaches
        /// Int32.MaxValue - 1 it resets to 0 and the next ID is 1, so the increment never
        /// overflows.
        /// </summary>
        private static int GetNextCounterValue()
        {
            if (_counter == Int32.MaxValue - 1)
                _counter = 0;

            _counter++;
            return _counter;
        }

        public static bool UseEntityLogCache
        {
            get
            {
                // The value is resolved on the first read and cached afterwards; a missing section
                // throws before anything is cached, so the next read tries again.
                if (!_useEntityLogCache.HasValue)
                {
                    var node = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
                    if (node == null)
                    {
                        LogHelper.Logger.LogFatal("BusinessAccess - Pooling", "Setting section missing for entity log cache setting. Configuration file may be missing or corrupt.");
                        throw new ApplicationException("Setting section missing for entity log cache setting. Configuration file may be missing or corrupt.");
                    }

                    var res = node.GetValue("entityLogsStoredInMemoryOnly");
                    // An empty or missing value falls back to true with a warning, and so does any
                    // text Boolean.Parse rejects below; Boolean.Parse accepts True or False in any
                    // case.
                    if (String.IsNullOrEmpty(res))
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Pooling", "Entity Log Cache is not configured. Set \"entityLogsStoredInMemoryOnly\" to true or false in configuration file. Default value of true will be used.");
                        _useEntityLogCache = true;
                    }
                    else
                    {
                        try
                        {
                            _useEntityLogCache = Boolean.Parse(res);
                        }
                        catch (Exception ex)
                        {
                            var msg = String.Format("Failed to parse value for \"entityLogsStoredInMemoryOnly\" to true or false in configuration file. Default value of true will be used. Error: {0}", LogHelper.BuildExceptionString(ex));
                            LogHelper.Logger.LogWarning("BusinessAccess - Pooling", msg);
                            _useEntityLogCache = true;
                        }
                    }
                }

                return _useEntityLogCache.Value;
            }
        }

        /// <summary>
        /// High-priority entries get a queue built with 7000 and low-priority ones a queue built
        /// with 1000, which keeps routine collection traffic apart from other operations.
        /// </summary>
        private static readonly LimitedQueue<EntityLogEntry> HighPriorityQueue = new LimitedQueue<EntityLogEntry>(7000);
        private static readonly LimitedQueue<EntityLogEntry> LowPriorityQueue = new LimitedQueue<EntityLogEntry>(1000);

        private static int _counter = 1;

        /// <summary>
        /// GetPriorityQueueType matches these operations exactly and case-sensitively; any other
        /// value, including null, goes to the high-priority queue.
        /// </summary>
        private static readonly string[] LowPriorityOperations = {
                                                                     "CollectionFailed", 
                                                                     "CollectionInitiated", 
                                                                     "CollectionComplete", 
                                                                     "DeviceEventThrown"
                                                                 };

        private static readonly object LogPadlock = new object();

        public static List<EntityLogEntry> GetEntityLogEntries()
        {
            // LogHelper is told before the lock is requested and, through finally, after it is
            // released, even when an exception escapes.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            try
            {
                List<EntityLogEntry> entries;

                lock (LogPadlock)
                {
                    // The caller receives a new list built under the lock, so later changes to the
                    // queues do not change its contents.
                    entries = GetJoinedList();
                }

                return entries;
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        /// <summary>
        /// Keeps only the entriesToKeep newest entries by Date and drops the rest from both queues.
        /// With 10 entries and entriesToKeep of 3, the entries with the three latest dates survive;
        /// zero or a negative count clears both queues.
        /// </summary>
        public static void DeleteFirstEntries(int entriesToKeep)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            List<EntityLogEntry> allEntries, keptEntries;

            lock (LogPadlock)
            {
                // Make a copy of the current list.
                allEntries = GetJoinedList();

                // Get the n newest entries.
                keptEntries = allEntries
                    .OrderByDescending(entry => entry.Date)
                    .Take(entriesToKeep)
                    .OrderBy(orderedEntry => orderedEntry.Date)
                    .ToList();                

                // Clear the two queues
                HighPriorityQueue.Clear();
                LowPriorityQueue.Clear();

                // Kept entries are re-enqueued oldest first and routed again by operation, so each
                // one returns to the queue it came from.
                foreach (var entry in keptEntries)
                {
                    switch (GetPriorityQueueType(entry))
                    {
                        case PriorityQueueType.Low:
                            LowPriorityQueue.Enqueue(entry);
                            break;
                        case PriorityQueueType.High:
                            HighPriorityQueue.Enqueue(entry);
                            break;
                    }
                }
            }

            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
        }

        public static int SaveEntityLogEntry(EntityLogEntry entry)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            try
            {
                var queueType = PriorityQueueType.High;

                // The lock statement encloses all code accessing the shared resorces. Otherwise the data will be corrupted.
                lock (LogPadlock)
                {
                    // The ID is taken inside the lock, so concurrent saves never receive the same
                    // counter value before it wraps.
                    entry.ID = GetNextCounterValue();

                    queueType = GetPriorityQueueType(entry);
                    switch (queueType)
                    {
                        case PriorityQueueType.Low:
                            LowPriorityQueue.Enqueue(entry);
                            break;
                        case PriorityQueueType.High:
                            HighPriorityQueue.Enqueue(entry);
                            break;
                        default:
                            throw new NotSupportedException(String.Format("Unsupported type of queue {0}.", queueType));
                    }

                    // Returns the ID that was just assigned to entry.
                    return entry.ID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        public static int DeleteLogEntriesOlderThan(DateTime dt)
        {
            int countBefore;
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), LockName);

            try
            {
                lock (LogPadlock)
                {
                    // Counted before pruning, so the return value reflects only what this call
                    // removed.
                    countBefore = LowPriorityQueue.Count + HighPriorityQueue.Count;

                    // An entry dated exactly dt is kept; only strictly older entries are dropped.
                    // The survivors are copied into a list before Clear, because Where enumerates
                    // the queue lazily.
                    var entriesToKeep = HighPriorityQueue.Where(entry => entry.Date.CompareTo(dt) >= 0).ToList();

                    HighPriorityQueue.Clear();

                    foreach (var newEntry in entriesToKeep)
                    {
                        HighPriorityQueue.Enqueue(newEntry);
                    }

                    var lowPriorityEntriesToKeep = LowPriorityQueue.Where(entry => entry.Date.CompareTo(dt) >= 0).ToList();

                    LowPriorityQueue.Clear();

                    foreach (var newEntry in lowPriorityEntriesToKeep)
                    {
                        LowPriorityQueue.Enqueue(newEntry);
                    }

                    // The result is the number removed: with 10 entries before and 7 after, this
                    // returns 3.
                    return countBefore - (LowPriorityQueue.Count + HighPriorityQueue.Count);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), LockName);
            }
        }

        private static PriorityQueueType GetPriorityQueueType(EntityLogEntry entry)
        {
            if (LowPriorityOperations.Contains(entry.Operation))
                return PriorityQueueType.Low;
            return PriorityQueueType.High;
        }

        /// <summary>
        /// Callers must hold LogPadlock. High-priority entries come first before the sort, and
        /// OrderBy is stable, so entries with equal dates keep high before low.
        /// </summary>
        private static List<EntityLogEntry> GetJoinedList()
        {
            return HighPriorityQueue
                .Concat(LowPriorityQueue)
                .OrderBy(e => e.Date)
                .ToList();
        }
    }
}
