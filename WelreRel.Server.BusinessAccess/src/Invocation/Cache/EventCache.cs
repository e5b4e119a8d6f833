using System.Linq;
using System.Collections.Generic;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using System;
using System.Globalization;

namespace WelreRel.Server.BusinessAccess.Invocation.Cache
{
    /// <summary>
    /// Holds the scheduled and executed device events in memory.
    /// </summary>
    public class EventCache
    {
        // Has to be static
        private static readonly List<ScheduledEventWrapper> StaticEventList = new List<ScheduledEventWrapper>(100);

        // All entities gets it's ID from here...
        private static int _counter = 1;

        private static int GetNextCounterValue()
        {
            // At the limit the counter restarts, so the next ID is 1 again. IDs stay in
            // 1..2147483646, and the first ID handed out is 2 because the counter starts at 1.
            if (_counter == 2147483646)
            {
                _counter = 0;
            }

            _counter = _counter + 1;
            return _counter;
        }


        private static int[] GetIndexesOfWrappedEvent(ScheduledEventWrapper w)
        {
            // An entry matches only when ID, Date, ActionID and DeviceID all agree. IndexOf finds
            // the first entry equal to this one, so each match yields its own index unless the
            // same instance was added twice.
            var matches = from entry in EventList
                          where entry.ID == w.ID &&
                          entry.Date.Equals(w.Date) &&
                          entry.ActionID.Equals(w.ActionID) &&
                          entry.DeviceID.Equals(w.DeviceID)
                          select EventList.IndexOf(entry);
            
            // Materialized here so callers get fixed indexes before they change any entries.
            var result = matches.ToArray();
            return result;
        }

        public static List<ScheduledEventWrapper> EventList
        {
            get { return StaticEventList; }
        }

        /// <summary>
        /// Returns a list of all device events, regardless of executed or not.
        /// Does not remove anything from cache.
        /// </summary>
        /// <returns></returns>
        public static List<ScheduledEventWrapper> GetScheduledDeviceEvents()
        {
            return EventList;
        }

        /// <summary>
        /// Returns a list of all device events that's executed
        /// </summary>
        /// <returns></returns>
        public static List<ScheduledEventWrapper> GetExecutedDeviceEvents()
        {
            var currentEvents = EventList;
            var result = currentEvents.Where(entry => entry.Executed != null).ToList();
            return result;
        }

        /// <summary>
        /// Marks the scheduled device event as an executed event.
        /// </summary>
        /// <param name="requestedToMark"></param>
        public static void MarkAsHistoricEvent(ScheduledEventWrapper requestedToMark)
        {
            int[] indexes = GetIndexesOfWrappedEvent(requestedToMark);

            // More than one match is logged, but every match is still marked.
            if (indexes.Length > 1)
            {
                // Warning, more than one matching
                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", "Cache found more than one stored device event when marking historic.");
            }
            
            for (int i = 0; i < indexes.Length; i++)
            {
                var e = EventList[indexes[i]];
                // Marking executed also clears any earlier cancellation.
                e.Cancelled = false;

                // A supplied execution time is kept; otherwise the local current time is used.
                if (requestedToMark.Executed.HasValue)
                {
                    e.Executed = requestedToMark.Executed;
                }
                else
                {
                    e.Executed = DateTime.Now;
                }
                EventList[indexes[i]] = e;
            }
        }

        /// <summary>
        /// Cancells the scheduled device event
        /// </summary>
        /// <param name="requestedToCancel">The event to cancel</param>
        public static void CancelEvent(ScheduledEventWrapper requestedToCancel)
        {
            string message = string.Format("Cancelling event with ID {0}, Date {1}, Action {2} and DeviceID {3}.", requestedToCancel.ID.ToString(CultureInfo.InvariantCulture), requestedToCancel.Date, requestedToCancel.ActionID, requestedToCancel.DeviceID);
            LogHelper.Logger.LogWarning("BusinessAccess - Invocation", message);
            // Every matching entry is flagged; zero matches leaves the list unchanged.
            int[] indexes = GetIndexesOfWrappedEvent(requestedToCancel);

            for (int i = 0; i < indexes.Length; i++)
            {
                EventList[indexes[i]].Cancelled = true;
            }
        }

