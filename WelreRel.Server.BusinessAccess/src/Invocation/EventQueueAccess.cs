/*
 * Turns schedule and group-schedule calculations into queued device events, and later turns those
 * events into execution-queue commands. RecalcDeviceEvents calculates a window, sorts it, adds
 * compensation events and merges them. It then stores the result in EventCache through
 * QueueDeviceEvents and rebuilds the in-memory timeline with a further ten-day range.
 * PullAndExecuteEventStackV2 is the periodic consumer: it handles expired cached events or, when
 * none have expired, revalidates device states; it then enqueues the collected retries and cancels
 * semi-auto mode where validation asked for it. The sync methods and manual actions write to the
 * same EventCache and execution queue, and the sync methods hold GlobalPadlock while they clear
 * the queue under ExecutionQueuePadLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Text;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.BusinessAccess.Utils;
using WelreRel.Server.DataAccess.Schemas;
using presdata = WelreRel.Server.DataAccess.Schemas.InvocationData_V10;
using WelreRel.Server.DataAccess.Invocation;

namespace WelreRel.Server.BusinessAccess.Invocation
{
    /// <summary>
    /// Outer access class. Its work is done by the nested DeviceEventEntity; besides that it holds
    /// two shared result values and a lazy instance holder, and its pool hooks are empty.
    /// </summary>
    public sealed class EventQueueAccess : AbstractAccess
    {
        /// <summary>
        /// Every event built by CalcDeviceEventsForSchedules and CalcDeviceEventsForGroupSchedules
        /// is stamped with this source. DeleteScheduledEventsByPeriod filters on it, and
        /// ShouldBeMarkedAsHistoricInsteadOfBeingCarriedOut treats only this source as a candidate
        /// for historic marking. Events already stored under another value would no longer match
        /// these checks.
        /// </summary>
        public const string EventSourceInternalCalc = "InternalCalc";

        /// <summary>
        /// Passed as the source to every log call in this class, so log lines from here can be
        /// grouped together.
        /// </summary>
        private const string LogSource = "BusinessAccess - Invocation";

        /// <summary>
        /// Works on shared stores: EventCache, IntraCommunicationStore, the timeline in
        /// TimelineHelper and the execution queue. Its only own state is the two static settings
        /// caches below, so all instances see the same cached send count and history limit.
        /// </summary>
        public sealed class DeviceEventEntity
        {
            /// <summary>
            /// -1 means the value has not been loaded yet. If the configuration section is missing,
            /// the field stays at -1 and each read of HistoricalLimitHours tries to load it again.
            /// </summary>
            private static int _historicalLimit = -1;
            /// <summary>
            /// int.MinValue means the setting has not been read yet. Because the field is static,
            /// every DeviceEventEntity shares the cached send count.
            /// </summary>
            private static int _sendCount = int.MinValue;

            #region Private properties

            /// <summary>
            /// The value is loaded on the first read and reloaded whenever
            /// SystemSettingEntityMarkerValid reports false, so an edited setting is picked up
            /// without a restart. A missing setting returns 0 without caching, so the next read
            /// queries again. A non-numeric value makes Convert.ToInt32 throw a FormatException.
            /// </summary>
            private int SendCount
            {
                get
                {
                    SystemSetting s;
                    // The first branch handles a value that has never been loaded. The else-if
                    // branch refreshes a cached value only when the setting entities have been
                    // marked invalid.
                    if (_sendCount == int.MinValue)
                    {
                        s = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("GenericSendCount");
                        if (s == null)
                            return 0;
                        _sendCount = Convert.ToInt32(s.Value.ToString());
                    }
                    else if (!WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.SystemSettingEntityMarkerValid())
                    {
                        s = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("GenericSendCount");
                        if (s == null)
                            return 0;
                        _sendCount = Convert.ToInt32(s.Value.ToString());
                    }
                    // Reached with the cached value when it is loaded and the marker is still
                    // valid; no settings lookup happens on this path.
                    return _sendCount;
                }
            }

            /// <summary>
            /// Hours of historic events to keep, read once from the business-layer configuration
            /// section and then cached in the static field.
            /// </summary>
            private int HistoricalLimitHours
            {
                get
                {
                    // A parsed value is cached, so later edits to the configuration are not seen
                    // until the process restarts.
                    if (_historicalLimit == -1)
                    {
                        var cfg = ConfigHelper.GetSection("welreRel.server/welreRel.server.businessLayer");
                        if (cfg != null)
                        {
                            var v = cfg.GetValue("noOfHoursToSaveHistoricEvents");
                            var parsed = false;
                            // int.TryParse writes 0 into the field when parsing fails. For
                            // example, "abc" leaves _historicalLimit at 0 until the fallback below
                            // overwrites it.
                            if (v != null)
                                parsed = int.TryParse(v, out _historicalLimit);
                            // Covers both an absent key and an unparsable one. For example, "48"
                            // gives 48 hours, while "" or "x" gives 240 hours and a warning.
                            // Without the reset, a failed parse would leave 0 cached and never
                            // retry.
                            if (v == null || !parsed)
                            {
                                LogHelper.Logger.LogWarning(LogSource,
                                                            "Could not parse noOfHoursToSaveHistoricEvents in settings. Value will be set to 240 hours.");
                                _historicalLimit = 240;
                            }
                        }
                    }
                    // Returns -1 when the configuration section does not exist, because nothing
                    // above changes the field in that case.
                    return _historicalLimit;
                }
            }

            #endregion

            #region Public methods

            /// <summary>
            /// Reads the in-memory value kept by IntraCommunicationStore. SetNextRecalcOccasion
            /// writes the same value there after persisting it as a system state.
            /// </summary>
            public DateTime GetNextRecalcOccasion(ref StatesAccess.SystemStateEntity stateAccess)
            {
                return IntraCommunicationStore.GetNextRecalcOccasion();
            }

            /// <summary>
            /// Recalculates the events for fromDate..toDate, replaces the internally calculated
            /// events in EventCache and rebuilds the timeline, extending ten days past toDate. The
            /// return value is toDate minus 30 minutes. For example, toDate 23:59:59.999 gives
            /// 23:29:59.999, which callers can use as the next recalculation point. Exceptions from
            /// the steps after the merge propagate, and the finally block still logs the total
            /// time.
            /// </summary>
            public DateTime? RecalcDeviceEvents(ref DeviceAccess.DeviceEntity deviceAccess,
                                                DateTime fromDate, DateTime toDate, bool onlyEnqueueFutureEvents)
            {
                //Initiate variables used to time performance of calculation and enqueuing.
                DateTime? debugRecalcStartTime = null;
                // Timing starts only while debug logging is on. Both timing logs check HasValue,
                // so switching debug logging on mid-run cannot dereference an empty start time.
                if (LogHelper.DebugLogging) debugRecalcStartTime = DateTime.Now;

                
                //Calc device events (everything from schedules to sunrise/sunset devices)

                //Step 1: Get the ScheduleEntity and get the active Schedule Mode
                CalcAccess.ScheduleEntity schCalcAccess = new CalcAccess.ScheduleEntity();
                // Both calculations below and the later extension range use this same mode id, so
                // one recalculation never mixes schedule modes.
                var activeScheduleMode = WelreRel.Server.BusinessAccess.BusinessInstances.ScheduleMode.GetActiveScheduleMode();
                // When no active mode is returned, StaticStore.ActiveScheduleModeId is used
                // instead.
                int scheduleModeId = activeScheduleMode != null ? activeScheduleMode.ID : StaticStore.ActiveScheduleModeId;

                //Step 2: Calc events from schedules working directly on devices
                var eventsCalculatedFromSchedules = CalcDeviceEventsForSchedules(ref schCalcAccess, scheduleModeId, fromDate, toDate, false);

                //Step 3: Calc events from group schedules working with device groups
                var eventsCalculatedFromGroupSchedules = CalcDeviceEventsForGroupSchedules(ref schCalcAccess, scheduleModeId, fromDate, toDate, false);

                //Log debug info
                if (LogHelper.DebugLogging)
                {
                    // Logged before the deletion so the counts reflect the raw calculation, before
                    // compensation and merging change them.
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format(
                                                  "Recalc of lightweightDevice events resulted in {2} schedule events and {3} group schedule events. Now deleting scheduled events between {0} and {1}.",
                                                  fromDate, toDate, eventsCalculatedFromSchedules.Count, eventsCalculatedFromGroupSchedules.Count)
                        );
                }

                //Step 4: Delete all non historic scheduled events in range from date yyyy-mm-dd00:00:00Z to date yyyy-mm-dd23:59:59.999Z
                EventCache.DeleteScheduledEventsByPeriod(fromDate, toDate, EventSourceInternalCalc);

                //Step 5: Retrieve all events from the calulation and prepare a list from the dictionaries
                var evts = new List<DeviceEvent>(eventsCalculatedFromSchedules.Count + eventsCalculatedFromGroupSchedules.Count);
                // The cache deletion for the period has already happened at this point, so the new
                // events will replace the old calculated ones rather than sit beside them.
                evts.AddRange(eventsCalculatedFromSchedules);
                // Schedule and group schedule events are concatenated without deduplication. The
                // sort, compensation and GetListWithDeviceEventsMergedV2 steps that follow work on
                // the combined list.
                evts.AddRange(eventsCalculatedFromGroupSchedules);

                //Step 6: Sort events
                evts = evts.OrderBy(e => e.Date).ToList();

                //Step 7: Compensation events
                //If any events are existing
                if (evts.Count > 0)
                {
                    //Handle and adjust the events due to the generation of compensation events.
                    evts = schCalcAccess.HandleGenerationOfCompensationEvents(evts, fromDate, toDate);
                }

                // This measures the calculation part only, up to compensation handling. The merge
                // and everything that stores events are counted only by the total time logged in
                // the finally block.
                if (debugRecalcStartTime.HasValue && LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Part recalc took {0} ms.",
                                                            DateTime.Now.Subtract(debugRecalcStartTime.Value).TotalMilliseconds));

                //Merge events
                evts = EventUtils.GetListWithDeviceEventsMergedV2(ref evts);

                // Everything from the purge of precalculated events onwards sits inside the try,
                // so the total timing is logged even when enqueueing or timeline building throws.
                try
                {
                    //Step 8: Remove all non-historic events in store
                    EventCache.PurgePrecalculatedDeviceEvents();

                    //Step 9: Optimize events due to sunrise/sunset settings and "consumption patters"

                    //Check if any devices in the resulting events has some manipulation set due to sunriseandsunset rules.
                    if (evts.Any(evt => evt.Devices.Any(dev => (dev.TurnOffAtSunrise && !dev.TurnOnAtSunset) || (!dev.TurnOffAtSunrise && dev.TurnOnAtSunset))))
                    {
                        //It was so locate those events, and adjust the events.
                        evts = EventUtils.AdjustEventsForSunriseSunsetRules(evts);
                    }

                    //Step 10: Enqueue events and carry out
                    QueueDeviceEvents(evts, onlyEnqueueFutureEvents);

                    //Step 11: Get the events for our optimization range again - as we may have adjusted it during the enqueue run.

                    //Some calculation, the value 10 is general and may need to be adjusted
                    var startOfOptimizationRange = toDate.AddMilliseconds(1);
                    // The extension range starts right after toDate and lasts ten days. For
                    // example, toDate 23:59:59.999 on day D gives a start of 00:00:00.000 on day
                    // D+1 and an end of 00:00:00.000 on day D+11.
                    var endOfOptimizationRange = startOfOptimizationRange.AddDays(10);

                    //Do calcs on new range. We need to do this again as all events may not have been enqueued yet
                    var eventsCalculatedFromSchedulesAfterEnqueue = CalcDeviceEventsForSchedules(ref schCalcAccess, scheduleModeId, startOfOptimizationRange,
                                                                                                 endOfOptimizationRange, false);
                    // Both extension calculations reuse schCalcAccess with compensation generation
                    // off. Their events go only to the timeline below, not to EventCache.
                    var eventsCalculatedFromGroupSchedulesAfterEnqueue = CalcDeviceEventsForGroupSchedules(ref schCalcAccess, scheduleModeId, startOfOptimizationRange,
                                                                                                           endOfOptimizationRange, false);

                    //Re-use of "old" variable evts
                    evts.AddRange(eventsCalculatedFromSchedulesAfterEnqueue);
                    // evts now holds the window that was just enqueued plus the unsorted extension
                    // events. QueueDeviceEventsToInternalTimeline sorts by date itself, so no sort
                    // is needed here.
                    evts.AddRange(eventsCalculatedFromGroupSchedulesAfterEnqueue);

                    //Step 12: Again Optimize events due to sunrise/sunset settings and "consumption patters"
                    //(See above)

                    if (evts.Any(evt => evt.Devices.Any(dev => (dev.TurnOffAtSunrise && !dev.TurnOnAtSunset) || (!dev.TurnOffAtSunrise && dev.TurnOnAtSunset))))
                    {
                        // Sunrise/sunset adjustment runs again over the combined list, because the
                        // extension events have not been through it yet.
                        evts = EventUtils.AdjustEventsForSunriseSunsetRules(evts);
                    }

                    //Step 13: Save events to next batch
                    var nextBatchEvents = evts;

                    //Step 14: Queue next batch events
                    QueueDeviceEventsToInternalTimeline(nextBatchEvents, scheduleModeId, ref schCalcAccess);

                    //Return the offset
                    return toDate.AddMinutes(-30);
                } finally
                {
                    // Runs on both the normal and the exceptional path, logging the time from the
                    // start of the recalculation.
                    if (debugRecalcStartTime.HasValue && LogHelper.DebugLogging)
                        LogHelper.Logger.LogDebug(LogSource,
                                                  string.Format("Total recalc took {0} ms.",
                                                                DateTime.Now.Subtract(debugRecalcStartTime.Value).TotalMilliseconds));
                }
            }

            /// <summary>
            /// Persists the next recalculation time as a system state and mirrors it into
            /// IntraCommunicationStore, where GetNextRecalcOccasion reads it.
            /// </summary>
            public void SetNextRecalcOccasion(DateTime nextOccasion)
            {
                var stateAccess = WelreRel.Server.BusinessAccess.BusinessInstances.SystemState;
                // On first use the state is created as non-deletable with the DateTime data type.
                // Later calls update the existing state found by the same name.
                var state = stateAccess.GetSystemStateByName("Calc_NextScheduleCalc_DateTime") ?? new SystemState
                                                                                                      {
                                                                                                          DataType = "System.DateTime",
                                                                                                          CanBeDeleted = false,
                                                                                                          ReadOnly = false,
                                                                                                          Name = "Calc_NextScheduleCalc_DateTime"
                                                                                                      };
                state.Value = nextOccasion;
                stateAccess.SaveSystemState(state);
                // The in-memory copy is set only after SaveSystemState returns, so a failed save
                // leaves the in-memory time unchanged.
                IntraCommunicationStore.SetNextRecalcOccasion(nextOccasion);
            }

            /// <summary>
            /// Removes the precalculated events from the cache and pulls the next recalculation
            /// close, so the schedule is rebuilt soon.
            /// </summary>
            public void PurgePrecalculatedDeviceEvents()
            {
                EventCache.PurgePrecalculatedDeviceEvents();
                IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
                // Setting the forced flag makes the next ValidateAndAdjustMismatchingDeviceStates2
                // call pass its NeedsEval check and revalidate device states.
                InvocationEvalStateHelper.ForceEval();
            }

            /// <summary>
            /// Same follow-up as PurgePrecalculatedDeviceEvents: it schedules an early
            /// recalculation and forces a state evaluation after the future events are cancelled.
            /// </summary>
            public void CancelAllFutureDeviceEvents()
            {
                EventCache.CancelAllFutureDeviceEvents();
                IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
                InvocationEvalStateHelper.ForceEval();
            }

            /// <summary>
            /// Saves one cache wrapper per device of the event and returns the total number of
            /// scheduled events in the cache, not the number added. An event with no devices saves
            /// nothing and returns 0.
            /// </summary>
            public int QueueDeviceEvent(DeviceEvent evt)
            {
                var ss = GetWrapperObjectsFromEntity(evt);
                var count = 0;
                foreach (var s in ss)
                {
                    EventCache.SaveScheduledDeviceEvent(s);
                    // The cache total is re-read after each save, so the value returned is the
                    // count after the last wrapper was stored.
                    count = EventCache.GetScheduledDeviceEvents().Count;
                }
                return count;
            }

            /// <summary>
            /// Saves the events to EventCache in date order, one wrapper per device. Events flagged
            /// RemoveAfterCalcComplete are always skipped. The return value is the cache total
            /// afterwards, not the number saved by this call.
            /// </summary>
            public int QueueDeviceEvents(List<DeviceEvent> evts, bool onlyEnqueueFutureEvents)
            {
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Queuing {0} events. Enqueue of future-only-events is {1}.", evts.Count, onlyEnqueueFutureEvents));

                IEnumerator<DeviceEvent> ee;
                // Future-only mode keeps events dated at or after now minus 30 seconds. For
                // example, at 12:00:00 an event at 11:59:40 is kept and one at 11:59:20 is
                // dropped. The slack lets events stamped with DateTime.Now just before this call
                // still pass.
                if (onlyEnqueueFutureEvents)
                    // do not enqueue entire replacement package - only add events that are in the future.
                    ee = evts.Where(evt => !evt.RemoveAfterCalcComplete && evt.Date.CompareTo(DateTime.Now.AddSeconds(-30)) >= 0)
                              .OrderBy(evt => evt.Date).GetEnumerator();
                else
                    ee = evts.Where(evt => !evt.RemoveAfterCalcComplete).OrderBy(evt => evt.Date).GetEnumerator();

                var count = 0;
                var start = DateTime.Now;
                // Each event yields one wrapper per non-null device, so count tallies wrappers.
                // For example, one event for three devices adds 3.
                while (ee.MoveNext())
                {
                    var ss = GetWrapperObjectsFromEntity(ee.Current);
                    foreach (var s in ss)
                    {
                        EventCache.SaveScheduledDeviceEvent(s);
                        count++;
                    }
                }
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Finished saving {0} events in {1} ms.", count, DateTime.Now.Subtract(start).TotalMilliseconds));

                // count is replaced by the cache total, so the tally above is used only in the
                // debug log.
                count = EventCache.GetScheduledDeviceEvents().Count;
                return count;
            }

            /// <summary>
            /// Rebuilds the timeline from the given events, then gives each device whose first
            /// entry lies in the future an extra entry at the current time carrying its expected
            /// state. The device thus has a known state from now until its first calculated change.
            /// Returns the number of timeline entries.
            /// </summary>
            public int QueueDeviceEventsToInternalTimeline(List<DeviceEvent> evts, int scheduleModeId, ref CalcAccess.ScheduleEntity access)
            {
                TimelineHelper.ClearTimeline();
                // The query is deferred, so filtering and sorting happen when MoveNext runs below,
                // after the timeline has been cleared.
                var ee = evts.Where(evt => !evt.RemoveAfterCalcComplete).OrderBy(evt => evt.Date).GetEnumerator();
                if (LogHelper.DebugLogging)
                {
                    // Counting enumerates the list a second time. This happens only when debug
                    // logging is on.
                    var c = evts.Where(evt => !evt.RemoveAfterCalcComplete).Count();
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Queuing {0} events to timeline.", c));
                }
                TimelineHelper.ClearTimeline();
                while (ee.MoveNext())
                {
                    TimelineHelper.AddToTimeline(ee.Current);
                }

                var deviceIdsInTimeline = TimelineHelper.GetDeviceIdsInTimeline();
                foreach (var deviceId in deviceIdsInTimeline)
                {
                    //ok so it's ok if the lightweightDevice has a later entry ok... but if we don't have any entries
                    //at all for recent history we fill in the blanks with a "calc if needed" entry.
                    var firstEntry = TimelineHelper.GetFirstEntryByDeviceId(deviceId);
                    // A device returned by GetDeviceIdsInTimeline has at least one entry, but the
                    // null check keeps a device without a first entry from being touched.
                    if (firstEntry != null)
                    {
                        // Only devices whose earliest entry lies after now get a filler. For
                        // example, a first entry at 18:00 with now at 15:00 adds the expected
                        // state at 15:00. A first entry at or before now adds nothing.
                        if (firstEntry.Value.CompareTo(DateTime.Now) > 0)
                        {
                            var state = access.GetExpectedDeviceStateContainerByDeviceIdAndDate(deviceId, scheduleModeId, DateTime.Now,
                                                                                                ScheduleCalculationMode.Default);
                            // When the schedule gives no expected state for now, the device keeps
                            // only its later entries.
                            if (state != null)
                            {
                                TimelineHelper.AddToTimeline(deviceId, DateTime.Now, state.Value);
                            }
                        }
                    }
                }

                // The count includes the filler entries added in the loop above.
                return TimelineHelper.Count;
            }

            /// <summary>
            /// Re-sends the current state of all enabled on/off or dimmable devices. Under
            /// GlobalPadlock it builds one forced SyncQueue event per device, then clears the
            /// execution queue, cancels all future cached events, and queues the sync events.
            /// </summary>
            public void SyncAllDevicesNow()
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    List<DeviceEvent> syncEvts = new List<DeviceEvent>();
                    var dev = WelreRel.Server.BusinessAccess.BusinessInstances.Device;
                    var dact = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                    // The array captures the enabled devices while the lock is held, so the loop
                    // works on one fixed snapshot.
                    var allDevices = dev.GetDevices().Where(d => d.Enabled).ToArray();
                    foreach (var device in allDevices)
                    {
                        //We can only sync on/off and some dim 
                        if (device.Features.Contains(DeviceFeature.Dim)
                        ||  device.Features.Contains(DeviceFeature.DimPercent)
                        ||  device.Features.Contains(DeviceFeature.TurnOff)
                        ||  device.Features.Contains(DeviceFeature.TurnOn))
                        {
                            DeviceEvent evt = new DeviceEvent();
                            DeviceState state = device.CurrentState;
                            int? dimLvl = device.CurrentDimLevel;
                            // Devices without a known current state get no event and no log line
                            // here, unlike SyncAutoSyncDevices, which logs them.
                            if (state != null)
                            {
                                var actions = dact.GetDeviceActionsByResultingStateId(state.ID);
                                // The current state must map back to exactly one action. With zero
                                // or several candidate actions the device is skipped with a
                                // warning, because the action to send would be ambiguous or
                                // missing.
                                if (actions.Length != 1)
                                {
                                    var msg =
                                        string.Format(
                                            "None or more than one matching action for resulting state with id {1} found. Could not sync lightweightDevice {0}.",
                                            device.ID,
                                            state.ID);
                                    LogHelper.Logger.LogWarning(LogSource, msg);
                                    // Skips only this device; the remaining devices are still
                                    // synchronized.
                                    continue;
                                }

                                evt.Action = actions[0];
                                evt.DimLevel = dimLvl;
                                evt.AutoGenerated = false;
                                evt.CalculationMode = ScheduleCalculationMode.Default;
                                // Dated now, so the future-only filter in QueueDeviceEvents keeps
                                // the event unless building the list took longer than its
                                // 30-second window.
                                evt.Date = DateTime.Now;
                                evt.DebugInfo = "SynchAllDevicesNow";
                                // A single-device list, so QueueDeviceEvents stores exactly one
                                // cache wrapper for this event.
                                evt.Devices = new[] { device }.ToList();
                                // Forced has no effect on sending for SyncQueue events.
                                // IsOkToSendExpiredCommand already returns true for that source
                                // before it looks at Forced, unless the device is in manual mode.
                                evt.Forced = true;
                                evt.IsLightweight = false;
                                evt.RemoveAfterCalcComplete = false;
                                // The SyncQueue source also makes
                                // ShouldBeMarkedAsHistoricInsteadOfBeingCarriedOut return false,
                                // so once due the event is executed instead of being marked
                                // historic.
                                evt.Source = "SyncQueue";
                                syncEvts.Add(evt);
                            }
                        }
                    }

                    //First clear the queue
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                    // Both steps run under ExecutionQueuePadLock, so nothing can be enqueued
                    // between clearing the queue and queueing the sync events.
                    lock (LockHelper.ExecutionQueuePadLock)
                    {
                        // Clearing first drops commands that are waiting to be sent, so only the
                        // re-sent current states remain queued.
                        BusinessInstances.ExecutionQueue.ClearQueue();

                        // Also schedules an early recalculation and forces a state evaluation, so
                        // the cancelled schedule events are recalculated afterwards.
                        CancelAllFutureDeviceEvents();

                        //Then queue the current state on every lightweightDevice to the sync queue
                        QueueDeviceEvents(syncEvts, true);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                }
                // Logged after the outer lock block ends, mirroring the LogLockTaken call made
                // before it.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }

            /// <summary>
            /// Same flow as SyncAllDevicesNow, limited to devices with AutoSynchronizeAllowed.
            /// Devices without a current state are logged here instead of being skipped silently.
            /// </summary>
            public void SyncAutoSyncDevices()
            {
                // GetDevices is called before the lock, while the AutoSynchronizeAllowed filter is
                // applied lazily inside the loop.
                var allDevices = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices().Where(d => d.AutoSynchronizeAllowed).GetEnumerator();
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    List<DeviceEvent> syncEvts = new List<DeviceEvent>();
                    while (allDevices.MoveNext())
                    {
                        var device = allDevices.Current;
                        // Null entries from the device list are skipped.
                        if (device != null)
                        {
                            if (device.Enabled)
                            {
                                //We can only sync on/off and some dim 
                                if (device.Features.Contains(DeviceFeature.Dim)
                                ||  device.Features.Contains(DeviceFeature.DimPercent)
                                ||  device.Features.Contains(DeviceFeature.TurnOff)
                                ||  device.Features.Contains(DeviceFeature.TurnOn))
                                {
                                    DeviceEvent evt = new DeviceEvent();
                                    DeviceState state = device.CurrentState;
                                    int? dimLvl = device.CurrentDimLevel;
                                    if (state != null)
                                    {
                                        var actions = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction.GetDeviceActionsByResultingStateId(state.ID);
                                        if (actions.Length != 1)
                                        {
                                            var msg =
                                                string.Format(
                                                    "None or more than one matching action for resulting state with id {1} found. Could not sync lightweightDevice {0}.",
                                                    device.ID,
                                                    state.ID);
                                            LogHelper.Logger.LogWarning(LogSource, msg);
                                            // Skips this device only; the loop continues with the
                                            // next one.
                                            continue;
                                        }

                                        // Logged only for devices that actually get a sync event.
                                        LogHelper.Logger.LogInfo(LogSource, string.Format("{0} is now being synchronized.", LogHelper.BuildDeviceString(device)));
                                        evt.Action = actions[0];
                                        evt.DimLevel = dimLvl;
                                        evt.AutoGenerated = false;
                                        evt.CalculationMode = ScheduleCalculationMode.Default;
                                        evt.Date = DateTime.Now;
                                        evt.DebugInfo = "SynchAllDevicesNow";
                                        // The Devices list is built from the device through ToList
                                        // instead of the array form used in SyncAllDevicesNow.
                                        evt.Devices = device.ToList();
                                        evt.Forced = true;
                                        evt.IsLightweight = false;
                                        evt.RemoveAfterCalcComplete = false;
                                        evt.Source = "SyncQueue";
                                        syncEvts.Add(evt);
                                    }
                                    else
                                    {
                                        // Disabled devices and devices without a sync-capable
                                        // feature are skipped silently; only a missing state is
                                        // logged.
                                        LogHelper.Logger.LogStatus(LogSource, string.Format("{0} has an invalid state and cannot be synchronized.", LogHelper.BuildDeviceString(device)));
                                    }
                                }
                            }

                        }
                    }

                    
                    //First clear the queue
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                    lock (LockHelper.ExecutionQueuePadLock)
                    {
                        BusinessInstances.ExecutionQueue.ClearQueue();

                        // The future events of all devices are cancelled, not only those of the
                        // synchronized devices.
                        CancelAllFutureDeviceEvents();

                        //Then queue the current state on every lightweightDevice to the sync queue
                        QueueDeviceEvents(syncEvts, true);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }

            /// <summary>
            /// Re-sends the current state of one device. An unknown id returns before any queue is
            /// touched. Otherwise the whole execution queue is cleared and all future events are
            /// cancelled, even when GetSynchronizationEvents returns no event.
            /// </summary>
            public void SyncDeviceNow(int deviceId)
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {

                    var device = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDeviceById(deviceId);
                    if (device == null) return;

                    // Returns an empty list for a disabled device, a device without a sync-capable
                    // feature, an unknown state or an ambiguous action.
                    var syncEvents = GetSynchronizationEvents(device);
                    
                    //First clear the queue
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                    lock (LockHelper.ExecutionQueuePadLock)
                    {
                        BusinessInstances.ExecutionQueue.ClearQueue();

                        // All future cached events are cancelled, not only this device's events.
                        CancelAllFutureDeviceEvents();

                        //Then queue the current state on every lightweightDevice to the sync queue
                        QueueDeviceEvents(syncEvents, true);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }

            /// <summary>
            /// Builds at most one forced SyncQueue event for the device. SyncDeviceNow and
            /// SyncDeviceGroupNow share it so they follow the same rules as the bulk sync methods.
            /// </summary>
            private static List<DeviceEvent> GetSynchronizationEvents(Device device)
            {
                // Capacity 2 is only a preallocation; the method adds at most one event.
                List<DeviceEvent> syncEvts = new List<DeviceEvent>(2);
                if (device.Enabled)
                {
                    //We can only sync on/off and some dim 
                    if (device.Features.Contains(DeviceFeature.Dim)
                    ||  device.Features.Contains(DeviceFeature.DimPercent)
                    ||  device.Features.Contains(DeviceFeature.TurnOff)
                    ||  device.Features.Contains(DeviceFeature.TurnOn))
                    {
                        DeviceEvent evt = new DeviceEvent();
                        DeviceState state = device.CurrentState;
                        int? dimLvl = device.CurrentDimLevel;
                        if (state != null)
                        {
                            var actions = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction.GetDeviceActionsByResultingStateId(state.ID);
                            // With zero or several actions for the state a warning is logged and
                            // the list stays empty.
                            if (actions.Length != 1)
                            {
                                var msg =
                                    string.Format(
                                        "None or more than one matching action for resulting state with id {1} found. Could not sync lightweightDevice {0}.",
                                        device.ID,
                                        state.ID);
                                LogHelper.Logger.LogWarning(LogSource, msg);

                            }
                            else
                            {

                                LogHelper.Logger.LogInfo(LogSource, string.Format("{0} is now being synchronized.", LogHelper.BuildDeviceString(device)));
                                evt.Action = actions[0];
                                evt.DimLevel = dimLvl;
                                evt.AutoGenerated = false;
                                evt.CalculationMode = ScheduleCalculationMode.Default;
                                evt.Date = DateTime.Now;
                                evt.DebugInfo = "SynchAllDevicesNow";
                                evt.Devices = new[] { device }.ToList();
                                evt.Forced = true;
                                evt.IsLightweight = false;
                                evt.RemoveAfterCalcComplete = false;
                                evt.Source = "SyncQueue";
                                syncEvts.Add(evt);
                            }
                        }
                        else
                        {
                            LogHelper.Logger.LogStatus(LogSource, string.Format("{0} has an invalid state and cannot be synchronized.", LogHelper.BuildDeviceString(device)));
                        }
                    }
                }

                // An empty list is a normal result, and callers still clear the queue afterwards.
                return syncEvts;
            }

            /// <summary>
            /// Synchronizes the enabled devices of one group through GetSynchronizationEvents. An
            /// unknown group id returns before anything is changed. A known group clears the whole
            /// execution queue and cancels all future events, even when it yields no events.
            /// </summary>
            public void SyncDeviceGroupNow(int deviceGroupId)
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    List<DeviceEvent> syncEvts = new List<DeviceEvent>();
                    var group = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceGroup.GetDeviceGroupById(deviceGroupId);
                    if (group == null) return;
                    // Disabled devices are filtered here, and GetSynchronizationEvents checks
                    // Enabled again.
                    var allDevices =
                        WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevicesByDeviceGroupId(deviceGroupId).Where(d => d.Enabled);
                    foreach (var device in allDevices)
                    {
                        // Each device adds zero or one event, so syncEvts may stay empty.
                        syncEvts.AddRange(GetSynchronizationEvents(device));
                    }

                    //First clear the queue
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                    lock (LockHelper.ExecutionQueuePadLock)
                    {
                        BusinessInstances.ExecutionQueue.ClearQueue();

                        // Future cached events of devices outside the group are cancelled as well.
                        CancelAllFutureDeviceEvents();

                        //Then queue the current state on every lightweightDevice to the sync queue
                        QueueDeviceEvents(syncEvts, true);
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }

            /// <summary>
            /// Applies one action to every device of a group by calling PerformActionByDeviceId per
            /// device. Id -1 selects the devices with no group, meaning a null Group or a group
            /// whose ID is -1. An exception for one device stops the remaining devices.
            /// </summary>
            public void PerformActionByDeviceGroupId(int deviceGroupId, bool switchToSemiAuto, int actionId, int? dimLvl, bool enqueueToExecutionQueue,
                                                     bool deviceStateIsExpectedToRepresentActualState, ActionMetadata metadata)
            {
                var group = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceGroup.GetDeviceGroupById(deviceGroupId);
                // The group is looked up only for this log line; device selection below uses the
                // device list alone.
                LogHelper.Logger.LogStatus(LogSource,
                                           string.Format("{0} got a request for action. Switch to semi-auto is set to {1}, action is {2} and dim level is {3}.",
                                                         LogHelper.BuildDeviceGroupString(group), switchToSemiAuto, actionId,
                                                         dimLvl.HasValue ? dimLvl.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));

                var devices = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices(true);
                IEnumerator<int> deviceIds;
                // -1 never matches a real group in the else branch, because only devices whose
                // group id equals deviceGroupId are taken there.
                if (deviceGroupId == -1)
                {
                    //Devices without a group
                    deviceIds = devices.Where(device => device.Group == null || device.Group.ID == -1).Select(device => device.ID).GetEnumerator();
                }
                else
                {
                    deviceIds = devices.Where(device => device.Group != null && device.Group.ID == deviceGroupId).Select(device => device.ID).GetEnumerator();
                }

                // The enumerator is lazy, so the device filter runs as each id is pulled.
                while (deviceIds.MoveNext())
                {
                    PerformActionByDeviceId(deviceIds.Current, switchToSemiAuto, actionId, dimLvl, enqueueToExecutionQueue, deviceStateIsExpectedToRepresentActualState, metadata);
                }
            }

            /// <summary>
            /// Handles a manual action on one device. It validates the device and action,
            /// normalizes the dim level, and optionally enqueues the command with retries. It
            /// always records consumption, then switches the device to semi-auto mode while
            /// remembering the state it had before. A missing device or action throws
            /// InvalidOperationException. A switchToSemiAuto of false throws NotSupportedException,
            /// but only after the enqueue and the consumption record have happened.
            /// </summary>
            public void PerformActionByDeviceId(int deviceId, bool switchToSemiAuto, int actionId, int? dimLvl, bool enqueueToExecutionQueue,
                                                bool deviceStateIsExpectedToRepresentActualState, ActionMetadata metadata)
            {
                var action = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction.GetDeviceActionById(actionId);
                var device = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDeviceById(deviceId);
                string msg;

                if (device == null)
                {
                    msg = string.Format("Device with id {0} was requested but does not exist.", deviceId);
                    LogHelper.Logger.LogError(LogSource, msg);
                    throw new InvalidOperationException(msg);
                }

                LogHelper.Logger.LogStatus(LogSource,
                                           string.Format("{0} got a request for action. Switch to semi-auto is set to {1}, action is {2} and dim level is {3}.",
                                                         LogHelper.BuildDeviceString(device), switchToSemiAuto, actionId,
                                                         dimLvl.HasValue ? dimLvl.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));

                //Remember the state to match while in semi auto mode
                int? matchingDimLevel;
                // 0 remains the matching state id when neither the semi-auto snapshot nor the
                // current state supplies one.
                int matchingStateId = 0;
                bool alreadyInSemiAutoMode = false;
                // A device already in semi-auto keeps its original snapshot, so repeated manual
                // actions still return it to the state held before the first one.
                if (device.InSemiAutoMode)
                {
                    matchingDimLevel = device.SemiAutoWhileMatchingDimLevel;
                    if (device.SemiAutoWhileMatchingStateId.HasValue)
                        matchingStateId = device.SemiAutoWhileMatchingStateId.Value;
                    alreadyInSemiAutoMode = true;
                }
                else
                {
                    // This snapshot is taken before the action below changes the device's current
                    // state.
                    matchingDimLevel = device.CurrentDimLevel;
                    // A missing CurrentState leaves the matching state id at 0. The null check on
                    // action comes only afterwards.
                    if (device.CurrentState != null)
                        matchingStateId = device.CurrentState.ID;
                }

                // Checked after the snapshot; the snapshot only reads the device, so throwing here
                // leaves no changes behind.
                if (action == null)
                {
                    msg = string.Format("Action with id {0} was requested but does not exist.", actionId);
                    LogHelper.Logger.LogError(LogSource, msg);
                    throw new InvalidOperationException(msg);
                }

                // A turn-on with a dim level other than 100 is forced to 100 on devices without
                // DimPercent. For example, turn-on at 40 becomes 100, while on a DimPercent device
                // it stays 40.
                if (actionId == IdConstants.DeviceActionTurnOnId && dimLvl.HasValue && dimLvl.Value != 100 && !device.Features.Contains(DeviceFeature.DimPercent))
                {
                    dimLvl = 100;
                }
                else if (actionId == IdConstants.DeviceActionTurnOffId && dimLvl.HasValue && dimLvl.Value > 0)
                {
                    LogHelper.Logger.LogWarning(LogSource,
                                                string.Format(
                                                    "{0} got a requested turn off action and dim level {1} but this combination is not supported. Setting dim level to NULL.",
                                                    LogHelper.BuildDeviceString(device), dimLvl.Value));
                    dimLvl = null;
                }

                if (enqueueToExecutionQueue)
                {
                    // The entry set carries the main command plus retry entries, built with the
                    // current SendCount and the generic state lock period.
                    DeviceActionEntrySet es = EventPreparatorHelper.GetEntrySet(device, action, dimLvl, SendCount, SettingsPool.GenericStateLockPeriod,
                                                                                LoopSourceType.PerformedAction, "PerformedAction", metadata);
                    BusinessInstances.ExecutionQueue.Enqueue(es.Main);
                    // Unlike the retries of the periodic cycle, these retries are enqueued
                    // immediately after the main entry.
                    BusinessInstances.ExecutionQueue.Enqueue(es.Retries);
                }

                // Consumption is stored even when nothing was enqueued, using the normalized dim
                // level.
                BusinessInstances.ConsumptionTracker.StoreEvent(device, action, dimLvl, DateTime.Now);

                if (switchToSemiAuto)
                {
                    // When the caller's state is not expected to show the real outcome, the device
                    // is set to the action's resulting state and the normalized dim level.
                    if (!deviceStateIsExpectedToRepresentActualState)
                    {
                        device.CurrentDimLevel = dimLvl;
                        device.CurrentState = action.ResultingState;
                    }

                    // The device is saved unless it is already in semi-auto and the state is
                    // expected to represent the actual state. For example, already semi-auto with
                    // true skips the save, while already semi-auto with false saves again.
                    if (!alreadyInSemiAutoMode || !deviceStateIsExpectedToRepresentActualState)
                    {
                        device.SemiAutoWhileMatchingDimLevel = matchingDimLevel;
                        device.SemiAutoWhileMatchingStateId = matchingStateId;
                        device.ModeType = DeviceModeType.SemiAuto;
                        // The mode object is lightweight and carries only the semi-auto id for
                        // SaveDevice.
                        device.Mode = new DeviceMode { ID = IdConstants.DeviceModeSemiAutoId, IsLightweight = true };
                        WelreRel.Server.BusinessAccess.BusinessInstances.Device.SaveDevice(device, false);
                    }
                }
                else
                {
                    throw new NotSupportedException("Only supports switch to semi auto");
                }
            }

            /// <summary>
            /// Delegates to EventCache. PullAndExecuteEventStackV2 uses the answer to choose
            /// between expired-event handling and state validation.
            /// </summary>
            public bool HasScheduledDeviceEventsThatHasExpired()
            {
                return EventCache.HasScheduledDeviceEventsThatHasExpired();
            }

            /// <summary>
            /// Deletes historic events older than the configured number of hours before now. With
            /// the 240-hour fallback, the cutoff lies ten days back.
            /// </summary>
            public void DeleteExpiredHistoricEvents()
            {
                var limit = DateTime.Now.AddHours(-HistoricalLimitHours);
                EventCache.DeleteHistoricEventsOlderThanDate(limit);
            }

            /// <summary>
            /// Retrieves all the device events within a specified time frame.
            /// </summary>
            /// <param name="fromDate">From date</param>
            /// <param name="toDate">To date</param>
            /// <returns>The device events within the specified time frame</returns>
            public DeviceEvent[] GetScheduledDeviceEventsByPeriod(DateTime fromDate, DateTime toDate)
            {
                var q = EventCache.GetScheduledDeviceEvents();
                // Both ends of the range are inclusive. Executed and cancelled events are
                // excluded.
                var en = q.Where(evt => evt.Date.CompareTo(toDate) <= 0 && evt.Date.CompareTo(fromDate) >= 0 && !evt.Executed.HasValue && !evt.Cancelled);

                var exp = en.GetEnumerator();
                // Count() enumerates the query separately from the enumerator above, so the cache
                // must not change in between for the array to fill exactly.
                var entArr = new DeviceEvent[en.Count()];
                var i = 0;
                // An empty result skips the access lookups and returns a zero-length array.
                if (entArr.Length > 0)
                {
                    DeviceAccess.DeviceActionEntity actionAccess = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                    DeviceAccess.DeviceEntity deviceAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Device;

                    while (exp.MoveNext())
                    {
                        bool cancel;
                        // The cancel flag is ignored here. An event whose device is gone comes
                        // back with a placeholder lightweight device.
                        entArr[i] = DeviceEventEntity.GetEntityFromEventWrapperObject(exp.Current, ref actionAccess, ref deviceAccess, out cancel);
                        i++;
                    }
                }
                return entArr;
            }

            /// <summary>
            /// Returns the cached events dated before now that have not been executed. Events whose
            /// device no longer exists are cancelled in the cache and still returned with a
            /// placeholder device.
            /// </summary>
            public DeviceEvent[] GetExpiredEvents()
            {
                var q = EventCache.GetScheduledDeviceEvents();
                // ToList fixes the set, so the array size and the enumeration agree. Unlike
                // GetScheduledDeviceEventsByPeriod, the Cancelled flag is not filtered here.
                var e = q.Where(evt => evt.Date.CompareTo(DateTime.Now) < 0 && !evt.Executed.HasValue).ToList();
                
                var exp = e.GetEnumerator();
                var entArr = new DeviceEvent[e.Count()];
                var i = 0;
                if (entArr.Length > 0)
                {
                    DeviceAccess.DeviceActionEntity actionAccess = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                    DeviceAccess.DeviceEntity deviceAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Device;

                    while (exp.MoveNext())
                    {
                        bool cancel;
                        entArr[i] = DeviceEventEntity.GetEntityFromEventWrapperObject(exp.Current, ref actionAccess, ref deviceAccess, out cancel);
                        // The placeholder event stays in the returned array, so
                        // HandleExpiredEvents still processes it.
                        if (cancel)
                        {
                            //Oh snap the lightweightDevice does not exist in table anymore - so we cancel the event.
                            EventCache.CancelEvent(exp.Current);
                        }
                        i++;
                    }
                }
                return entArr;
            }

            /// <summary>
            /// One periodic cycle. When expired events exist, they are executed or marked historic.
            /// Otherwise device states are validated and mismatches are corrected. In both cases
            /// the retries collected in retryStorage are enqueued afterwards under the queue locks.
            /// Returns false only when state validation produces no result set.
            /// </summary>
            public bool PullAndExecuteEventStackV2(ref DeviceAccess.DeviceEntity devAccess, ref DeviceAccess.DeviceTypeEntity devTypeAccess,
                                                   ref DeviceAccess.DeviceModeEntity devModeAccess, ref DeviceAccess.DeviceActionEntity devActionAccess,
                                                   ref InvocationEngine engine,
                                                   ref ScenarioAccess.ScenarioEntity scenarioAccess, ref StatesAccess.SystemStateEntity stateAccess,
                                                   ref ScenarioAccess.ScenariosDevicesEntity scenariosDevicesAccess, ref CalcAccess.ScheduleEntity calcAccess,
                                                   ref ExecutionQueueAccess execAccess,
                                                   ref DataSourceAccess.DataSourceEntity dsAccess, ref DataSourceAccess.DataSourceValueEntity dsvAccess,
                                                   ref RuleSetEvaluationAccess evalAccess,
                                                   ref RuleAccess.EntityRuleSetEntity ruleAccess)
            {
                // Stays true in the expired-events path, because that path returns no result to
                // inspect.
                bool retVal = true;
                EventQueueOperationResult? res = null;

                //Init vars
                if (scenarioAccess == null)
                    scenarioAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario;

                //Ensure that all slave scenario states are in place
                StateValidatorEngine.ValidateScenarioStates();

                //Get send count / retry count (it is the same thing)
                IList<IList<DeviceActionEntry>> retryStorage = new List<IList<DeviceActionEntry>>(SendCount);
                // The retry count equals the send count, the same value EventPreparatorHelper uses
                // when building entry sets in this cycle.
                int genericSendCount = SendCount;

                //Get lock period for generic mssages
                TimeSpan genericStateLockPeriod = SettingsPool.GenericStateLockPeriod;

                //Get all lightweightDevice in system
                var devices = devAccess.GetDevices(true);

                //Check for expired events - which isn't necessarily bad.
                //It may occur if the service has just been started or resumed
                //In that case expired events will just be canceled.
                bool hasExpiredEvents = HasScheduledDeviceEventsThatHasExpired();

                //Handle expired events
                if (hasExpiredEvents)
                    HandleExpiredEvents(ref devAccess, ref execAccess, ref scenarioAccess,
                                        ref scenariosDevicesAccess, ref retryStorage, ref genericSendCount, ref genericStateLockPeriod);

                //Validate and fixate devices, that are not in the correct state.
                //NOTE: These might actually be semi-auto events and not be out of state.
                if (!hasExpiredEvents)
                {
                    // Runs only without expired events, so a cycle that handles expirations leaves
                    // state correction for the next cycle.
                    res = ValidateAndAdjustMismatchingDeviceStates2(ref devices, ref retryStorage, ref genericSendCount, ref genericStateLockPeriod);
                    // Failure comes only from a null validation result. An evaluation skipped
                    // because it was not needed counts as success.
                    retVal = res.Value.Success;
                }

                //Enqueue retries here
                if (retryStorage.Count > 0)
                {
                    // Retries are enqueued only after all main entries of this cycle, so each
                    // device's first attempt goes out ahead of any retry.
                    EnqueueRetries(ref execAccess, ref retryStorage);
                }

                //Cancel semi-auto mode on some of the devices if required
                if (res.HasValue && res.Value.DevicesWithSemiAutoModeCancelled != null)
                    CancelSemiAutoMode(res.Value.DevicesWithSemiAutoModeCancelled);

                // A failed validation is reported to the caller, but any retries collected before
                // it are still enqueued.
                return retVal;
            }

            /// <summary>
            /// Processes the data sources whose latest value has expired. Each one is logged,
            /// removed from the expiration list and, where a failure value is configured, given a
            /// failure value. A state evaluation is then forced so rules see the change. Errors per
            /// source are logged and the loop continues; at the outer level only
            /// NullReferenceException is caught.
            /// </summary>
            public void HandleDataSourceExpirationNotification()
            {
                try
                {
                    // Set on every path that reaches the inner try, so a non-empty expiration list
                    // leads to ForceEval unless writing a log entry throws first.
                    bool evalForced = false;

                    //Get expired data source value id(s) from the timestamp cache.
                    var expiredDataSources = DataSourceTimeStampCache.GetDataSourceIdsWithExpiredValues();

                    //Get the log accessor
                    var logAccess = WelreRel.Server.BusinessAccess.BusinessInstances.EntityLogEntry;
                    var dsAccess = WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances.DataSource;

                    //Iterate through the ids
                    for (int tmpIndex = 0; tmpIndex < expiredDataSources.Count; tmpIndex++)
                    {
                        //Store log entry
                        var e = new EntityLogEntry()
                        {
                            EntityID = expiredDataSources[tmpIndex].Key, //ref
                            Date = DateTime.Now, //current system time
                            EntityType = typeof(DataSource).Name,
                            Operation = "LatestDataSourceValueExpired",
                            OperationRelatedID = null,
                            AdditionalInfo = null
                        };
                        // The log entry is written before the data source is looked up, so even a
                        // deleted data source leaves an expiration record.
                        logAccess.SaveEntityLogEntry(e);

                        //Debug
                        if (LogHelper.DebugLogging)
                            LogHelper.Logger.LogDebug(LogSource,
                                                      string.Format("Flagged value for data source with id {0} as expired.",
                                                                    expiredDataSources[tmpIndex].Key));

                        // Errors from here on affect only the current data source; the catch below
                        // forces evaluation and moves to the next id.
                        try
                        {
                            //Remove data source id from expired objects list in cache
                            DataSourceTimeStampCache.RemoveDataSourceIdFromExpirationList(expiredDataSources[tmpIndex].Key);

                            //Get the datasource
                            var ds = dsAccess.GetDataSourceById(expiredDataSources[tmpIndex].Key, false);

                            // The id has already left the expiration list, so a deleted data
                            // source is reported once and not retried.
                            if (ds == null)
                            {
                                LogHelper.Logger.LogWarning(LogSource,
                                                      string.Format("Data source has been deleted when handling expiration notification."));
                                evalForced = true;
                                continue;
                            }

                            //Do we need to create a failure value?
                            if (!string.IsNullOrEmpty(ds.FailureValue))
                            {
                                //Some value in this data source has really expired
                                //or another data source with failure events enabled.
                                if (DataSourceTimeStampCache.DataSourceValueHasExpiredByDataSourceId(ds.ID))
                                {
                                    //We have to get it if it is due to data source event failure - so that another event can't sneek in.
                                    //If it is due to DS value expiration it is a bit redundant, but at least we can safely wrap our timeout in lock
                                    //statements
                                    BusinessInstances.DeviceEvent.HandleDataSourceExpirationNotification();
                                }

                                //Ok so no one stole the data source value expiration notification and created a new value - let's create a failure value.
                                DataSourceValue targetOutVal;
                                // A null date is passed for every data source. The expiry time
                                // held in expiredDataSources is used only in the log lines.
                                if (dsAccess.CreateAndSaveFailureValue(ds,
                                                                       /* We just get the same time from each data source as we expect they all expire at a specific point in time. We could also just have used expiredDataSources[tmpIndex].Value */
                                                                       null,
                                                                       out targetOutVal))
                                {
                                    // Logged only when a failure value was actually created and
                                    // saved.
                                    LogHelper.Logger.LogStatus(LogSource,
                                                          string.Format(
                                                              "Created failure value {0} for DataSource with ID {1} and name {2} due to expired value. DataSourceValue was defined to expire at {3}.",
                                                              targetOutVal.Value, ds.ID, ds.Name != null ? ds.Name : "N/A", expiredDataSources[tmpIndex].Value));

                                    //Debug: Find datasource value with expiration date
                                    try
                                    {
                                        // Diagnostic lookup for values whose Expires equals the
                                        // noted expiry time. Its errors are logged and do not stop
                                        // failure value handling.
                                        var dsvs = dsAccess.GetDataSourceValuesByDataSourceId(ds.ID).Where(v => v.Expires.Equals(expiredDataSources[tmpIndex].Value)).ToArray();
                                        if (dsvs.Length == 0)
                                        {
                                            LogHelper.Logger.LogWarning(LogSource,
                                                                  string.Format("Value noted to expire cannot be found in the value store."));
                                        }
                                        else
                                        {
                                            foreach (var v in dsvs)
                                            {
                                                LogHelper.Logger.LogStatus(LogSource,
                                                                  string.Format("Value noted to expire has ID {0}, value {1} and failure value indication is {2}.",
                                                                  v.ID, v.Value != null ? v.Value : "N/A", v.IsFailureValue
                                                                  ));
                                            }
                                        }
                                    } catch (Exception fex)
                                    {
                                        LogHelper.Logger.LogWarning(LogSource,
                                                                  string.Format("Failed to handle data source expiration. Error: {0}", LogHelper.BuildExceptionString(fex)));
                                    }
                                }
                            }

                            // Reached when processing succeeded, whether or not a failure value
                            // was created.
                            evalForced = true;
                        } catch (Exception ex)
                        {
                            LogHelper.Logger.LogWarning(LogSource,
                                                  string.Format("Failed to handle data source expiration. Forcing eval. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            evalForced = true;
                        }
                    }

                    // One forced evaluation covers all data sources processed in this call.
                    if (evalForced)
                        InvocationEvalStateHelper.ForceEval();
                } catch (NullReferenceException nre)
                {
                    LogHelper.Logger.LogError(LogSource,
                                                  string.Format("Failed to check data source expiration. Error: {0}", LogHelper.BuildExceptionString(nre)));
                }
            }

            #endregion

            #region Private methods

            /// <summary>
            /// Takes devices out of semi-auto mode and saves each one. ModeType becomes Manual when
            /// scenarios cannot control the device. Otherwise it becomes ScheduleDriven when the
            /// device is connected to the active scenario and Manual when not. Mode is set to the
            /// auto id in every case.
            /// </summary>
            private void CancelSemiAutoMode(IEnumerable<Device> devices)
            {
                // The sequence may be the deferred query from
                // ValidateAndAdjustMismatchingDeviceStates2, evaluated here over its validation
                // entries.
                foreach (var device in devices)
                {
                    LogHelper.Logger.LogStatus(LogSource,
                        string.Format("{0} is in semi auto mode that is targetted for cancellation.", LogHelper.BuildDeviceString(device))
                        );

                    device.CancelSemiAutoMode();

                    //Ensure manual mode, if scenario guider cannot control us, and if we do not have slaves - this will make the status bar in the only remaining UI, the desktop, to reflect our actual behaviour - manual mode.
                    if (device.CanBeControlledBy(DeviceStateControllerType.Scenario) == false)
                    {
                        device.ModeType = DeviceModeType.Manual;
                    }
                    else
                    {
                        //Check if we are connected to a scenario role due to some sort of slave role or - probably rare - conflicting devices in the scenario manifest.
                        //This is necessary to ensure that devices in scenarios with conflicting devices, or due to another scenario to which it has been added as a slave, does not appear to be in automatic mode.
                        var devRoleInfo = WelreRel.Server.BusinessAccess.BusinessInstances.ScenariosDevices.GetDeviceScenarioStateForCurrentlyActiveScenario(device.ID);
                        // The scenario lookup is done only for devices that scenarios can control.
                        device.ModeType = devRoleInfo.ConnectedToScenario ? DeviceModeType.ScheduleDriven : DeviceModeType.Manual;
                    }

                    // The mode id is auto even when ModeType was set to Manual above; the two
                    // fields are set independently.
                    device.Mode = new DeviceMode { ID = IdConstants.DeviceModeAutoId, IsLightweight = true };

                    WelreRel.Server.BusinessAccess.BusinessInstances.Device.SaveDevice(device, false);
                }
            }

            /// <summary>
            /// Calculates device-schedule events for the range. With schedule modes defined, only
            /// the schedules of the given mode are used; without modes, every schedule is used.
            /// Each event's Source is overwritten with EventSourceInternalCalc. No schedules give
            /// an empty list.
            /// </summary>
            private List<DeviceEvent> CalcDeviceEventsForSchedules(ref CalcAccess.ScheduleEntity schCalcAccess, int scheduleModeId, DateTime fromDate, DateTime toDate, bool generateCompensationEvents)
            {
                //Get schedules by active mode
                var access = WelreRel.Server.BusinessAccess.BusinessInstances.ScheduleMode;
                var sch = access.HasScheduleModes ? 
                    //One or more modes defined
                    access.GetSchedulesByScheduleModeId(scheduleModeId, ScheduleType.DeviceSchedule) : 
                    //Modes not defined
                    WelreRel.Server.BusinessAccess.BusinessInstances.Schedule.GetSchedules();

                var evts = new List<DeviceEvent>(25);
                foreach (var s in sch)
                {
                    //Calc for next day - but only on devices
                    var cE = schCalcAccess.GetCalculatedDeviceEventsByScheduleId(s.ID, fromDate, toDate, ScheduleCalculationMode.Default, new DeviceAction[] { }, out _, generateCompensationEvents);
                    evts.AddRange(cE);
                }

                // Overwrites any source set by the calculation, so later steps can recognize these
                // events as internally calculated.
                foreach (var evt in evts) evt.Source = EventSourceInternalCalc;

                return evts;
            }

            /// <summary>
            /// Group-schedule counterpart of CalcDeviceEventsForSchedules, using the same mode rule
            /// and source stamping. It returns early with an empty list when there is nothing to
            /// calculate.
            /// </summary>
            private List<DeviceEvent> CalcDeviceEventsForGroupSchedules(ref CalcAccess.ScheduleEntity schCalcAccess, int scheduleModeId, DateTime fromDate, DateTime toDate, bool generateCompensationEvents)
            {
                //Get schedules by active mode
                var access = WelreRel.Server.BusinessAccess.BusinessInstances.ScheduleMode;
                var sch = access.HasScheduleModes ? 
                    //One or more modes defined
                    access.GetSchedulesByScheduleModeId(scheduleModeId, ScheduleType.GroupSchedule) : 
                    //Modes not defined
                    WelreRel.Server.BusinessAccess.BusinessInstances.GroupSchedule.GetSchedules();
                
                GroupSchedule[] groupSch = new GroupSchedule[sch.Length];
                // The cast throws InvalidCastException if the schedule array holds anything other
                // than GroupSchedule objects.
                for (int i = 0; i < groupSch.Length; i++) groupSch[i] = (GroupSchedule) sch[i];

                //If we don't have anything to calculate - return empty result.
                if (groupSch.Length == 0) return new List<DeviceEvent>(0);
                
                //Define storage per group schedule and calc the events
                var evts = new List<DeviceEvent>(25);
                foreach (var s in groupSch)
                {
                    //Calc for next day - but only on devices
                    var cE = schCalcAccess.GetCalculatedDeviceEventsByGroupScheduleId(s.ID, fromDate, toDate,
                                                                                      ScheduleCalculationMode.Default,
                                                                                      new DeviceAction[] {}, out _,
                                                                                      generateCompensationEvents);
                    // Events from all group schedules are collected in one list, in schedule
                    // order; RecalcDeviceEvents sorts them later.
                    evts.AddRange(cE);
                }

                foreach (var evt in evts) evt.Source = EventSourceInternalCalc;
                return evts;
            }

            /// <summary>
            /// Validates device states only when an evaluation is pending. Mismatches are enqueued
            /// as main commands, and their retries are added to retryStorage. The result reports
            /// success plus the devices whose semi-auto mode validation cancelled.
            /// </summary>
            private EventQueueOperationResult ValidateAndAdjustMismatchingDeviceStates2(ref Device[] devices, ref IList<IList<DeviceActionEntry>> retryStorage, ref int genericSendCount, ref TimeSpan genericStateLockPeriod)
            {
                //Check if we actually have to eval the state...
                if (!InvocationEvalStateHelper.NeedsEval)
                    return EventQueueOperationSuccess;

                //Reset the eval status
                InvocationEvalStateHelper.ResetForced();

                DeviceStateResultSet validation =
                    StateValidatorEngine.ValidateDeviceStates2(
                        devices);

                //Check if we were able to get a result set
                if (validation == null)
                    return EventQueueOperationFailure;

                //Handle mismatches
                if (validation.AtLeastOneStateMismatch)
                {
                    HandleMismatchingDeviceStatesV2(validation.Entries, genericSendCount, genericStateLockPeriod, ref retryStorage);
                }

                // The cancelled-device sequence is deferred and is evaluated when
                // CancelSemiAutoMode enumerates it.
                return new EventQueueOperationResult
                           {
                               Success = true,
                               DevicesWithSemiAutoModeCancelled =
                                   validation.Entries.Where(entry => entry.SemiAutoModeCancelled).Select(entry => entry.Device)
                           };
            }

            /// <summary>
            /// For each mismatching device that is not under a state lock, this resolves the single
            /// action that produces the expected state. It enqueues the main command, notifies
            /// plugins and stores the retries in retryStorage for EnqueueRetries. A mismatch
            /// without an expected state throws InvalidOperationException and stops the remaining
            /// entries.
            /// </summary>
            private void HandleMismatchingDeviceStatesV2(IEnumerable<DeviceStateResult> validationEntriesToHandle, int genericSendCount, TimeSpan genericStateLockPeriod, ref IList<IList<DeviceActionEntry>> retryStorage)
            {
                var dact = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                
                //Vars used in loop
                DeviceStateContainer? privExpectedState;
                DeviceStateContainer expectedState;
                DeviceAction[] act;
                DeviceActionEntrySet esNew;
                string msg;

                //Iterate
                foreach (var validationEntry in validationEntriesToHandle)
                {
                    //If the lightweightDevice has a mismatching state - store the entries.
                    if (validationEntry.StateMatch == false && validationEntry.DisregardDueToStateLock == false)
                    {
                        LogHelper.Logger.LogStatus(LogSource, string.Format("{0} has a nonmatching state.", LogHelper.BuildDeviceString(validationEntry.Device)));

                        privExpectedState = validationEntry.ExpectedState;
                        if (privExpectedState == null)
                            throw new InvalidOperationException("Expected state is null");
                        expectedState = privExpectedState.Value;

                        //Get the action by the resulting state id and the feature - action combo
                        act = dact.GetDeviceActionsByResultingStateId(expectedState.State.ID);
                        // Exactly one action is needed, so the state maps to a single command to
                        // send.
                        if (act.Length == 1)
                        {
                            esNew = EventPreparatorHelper.GetEntrySet(validationEntry.Device, act[0], expectedState.DimLevel, genericSendCount,
                                                                      genericStateLockPeriod, LoopSourceType.StateDiff, "StateDiff", validationEntry.Metadata);
                            // The main entry is enqueued at once, while its retries wait in
                            // retryStorage until this cycle's validation is finished.
                            BusinessInstances.ExecutionQueue.Enqueue(esNew.Main);
                            // Plugins are notified only after the main entry is in the queue.
                            PluginHost.DeviceEvents.OnDeviceEventEnqueued(validationEntry.Device,act[0],expectedState.DimLevel);
                            retryStorage.Add(esNew.Retries);
                        }
                        else if (act.Length == 0)
                        {
                            // Zero matching actions means the mismatch cannot be corrected, so it
                            // is only logged.
                            msg = string.Format("The state with id {0} could not be obtained by any stored actions. No action will be taken.", privExpectedState.Value.State.ID);
                            //We cannot do anything about this, but maybe the action does not exist in the database.
                            LogHelper.Logger.LogWarning(LogSource, msg);
                        }
                        else if (act.Length == 2)
                        {
                            // Two matching actions make the choice ambiguous, so it is only
                            // logged.
                            msg = string.Format("The state with id {0} could be obtained by more than one type of action. No action will be taken.", privExpectedState.Value.State.ID);
                            //We cannot do anything about this, but maybe the action does not exist in the database.
                            LogHelper.Logger.LogWarning(LogSource, msg);
                        }
                    }
                }
            }

            /// <summary>
            /// Loads the expired events, which also cancels cache entries whose device was deleted,
            /// and handles them one by one. The ref parameters other than scenarioAccess are passed
            /// on by value.
            /// </summary>
            private void HandleExpiredEvents(ref DeviceAccess.DeviceEntity devAccess,
                                             ref ExecutionQueueAccess execAccess, ref ScenarioAccess.ScenarioEntity scenarioAccess,
                                             ref ScenarioAccess.ScenariosDevicesEntity scenariosDevicesAccess,
                                             ref IList<IList<DeviceActionEntry>> retryStorage,
                                             ref int genericSendCount, ref TimeSpan genericStateLockPeriod)
            {

                var expEvts = GetExpiredEvents();
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Found {0} expired event(s).", expEvts.Length));

                }
                foreach (var e in expEvts)
                {
                    // Each event from GetExpiredEvents carries one device, so each call deals with
                    // a single device's event.
                    HandleExpiredEvent(devAccess, execAccess, ref scenarioAccess, scenariosDevicesAccess, retryStorage, genericSendCount, genericStateLockPeriod, e);
                }
            }

            /// <summary>
            /// An internally calculated, unforced event is marked historic without being executed.
            /// Any other event is turned into commands for its devices where
            /// IsOkToSendExpiredCommand allows it. Each of its devices is then marked historic in
            /// the cache, which also sets the executed flag that removes it from the queue.
            /// </summary>
            private void HandleExpiredEvent(DeviceAccess.DeviceEntity devAccess, ExecutionQueueAccess execAccess, ref ScenarioAccess.ScenarioEntity scenarioAccess, ScenarioAccess.ScenariosDevicesEntity scenariosDevicesAccess, IList<IList<DeviceActionEntry>> retryStorage, int genericSendCount, TimeSpan genericStateLockPeriod, DeviceEvent expiredEvent)
            {
                //Check if the event should be marked as historic instead - this action will also mark it with the executed flag that is required to remove it from the timeline queue!
                if (ShouldBeMarkedAsHistoricInsteadOfBeingCarriedOut(expiredEvent))
                {
                    LogHelper.Logger.LogStatus(LogSource,
                                               string.Format(
                                                   "Event expiring at {0} is being marked as historic instead of being executed.", expiredEvent.Date));

                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug(LogSource, string.Format("Event Data is:\n{0}", GetDebugDataForExpiredEventMarkedAsHistoric(expiredEvent)));
                    }

                    // Historic marking replaces execution here, and the return skips the
                    // per-device sending below.
                    MarkExpiredEventAsHistoric(expiredEvent);
                    return;
                }
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Expired event contains {0} lightweightDevice(s).", expiredEvent.Devices.Count));
             
                if (scenarioAccess == null)
                    scenarioAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario;
                
                // A deleted device makes HandleExpiredEventForDevice return false and stops the
                // loop. With the single device these events carry, that ends the loop at once.
                foreach (var d in expiredEvent.Devices)
                {
                    if (!HandleExpiredEventForDevice(devAccess, execAccess, scenariosDevicesAccess, retryStorage, genericSendCount, genericStateLockPeriod, expiredEvent, d))
                    {
                        break;
                    }
                }

                //Marks as executed and historic! All devices with this event is marked as historic.
                var s = GetWrapperObjectsFromEntity(expiredEvent);
                // Marking runs even when sending was refused or the device was deleted, so an
                // expired event is handled only once.
                foreach (var se in s)
                {
                    if (LogHelper.DebugLogging)
                        LogHelper.Logger.LogDebug(LogSource,
                                                  string.Format(
                                                      "Marking event with ID {0}, source {3}, date {1} and lightweightDevice {2} as historic. (L1)",
                                                      expiredEvent.ID, expiredEvent.Date, se.DeviceID, expiredEvent.Source ?? "N/A"));
                    EventCache.MarkAsHistoricEvent(se);
                }
            }

            /// <summary>
            /// Builds a multi-line debug dump of an event. Any exception appends "DebugData fail"
            /// to the text built so far instead of throwing.
            /// </summary>
            private string GetDebugDataForExpiredEventMarkedAsHistoric(DeviceEvent expiredEvent)
            {
                StringBuilder sb = new StringBuilder();

                try
                {
                    // The action is cast to IdentifiableEntity<int> to read its ID; a null action
                    // prints "None".
                    sb.Append(string.Format("Action: {0}", expiredEvent.Action == null ? "None" : ((IdentifiableEntity<int>)expiredEvent.Action).ID.ToString(CultureInfo.InvariantCulture)));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("ActionMetadata: {0}", expiredEvent.ActionMetadata == null ? "None" : expiredEvent.ActionMetadata.Origin.ToString()));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("AutoGenerated: {0}", expiredEvent.AutoGenerated));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("ControlledByRule: {0}", expiredEvent.ControlledByRule));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("DebugInfo: {0}", expiredEvent.DebugInfo));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("Forced: {0}", expiredEvent.Forced));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("RemoveAfterCalcComplete: {0}", expiredEvent.RemoveAfterCalcComplete));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules: {0}", expiredEvent.RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules));
                    sb.Append(Environment.NewLine);
              
                    sb.Append(string.Format("RulesFulfilled: {0}", !expiredEvent.RulesFulfilled.HasValue ? "N/A" : expiredEvent.RulesFulfilled.Value.ToString(CultureInfo.InvariantCulture)));
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("Source: {0}", expiredEvent.Source == null ? "N/A" : expiredEvent.Source.ToString(CultureInfo.InvariantCulture)));
                    sb.Append(Environment.NewLine);

                    if (expiredEvent.Devices != null && expiredEvent.Devices.Count > 0)
                    {
                        // Each device id is followed by " ->". For example, devices 3 and 7 print
                        // as "Devices: 3 ->7 ->".
                        IEnumerable<string> devIds = expiredEvent.Devices.Select(e => e.ID.ToString(CultureInfo.InvariantCulture) + " ->");
                        sb.Append("Devices: ");
                        foreach (var devid in devIds)
                        {
                            sb.Append(devid);
                        }
                        sb.Append(Environment.NewLine);
                    }

                    if (expiredEvent.GeneratedBy != null && expiredEvent.GeneratedBy.Count > 0)
                    {
                        // Each generator prints as its entity id, an opening parenthesis, its type
                        // name or N/A, and " ->".
                        IEnumerable<string> genIds = expiredEvent.GeneratedBy.Select(e => e.EntityId.ToString(CultureInfo.InvariantCulture) + " (" + (e.EntityTypeName ?? "N/A") + " ->");
                        sb.Append("Generators: ");
                        foreach (var genid in genIds)
                        {
                            sb.Append(genid);
                        }
                        sb.Append(Environment.NewLine);
                    }
                } catch
                {
                    sb.Append("DebugData fail");
                }

                return sb.ToString();
            }

            /// <summary>
            /// Sends an expired event's command for one device when the rules allow it, with its
            /// retries collected in retryStorage. Returns false only when the device was deleted,
            /// which stops the caller's device loop; a refusal still returns true.
            /// </summary>
            private bool HandleExpiredEventForDevice(DeviceAccess.DeviceEntity devAccess,
                                                     ExecutionQueueAccess execAccess,
                                                     ScenarioAccess.ScenariosDevicesEntity scenariosDevicesAccess, IList<IList<DeviceActionEntry>> retryStorage,
                                                     int genericSendCount, TimeSpan genericStateLockPeriod, DeviceEvent expiredEvent, WelreRel.Common.Entities.Device lightweightDevice)
            {

                // The scenario role is read before the device is checked, using the id from the
                // event's device.
                var devRoleInfo = scenariosDevicesAccess.GetDeviceScenarioStateForCurrentlyActiveScenario(lightweightDevice.ID);
                var dev = devAccess.GetDeviceById(lightweightDevice.ID);
                
                if (dev == null)
                {
                    var msg = string.Format("Device with id {0} has been deleted.", lightweightDevice.ID);
                    LogHelper.Logger.LogError(LogSource, msg);
                    return false;
                }

                //Check if manual mode on lightweightDevice or if it is in a active scenario.
                bool manualMode = dev.Mode.ID == IdConstants.DeviceModeManualId;
                // The device counts as in an active scenario only when scenarios may control it
                // and it is connected to the active scenario.
                bool inActiveScenario = dev.CanBeControlledBy(DeviceStateControllerType.Scenario) &&
                                        devRoleInfo.ConnectedToScenario;

                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format(
                                                  "Device with id {0} has following data. ManualMode: {1}, InActiveSc: {2}, EqSync: {3}, ForcedEvt: {4}",
                                                  lightweightDevice, manualMode, inActiveScenario, "SyncQueue".Equals(expiredEvent.Source),
                                                  expiredEvent.Forced));

                if (IsOkToSendExpiredCommand(expiredEvent.Source, manualMode, inActiveScenario, expiredEvent.Forced))
                {
                    // The entry set is built for the freshly loaded device with the event's
                    // action, dim level, source and metadata.
                    DeviceActionEntrySet es = EventPreparatorHelper.GetEntrySet(dev, expiredEvent.Action, expiredEvent.DimLevel, genericSendCount,
                                                                                genericStateLockPeriod, LoopSourceType.ExpiredEvent, expiredEvent.Source,
                                                                                expiredEvent.ActionMetadata);
                    // Unlike the other paths, the main entry goes through the passed execAccess
                    // rather than BusinessInstances.ExecutionQueue.
                    execAccess.Enqueue(es.Main);
                    retryStorage.Add(es.Retries);
                }
                else
                {
                    // The refusal reasons are logged only while debug logging is on, even though
                    // the log level is status.
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogStatus(LogSource,
                                                   string.Format("Got \"No\" from IsOkToSendExpiredCommand"));
                        if (manualMode)
                        {
                            LogHelper.Logger.LogStatus(LogSource,
                                                       string.Format("IsOkToSendExpiredCommand: InManualMode"));
                        }
                        else if ("SyncQueue".Equals(expiredEvent.Source))
                        {
                            LogHelper.Logger.LogStatus(LogSource,
                                                       string.Format("IsOkToSendExpiredCommand: EventSource is: {0}", "SyncQueue"));
                        }
                        else if (inActiveScenario)
                        {
                            LogHelper.Logger.LogStatus(LogSource,
                                                       string.Format("IsOkToSendExpiredCommand: InActiveScenario"));
                        }
                        else if (expiredEvent.Forced)
                        {
                            LogHelper.Logger.LogStatus(LogSource,
                                                       string.Format("IsOkToSendExpiredCommand: Forced"));
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Marks each device wrapper of the event as historic in the cache. A failure for one
            /// wrapper is logged as a warning and does not stop the others.
            /// </summary>
            private static void MarkExpiredEventAsHistoric(DeviceEvent expiredEvent)
            {
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug(LogSource,
                                              string.Format("Preparing to mark as historic. Data is: Source: {0}, Forced: {1}", expiredEvent.Source ?? "NULL",
                                                            expiredEvent.Forced));

                var s = GetWrapperObjectsFromEntity(expiredEvent);
                foreach (var se in s)
                {
                    // Devices in extended debug mode are logged at status level; all others are
                    // logged only with debug logging on.
                    if (DebugHelper.IsInExtendedDebugDeviceIdMode(se.DeviceID))
                    {
                        LogHelper.Logger.LogStatus(LogSource,
                                                   string.Format(
                                                       "Marking event with ID {0}, source {3}, date {1} and lightweightDevice {2} as historic. (L2)",
                                                       expiredEvent.ID, expiredEvent.Date, se.DeviceID, expiredEvent.Source ?? "N/A"));
                    } else
                    {
                        if (LogHelper.DebugLogging)
                            LogHelper.Logger.LogDebug(LogSource,
                                                      string.Format(
                                                          "Marking event with ID {0}, source {3}, date {1} and lightweightDevice {2} as historic. (L3)",
                                                          expiredEvent.ID, expiredEvent.Date, se.DeviceID, expiredEvent.Source ?? "N/A"));
                    }
                    try
                    {
                        EventCache.MarkAsHistoricEvent(se);
                    } catch (Exception ex)
                    {
                        LogHelper.Logger.LogWarning(LogSource, "Failed to mark historic: " + ex.Message );
                    }
                }
            }

            /// <summary>
            /// Returns true only for EventSourceInternalCalc events that are not forced. A null
            /// source, SyncQueue, any other source, or a forced internal event returns false, and
            /// the event is then executed.
            /// </summary>
            private bool ShouldBeMarkedAsHistoricInsteadOfBeingCarriedOut(DeviceEvent deviceEvent)
            {
                //First things first - if the event should actually be executed because of any special source setting, then this is not the job for us.
                if (deviceEvent.Source == null)
                    return false; //No source flag given at all - carry out event is default.
                if (deviceEvent.Source.Equals("SyncQueue"))
                    return false; //Device event comes from the sync queue - thus should be carried out. If the source is not SyncQueue we may mark as historic - as it may be good for healthchecks etc. - and we do not need historic events related to business events
                // Any source other than SyncQueue and EventSourceInternalCalc, such as a plugin
                // source, is executed by default.
                if (!deviceEvent.Source.Equals(EventSourceInternalCalc))
                    return false; //Not calculated by schedule internal calcs - this means that it comes from some other source - e.g. a plugin - these types must (by default) be carried out.
                if (deviceEvent.Source.Equals(EventSourceInternalCalc))
                {
                    //Further checks
                    if (deviceEvent.Forced)
                        return false; //If we actually have a device event that is forced - and created internally - we must carry that forced event out otherwise it will not make much sense.
                    // For example, an unforced schedule event that expired while the service was
                    // stopped is recorded as historic instead of being sent late.
                    return true;
                }
                return false;
            }

            /// <summary>
            /// The checks run in a fixed order, and the first one that applies decides. Manual mode
            /// refuses, a SyncQueue source allows, an active scenario refuses, forced allows, and
            /// anything else refuses. For example, a forced event on a device in an active scenario
            /// is refused, while a SyncQueue event in the same case is sent.
            /// </summary>
            private bool IsOkToSendExpiredCommand(string eventSource, bool deviceIsInManualMode, bool deviceIsInActiveScenario, bool forced)
            {
                if (deviceIsInManualMode)
                    return false;
                // Placed after the manual-mode check, so even sync events do not override a device
                // in manual mode.
                if ("SyncQueue".Equals(eventSource))
                    return true;
                if (deviceIsInActiveScenario)
                    return false;
                //Check if event is forced
                if (forced)  //As some commands may be delayed ways into the stack, there is a risk that the "owning" devObj switches state before some earlier commands has time to splrread to devObjs. This is believed to seldom occur due to feedback etc.
                    return true;
                return false;

            }

            /// <summary>
            /// Enqueues all collected retry entries in the order they were added, holding
            /// ExecutionQueuePadLock and then GlobalPadlock. Each sub-list must be a
            /// List&lt;DeviceActionEntry&gt;; any other IList implementation throws
            /// NullReferenceException.
            /// </summary>
            private void EnqueueRetries(ref ExecutionQueueAccess execAccess, ref IList<IList<DeviceActionEntry>> toBeEnqueued)
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
                lock (LockHelper.ExecutionQueuePadLock)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                    lock (LockHelper.GlobalPadlock)
                    {
                        foreach (var subList in toBeEnqueued)
                        {
                            // The as-cast yields null both for a null sub-list and for another
                            // IList type, and both cases throw.
                            List<DeviceActionEntry> privSubList = subList as List<DeviceActionEntry>;
                            if (privSubList == null)
                                throw new NullReferenceException("SubList is null.");
                            for (int i = 0; i < privSubList.Count; i++)
                            {
                                if (LogHelper.DebugLogging)
                                    LogHelper.Logger.LogDebug(LogSource,
                                                              string.Format(
                                                                  "Send Retry for lightweightDevice with id {0}, native id {1}, name {2}. Action queued is {3}. Dim level is {4}.",
                                                                  privSubList[i].Device.ID, privSubList[i].Device.NativeID, privSubList[i].Device.Name, privSubList[i].Action.ID,
                                                                  privSubList[i].DimLevel.HasValue
                                                                      ? privSubList[i].DimLevel.Value.ToString(CultureInfo.InvariantCulture)
                                                                      : "NULL"));
                                // Each retry is enqueued through the execAccess passed in.
                                execAccess.Enqueue(privSubList[i]);
                            }
                        }
                    }
                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "ExecutionQueuePadLock");
            }

            #endregion

            #region Conversion helper methods

            /// <summary>
            /// Expands an event into one cache wrapper per non-null device, all sharing the event's
            /// ID, date and action. Null devices are logged and dropped. An event without devices
            /// yields an empty array.
            /// </summary>
            internal static EventCache.ScheduledEventWrapper[] GetWrapperObjectsFromEntity(DeviceEvent d)
            {
                var ss = new List<EventCache.ScheduledEventWrapper>();

                foreach (var lightweightDevice in d.Devices)
                {
                    // A new wrapper is built for each device, and the metadata is cloned per
                    // wrapper, so changing one wrapper's metadata leaves the others untouched.
                    var s = new EventCache.ScheduledEventWrapper
                    {
                        ID = d.ID,
                        ActionID = d.Action.ID,
                        AutoGenerated = d.AutoGenerated,
                        CalculationMode = d.CalculationMode,
                        Date = d.Date,
                        DebugInfo = d.DebugInfo,
                        Forced = d.Forced,
                        Source = d.Source,
                        QueuedDate = DateTime.Now,
                        DimLevel = d.DimLevel,
                        ActionMetadata = d.ActionMetadata == null ? null : d.ActionMetadata.Clone()
                    };

                    // The wrapper is only added once a device id can be assigned, so every
                    // returned wrapper has a DeviceID.
                    if (lightweightDevice != null)
                    {
                        s.DeviceID = lightweightDevice.ID;
                        ss.Add(s);
                    }
                    else
                    {
                        LogHelper.Logger.LogError(LogSource,
                            string.Format("The event triggered at {0} is said to trigger a lightweightDevice that does not exist.", s.Date));
                    }
                }
                
                return ss.ToArray();
            }
            
            /// <summary>
            /// Rebuilds a single-device event from a cache wrapper. The access references are
            /// filled in lazily through ref, so callers in a loop reuse them. A device that no
            /// longer exists is replaced by a lightweight placeholder with the same id, and
            /// cancelThisEvent is set to true.
            /// </summary>
            internal static DeviceEvent GetEntityFromEventWrapperObject(EventCache.ScheduledEventWrapper w, ref DeviceAccess.DeviceActionEntity actionAccess, ref DeviceAccess.DeviceEntity deviceAccess,
                                                                        out bool cancelThisEvent)
            {
                var d = new DeviceEvent();

                if (actionAccess == null)
                    actionAccess = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                if (deviceAccess == null)
                    deviceAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Device;

                // The action is looked up by id on every call; the wrapper stores only ActionID.
                var a = actionAccess.GetDeviceActionById(w.ActionID);

                d.ID = w.ID;
                d.Action = a;
                d.AutoGenerated = w.AutoGenerated;
                d.CalculationMode = w.CalculationMode;
                d.Date = w.Date;
                d.DebugInfo = w.DebugInfo;
                d.Forced = w.Forced;
                d.Source = w.Source;
                d.DimLevel = w.DimLevel;
                d.ActionMetadata = w.ActionMetadata;

                var dev = deviceAccess.GetDeviceById(w.DeviceID);

                if (dev != null)
                {
                    d.Devices = new[] {dev}.ToList();
                    cancelThisEvent = false;

                }
                else
                {
                    // The placeholder keeps the device id, so callers can still cancel or mark the
                    // matching cache entry.
                    d.Devices = new[] { new WelreRel.Common.Entities.Device { ID = w.DeviceID, IsLightweight = true } }.ToList();
                    cancelThisEvent = true;
                }

                // The event itself is marked non-lightweight even when its device is a
                // placeholder.
                d.IsLightweight = false;

                return d;
            }
            
            /// <summary>
            /// Rebuilds a single-device event from a data row. A null ID becomes -1, null flags
            /// become false, a null calculation mode becomes Default, and null text becomes null.
            /// Enum.Parse throws on a mode name that ScheduleCalculationMode does not define. A
            /// missing device gives a placeholder and sets cancelThisEvent.
            /// </summary>
            internal static DeviceEvent GetEntityFromDataRow(presdata.ScheduledDeviceEventsRow dr, ref DeviceAccess.DeviceActionEntity actionAccess, ref DeviceAccess.DeviceEntity deviceAccess, out bool cancelThisEvent)
            {
                var d = new DeviceEvent();

                if (actionAccess == null)
                    actionAccess = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceAction;
                if (deviceAccess == null)
                    deviceAccess = WelreRel.Server.BusinessAccess.BusinessInstances.Device;

                var a = actionAccess.GetDeviceActionById(dr.DeviceEventActionID);

                d.ID = (dr.IsDeviceEventIDNull() ? -1 : dr.DeviceEventID);
                d.Action = a;
                d.AutoGenerated = (dr.IsDeviceEventAutoGeneratedNull() ? false : dr.DeviceEventAutoGenerated);
                // The mode is stored as its enum name, matching the ToString() written by
                // GetDataRowsFromEntity.
                d.CalculationMode = (dr.IsDeviceEventCalculationModeNull() ? ScheduleCalculationMode.Default : (ScheduleCalculationMode)Enum.Parse(typeof(ScheduleCalculationMode), dr.DeviceEventCalculationMode));
                d.Date = dr.DeviceEventDate;
                d.DebugInfo = (dr.IsDeviceEventDebugInfoNull() ? null : dr.DeviceEventDebugInfo);
                d.Forced = (dr.IsDeviceEventForcedNull() ? false : dr.DeviceEventForced);
                d.Source = (dr.IsDeviceEventSourceNull() ? null : dr.DeviceEventSource);
                
                var dev =  deviceAccess.GetDeviceById(dr.DeviceEventDeviceID);

                if (dev != null)
                {
                    // The row path builds the device list through ToList on the device itself,
                    // while the wrapper path uses an array.
                    d.Devices = dev.ToList();
                    cancelThisEvent = false;

                } else
                {
                    d.Devices = new WelreRel.Common.Entities.Device { ID = dr.DeviceEventDeviceID, IsLightweight = true }.ToList();
                    cancelThisEvent = true;
                }

                d.IsLightweight = false;

                return d;
            }

            /// <summary>
            /// Builds one data row per non-null device of the event, in a new dataset on each call.
            /// NewScheduledDeviceEventsRow creates rows with the table's schema without adding them
            /// to the table; the rows are only returned. Dim level and action metadata are not
            /// written.
            /// </summary>
            internal static presdata.ScheduledDeviceEventsRow[] GetDataRowsFromEntity(DeviceEvent d)
            {
                var db = new presdata();
                var rows = new List<presdata.ScheduledDeviceEventsRow>();

                foreach (var dev in d.Devices)
                {
                    var dr = db.ScheduledDeviceEvents.NewScheduledDeviceEventsRow();

                    dr.DeviceEventID = d.ID;
                    dr.DeviceEventActionID = d.Action.ID;
                    dr.DeviceEventAutoGenerated = d.AutoGenerated;
                    dr.DeviceEventCalculationMode = d.CalculationMode.ToString();
                    dr.DeviceEventDate = d.Date;
                    // DebugInfo and Source are set only when non-null, so those columns otherwise
                    // keep their unset value and the Is...Null checks in GetEntityFromDataRow map
                    // them back to null.
                    if (d.DebugInfo != null) dr.DeviceEventDebugInfo = d.DebugInfo;
                    dr.DeviceEventForced = d.Forced;
                    if (d.Source != null) dr.DeviceEventSource = d.Source;
                    // The queued date is stamped at conversion time, not taken from the event.
                    dr.DeviceEventQueuedDate = DateTime.Now;

                    if (dev != null)
                    {
                        dr.DeviceEventDeviceID = dev.ID;
                        rows.Add(dr);
                    }
                    else
                    {
                        LogHelper.Logger.LogError(LogSource, string.Format("The event triggered at {0} is said to trigger a lightweightDevice that does not exist.", dr.DeviceEventDate));
                    }
                }

                return rows.ToArray();
            }

            #endregion
        }
        /// <summary>
        /// Returned by ValidateAndAdjustMismatchingDeviceStates2 when no evaluation is needed.
        /// DevicesWithSemiAutoModeCancelled stays unset, so no semi-auto cancellation follows.
        /// </summary>
        private static readonly EventQueueOperationResult EventQueueOperationSuccess = new EventQueueOperationResult {Success = true};
        /// <summary>
        /// Returned when state validation produces no result set, which makes
        /// PullAndExecuteEventStackV2 return false.
        /// </summary>
        private static readonly EventQueueOperationResult EventQueueOperationFailure = new EventQueueOperationResult {Success = false};

        #region Implementation of abstract members

        /// <summary>
        /// This class keeps no pools, so there is nothing to initialize.
        /// </summary>
        protected override void InitializePools()
        {
        }

        #endregion

        #region Expose subclasses / middle tier components

        internal sealed class PoolStatusProperties
        {
            #region Access methods

            /// <summary>
            /// Nothing to reset, because this class keeps no pool status.
            /// </summary>
            internal static void SetAllToUninitialized()
            {
                
            }

            #endregion
        }

        #endregion
        
        internal sealed class Instances
        {
            private static DeviceEventAccess _deviceEventAccess;
            /// <summary>
            /// Created on the first read and reused for every later read through this property.
            /// </summary>
            internal static DeviceEventAccess DeviceEvent { get { return _deviceEventAccess ?? (_deviceEventAccess = new DeviceEventAccess()); }}
        }
    }
}