        /// <summary>
        /// Removes all events dated on or before the given date from the current cache
        /// </summary>
        public static void DeleteHistoricEventsOlderThanDate(DateTime d)
        {
            // The matches are copied to an array first, because removing from the list while
            // enumerating the query would throw. Entries are removed whether or not they were
            // executed.
            var eventsToDelete = EventList.Where(entry => entry.Date.CompareTo(d) <= 0).ToArray();
            for (int i = 0; i < eventsToDelete.Length; i++)
            {
                EventList.Remove(eventsToDelete[i]);
            }
        }

        /// <summary>
        /// Removes all SCHEDULED events in the current cache by the period and the source
        /// </summary>
        /// <param name="fromDate">Inclusive</param>
        /// <param name="toDate">Inclusive</param>
        /// <param name="source">Timer source. Null matches the events with no source</param>
        public static void DeleteScheduledEventsByPeriod(DateTime fromDate, DateTime toDate, string source)
        {
            // The period is inclusive at both ends. A null source matches only entries whose
            // Source is null, so an empty string does not match it. The result is snapshotted
            // before removal.
            var eventsToDelete = EventList.Where(entry => entry.Date.CompareTo(fromDate) >= 0 && entry.Date.CompareTo(toDate) <= 0 && (source != null ? source.Equals(entry.Source) : entry.Source == null)).ToArray();
            for (int i = 0; i < eventsToDelete.Length; i++)
            {
                EventList.Remove(eventsToDelete[i]);
            }
        }


        /// <summary>
        /// Checks if the cache has any scheduled device events that has expired
        /// </summary>
        /// <returns>True if there are events found</returns>
        public static bool HasScheduledDeviceEventsThatHasExpired()
        {
            var d = DateTime.Now;
            // An event counts as overdue only if it is not executed, not cancelled and dated
            // strictly before now.
            return EventList.Any(evt => evt.Executed == null && !evt.Cancelled && evt.Date.CompareTo(d) < 0);
        }

        /// <summary>
        /// Purges all pre-calculated device events
        /// </summary>
        public static void PurgePrecalculatedDeviceEvents()
        {
            //Deleting indirect pre-calculated events
            var result = EventList.Where(evt => "InternalCalc".Equals(evt.Source) || string.IsNullOrEmpty(evt.Source) || "NULL".Equals(evt.Source)).ToArray();
            // This removes entries whose Source is "InternalCalc", null, empty or the literal text
            // "NULL". Matches are snapshotted before removal.
            for (int i = 0; i < result.Length; i++)
            {
                EventList.Remove(result[i]);
            }
        }

        public static void CancelAllFutureDeviceEvents()
        {
            var now = DateTime.Now;
            // Entries dated now or later are removed from the list rather than flagged Cancelled.
            // Executed entries in that range go too.
            var eventsToCancel = EventList.Where(evt => evt.Date.CompareTo(now) >= 0).ToArray();
            for (int i = 0; i < eventsToCancel.Length; i++)
            {
                EventList.Remove(eventsToCancel[i]);
            }
        }
 

        /// <summary>
        /// Saves the event to the cache for future use.
        /// </summary>
        /// <param name="wrapper">The event to save</param>
        public static void SaveScheduledDeviceEvent(ScheduledEventWrapper wrapper)
        {
            // An ID of 0 means none is assigned yet. Any other ID is kept as given, and no check
            // is made against IDs already in the list.
            if (wrapper.ID == 0)
            {
                wrapper.ID = GetNextCounterValue();

            }

            // Entries are always appended; an identical entry already stored is not replaced.
            EventList.Add(wrapper);
        }

        /// <summary>
        /// A mutable reference type, so changes made through a list element affect the stored
        /// entry. Executed is null until the action has run.
        /// </summary>
        public class ScheduledEventWrapper
        {
            public int ID;
            public DateTime Date;
            public DateTime? Executed;

            public ScheduleCalculationMode CalculationMode;

            public int ActionID;
            public int DeviceID;
            public int? DimLevel;

            public bool Forced;

            public string DebugInfo;
            public bool AutoGenerated;
            public DateTime QueuedDate;
            public string Source;

            public bool Cancelled;
            public ActionMetadata ActionMetadata;

        }
    }

}
