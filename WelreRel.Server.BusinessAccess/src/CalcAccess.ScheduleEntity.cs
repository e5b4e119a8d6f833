using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Server;
using WelreRel.Common.Helpers;
using System.Globalization;
using WelreRel.Server.BusinessAccess.Utils;
using WelreRel.Common.SunCalc.Helpers;

namespace WelreRel.Server.BusinessAccess
{

    /// <summary>
    /// Provides calculation related functionality related to Schedule and Schedule entities.
    /// </summary>
    public sealed class CalcAccess : AbstractAccess
    {

        private static PoolStatus m__PoolCollectionStatus;

        static CalcAccess()
        {
            try
            {
                new CalcAccess().InitializePools();
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogCritical(
                    "BusinessAccess - Pooling",
                    "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(e));
                throw;
            }
        }

        private static PoolStatus PoolCollectionStatus 
        {
            get { return m__PoolCollectionStatus; }
            set { m__PoolCollectionStatus = value; }
        }

        /// <summary>
        /// Initializes static pools.
        /// </summary>
        protected override void InitializePools()
        {

            if (PoolCollectionStatus != PoolStatus.Uninitialized)
                return;

            PoolCollectionStatus = PoolStatus.Initializing;

            String objectName = GetType().Name;

            if (Cache.EntityPool.PoolingEnabled)
            {
                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            }
            else
            {
                LogHelper.Logger.LogStatus(
                    "BusinessAccess - Pooling",
                    String.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", objectName));
                PoolCollectionStatus = PoolStatus.Disabled;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public CalcAccess() { }

        #region [ ScheduleEntity ]

        /// <summary>
        /// Handles calculation of events.
        /// </summary>
        public sealed class ScheduleEntity
        {

            #region [ Device ] 

            /// <summary>
            /// Get devices that are eligible for schedule control.
            /// </summary>
            /// <param name="devices">All devices.</param>
            /// <returns>A IEnumerable of devices.</returns>
            public IEnumerable<Device> GetDevicesEligibleForScheduleControl(IEnumerable<Device> devices)
            {
                return from d in devices where d.CanBeControlledBy(DeviceStateControllerType.Schedule) select d;
            }

            #endregion

            #region [ DeviceEvent ] 

            /// <summary>
            /// Get expected device state from device events after all system calculations such as compensation event generation etc. has been carried out.
            /// </summary>
            /// <param name="deviceId">Id of device to get expected state for.</param>
            /// <param name="scheduleModeId">Id of schedule mode in context.</param>
            /// <param name="date">The date to get expected state for.</param>
            /// <param name="calcMode">The current calculation mode (should probably always be ScheduleCalculationMode.Default when retrieving the expected state).</param>
            /// <returns>DeviceStateContainer with expected device state.</returns>
            public DeviceStateContainer? GetExpectedDeviceStateContainerByDeviceIdAndDate(int deviceId, int scheduleModeId, DateTime date, ScheduleCalculationMode calcMode)
            {

                DateTime startTime = DateTime.Now;

                // Starts the search window 12 hours before the requested date, so the latest event
                // at or before that date can be found without calculating a whole day back.
                DateTime tmpFromDate = date.AddHours(-12);
                var toDate = date;

                bool timeOutOccurred = false;
                bool scheduleEntriesFound = false;
                bool eventsCalculated;

                DeviceEvent[] events = null;

                try
                {

                    // Each pass widens the window 12 hours further back until an event falls
                    // inside it, no schedule entries exist, or 5 seconds pass. Example: for a date
                    // of 14:00, the passes start at 02:00, then 14:00 the day before, then 02:00
                    // the day before that.
                    while (!timeOutOccurred)
                    {
                        events = GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                            deviceId,
                            scheduleModeId,
                            tmpFromDate,
                            toDate,
                            calcMode,
                            new DeviceAction[0], /* Get ALL actions */
                            false,
                            false,
                            out scheduleEntriesFound,
                            out eventsCalculated);

                        // Stops when the device has no schedule entries at all, since a wider
                        // window can never find events then. Otherwise it only stops once events
                        // were calculated and at least one lies within the current window.
                        if (!scheduleEntriesFound || eventsCalculated && EventUtils.HasDeviceEventsWithinPeriod(ref events, tmpFromDate, toDate))
                        {
                            break;
                        }

                        tmpFromDate = tmpFromDate.AddHours(-12);

                        // The timeout is measured from the start of the whole method, not from
                        // each pass, so the whole search is capped at about 5 seconds of
                        // wall-clock time.
                        if (startTime.AddSeconds(5).CompareTo(DateTime.Now) < 0)
                            timeOutOccurred = true;
                    }
                }
                catch (TimeZoneAndLongitudeIncompatibleException)
                {
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug(
                            "BusinessAccess - Calculations",
                            String.Format("Error calculating state for device due to incompatible timezone and longitude."));
                    }
                    return new DeviceStateContainer()
                    {
                        State = BusinessInstances.DeviceAction.GetDeviceActionById(IdConstants.DeviceActionTurnOffId).ResultingState,
                        GeneratedBy = new List<EntityMetadataContainer>(0),
                        Forced = false,
                        DimLevel = null,
                        Metadata = ActionMetadata.Timeline
                    };
                }
                catch (Exception error)
                {
                    LogHelper.Logger.LogError(
                        "BusinessAccess - Calculations",
                        String.Format("Failed to get expected device state by device id and date. Step 1. Exception: {0}", LogHelper.BuildExceptionString(error)));
                    throw;
                }

                // Returns null, not a turned-off state, when the search timed out or no schedule
                // entries exist. Callers must tell "unknown" apart from "off".
                if (timeOutOccurred || !scheduleEntriesFound)
                {
                    return null;
                }
                else if (events == null || events.Length == 0)
                {
                    return null;
                }
                else
                {
                    DeviceEvent latestEvent;

                    try
                    {
                        // Takes the newest event at or before the requested date. Indexing [0]
                        // throws if every event lies after toDate, and that case is logged and
                        // rethrown as Step 2.
                        latestEvent = (from evt in events where evt.Date.CompareTo(toDate) <= 0 orderby evt.Date descending select evt).ToArray()[0];
                    }
                    catch (Exception error)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug(
                                "BusinessAccess - Calculations",
                                String.Format(
                                "Error calculating state for device {0}, date {1}, mode {2}. {3} events found. FromDate is {4}, ToDate is {5}.",
                                deviceId, date, calcMode, events.Length.ToString(CultureInfo.InvariantCulture), tmpFromDate.ToString(CultureInfo.InvariantCulture), toDate.ToString(CultureInfo.InvariantCulture)));
                        }

                        LogHelper.Logger.LogError(
                            "BusinessAccess - Calculations",
                            String.Format("Failed to get expected device state by device id and date. Step 2. Exception: {0}", LogHelper.BuildExceptionString(error)));
                        throw;
                    }

                    DeviceAction a = null;
                    DeviceState s = null;
                    DeviceStateContainer? result = null;

                    try
                    {
                        a = latestEvent.Action;
                        // Lightweight actions, or actions without a resulting state, are reloaded
                        // by ID so the resulting state can be read.
                        if (a.IsLightweight || a.ResultingState == null)
                        {
                            a = BusinessInstances.DeviceAction.GetDeviceActionById(latestEvent.Action.ID);
                        }

                        s = a.ResultingState;

                        // This reads s.IsLightweight before the null check below, so a reloaded
                        // action with a null resulting state throws here and is reported as Step
                        // 3.
                        if (s.IsLightweight)
                        {
                            s = BusinessInstances.DeviceState.GetDeviceStateById(s.ID);
                        }

                        // Leaves the result null when the state lookup by ID returns null.
                        if (s != null)
                        {
                            result = new DeviceStateContainer()
                            {
                                State = s,
                                GeneratedBy = latestEvent.GeneratedBy,
                                Forced = latestEvent.Forced,
                                DimLevel = latestEvent.DimLevel,
                                Metadata = ActionMetadata.Timeline
                            };
                        }

                        return result;
                    }
                    catch (Exception error)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug(
                                "BusinessAccess - Calculations",
                                String.Format(
                                "Error calculating state for device {0}, date {1}, mode {2}, action {3}, state {4}.",
                                deviceId, date, calcMode, a != null ? a.ID.ToString(CultureInfo.InvariantCulture) : "N/A", s != null ? s.ID.ToString(CultureInfo.InvariantCulture) : "N/A"));
                        }
                        LogHelper.Logger.LogError(
                            "BusinessAccess - Calculations",
                            String.Format("Failed to get expected device state by device id and date. Step 3. Exception: {0}", LogHelper.BuildExceptionString(error)));
                        throw;
                    }
                }
            }

            /// <summary>
            /// Get resulting events from a single schedule(calculations are due to device action and fromDate).
            /// </summary>
            /// <param name="scheduleId">Id of schedule to calculate with.</param>
            /// <param name="fromDate">Date to calculate from.</param> 
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Desired calculation mode.</param>
            /// <param name="actions">Desired actions to work with.</param>
            /// <param name="eventsCalculated">True if all events were calculated otherwise false (can be used in combination with customly created device events).</param>
            /// <param name="generateCompensationEvents">If false device events will not be adjusted where compensation is needed. This is recommended when several different schedule events should first be merged before attempting to generate the compensation events. For example a schedule with two different events adjacent to each other which do not have the exact same time of day shold be merged before generating compensation events.</param>
            /// <returns>DeviceEvents from schedule.</returns>
            public DeviceEvent[] GetCalculatedDeviceEventsByScheduleId(int scheduleId, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, DeviceAction[] actions, out bool eventsCalculated, bool generateCompensationEvents)
            {

                eventsCalculated = false;

                ScheduleAccess.ScheduleEntity scheduleAccess = BusinessInstances.Schedule;
                Device[] devices = scheduleAccess.GetDevicesByScheduleId(scheduleId);

                // Returns no events, and leaves eventsCalculated false, when the schedule has no
                // devices or every device is disabled.
                if (devices.Length == 0)
                {
                    return new DeviceEvent[0];
                }
                else if (AllDevicesDisabled(devices))
                {
                    return new DeviceEvent[0];
                }

                // Narrows the list to devices that a schedule may control. Disabled devices still
                // pass this filter, and they are skipped later per date.
                devices = GetDevicesEligibleForScheduleControl(devices).ToArray();

                ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess = BusinessInstances.ScheduleEntry;
                DeviceAccess.DeviceActionEntity actionAccess = BusinessInstances.DeviceAction;
                DeviceAccess.DeviceStateEntity stateAccess = BusinessInstances.DeviceState;
                SettingsAccess.CalendarDateDefinitionEntity calendarAccess = BusinessInstances.CalendarDate;
                RuleAccess.EntityRuleSetEntity ruleAccess = new RuleAccess.EntityRuleSetEntity();

                var allEvents = new List<DeviceEvent>();
                bool scheduleEntriesFound = false;
                var sched = GetScheduleEntity(scheduleId, ref scheduleAccess, ref scheduleEntryAccess, ref actionAccess, ref stateAccess);

                // Without stored coordinates, sun-based calculation cannot run. This logs a
                // warning and returns an empty set instead of throwing.
                CoordinateSet coordinates = GeoUtils.GetCoordinates();
                if (coordinates == null)
                {
                    String msg = String.Format("No coordinates stored in system settings. Failed to calculate events.");
                    LogHelper.Logger.LogWarning("BusinessAccess - Calculations", msg);
                    return new DeviceEvent[0];
                }

                if (sched.Entries.Count > 0)
                {
                    scheduleEntriesFound = true;
                    allEvents.AddRange(CalcDeviceEventsForPeriod(devices, sched, fromDate, toDate, calculationMode, coordinates, actions, ref calendarAccess, ref ruleAccess));
                }

                // Compensation and sunrise/sunset adjustment only run when the caller asks for
                // them and events exist. Callers merging several schedules pass false so
                // compensation runs once on the merged set.
                bool adjustForSunriseAndSunsetNecessary = generateCompensationEvents && scheduleEntriesFound != false && allEvents.Count > 0;
                if (adjustForSunriseAndSunsetNecessary)
                {
                    if (allEvents.Count > 0)
                    {
                        allEvents = HandleGenerationOfCompensationEvents(allEvents, fromDate, toDate);
                        
                            /* Adjust events for sunrise and sunset. */

                        if (allEvents.Any(evt => evt.Devices.Any(dev => ((dev.TurnOffAtSunrise && !dev.TurnOnAtSunset) || (!dev.TurnOffAtSunrise && dev.TurnOnAtSunset)))))
                        {
                            allEvents = EventUtils.AdjustEventsForSunriseSunsetRules(allEvents);
                        }
                    }
                }

                // This flag reflects events before the period filter below. It can therefore be
                // true while the returned array is empty.
                eventsCalculated = allEvents.Count > 0;

                // Compensation may add events outside the period, so the result is trimmed to
                // fromDate..toDate (both inclusive) and sorted by date.
                return allEvents.Where(evt => evt.Date.CompareTo(fromDate) >= 0 && evt.Date.CompareTo(toDate) <= 0).OrderBy(evt => evt.Date).ToArray();
            }

            /// <summary>
            /// Check if all devices specified by parameter are disabled.
            /// </summary>
            /// <param name="devices">Devices to be checked if all disabled.</param>
            /// <returns>True if all devices disabled otherwise false.</returns>
            public bool AllDevicesDisabled(Device[] devices)
            {
                // All() is true for an empty array. Callers check for an empty array first, so
                // that case reaches here only if they skip that check.
                return devices.All(t => t.Enabled == false);
            }

            /// <summary>
            /// Get resulting events from a single schedule(calculations are due to device action and fromDate).
            /// </summary>
            /// <param name="groupScheduleId">Id of schedule to calculate with.</param>
            /// <param name="fromDate">Date to calculate from.</param> 
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Desired calculation mode.</param>
            /// <param name="actions">Desired actions to work with.</param>
            /// <param name="eventsCalculated">True if all events were calculated otherwise false (can be used in combination with customly created device events).</param>
            /// <param name="generateCompensationEvents">If false device events will not be adjusted where compensation is needed. This is recommended when several different schedule events should first be merged before attempting to generate the compensation events. For example a schedule with two different events adjacent to each other which do not have the exact same time of day shold be merged before generating compensation events.</param>
            /// <returns>DeviceEvents from schedule.</returns>
            public DeviceEvent[] GetCalculatedDeviceEventsByGroupScheduleId(int groupScheduleId, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, DeviceAction[] actions, out bool eventsCalculated, bool generateCompensationEvents)
            {

                eventsCalculated = false;

                ScheduleAccess.GroupScheduleEntity scheduleAccess = BusinessInstances.GroupSchedule;
                Device[] devices = BusinessInstances.GroupSchedule.GetDevicesByGroupScheduleId(groupScheduleId);

                if (devices.Length == 0)
                {
                    return new DeviceEvent[0];
                }
                else if (AllDevicesDisabled(devices))
                {
                    return new DeviceEvent[0];
                }

                devices = GetDevicesEligibleForScheduleControl(devices).ToArray();

                ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess = BusinessInstances.ScheduleEntry;
                DeviceAccess.DeviceActionEntity actionAccess = BusinessInstances.DeviceAction;
                DeviceAccess.DeviceStateEntity stateAccess = BusinessInstances.DeviceState;
                SettingsAccess.CalendarDateDefinitionEntity calendarAccess = BusinessInstances.CalendarDate;
                RuleAccess.EntityRuleSetEntity ruleAccess = new RuleAccess.EntityRuleSetEntity();

                var allEvents = new List<DeviceEvent>();
                bool scheduleEntriesFound = false;
                var sched = GetGroupScheduleEntity(groupScheduleId, ref scheduleAccess, ref scheduleEntryAccess, ref actionAccess, ref stateAccess);

                CoordinateSet coordinates = GeoUtils.GetCoordinates();
                if (coordinates == null)
                {
                    String msg = String.Format("No coordinates stored in system settings. Failed to calculate events.");
                    LogHelper.Logger.LogWarning("BusinessAccess - Calculations", msg);
                    return new DeviceEvent[0];
                }

                if (sched.Entries.Count > 0)
                {
                    scheduleEntriesFound = true;
                    allEvents.AddRange(CalcDeviceEventsForPeriod(devices, sched, fromDate, toDate, calculationMode, coordinates, actions, ref calendarAccess, ref ruleAccess));
                }

                // Same gating as for a single schedule. Compensation only runs on request and only
                // when events exist.
                bool adjustForSunriseAndSunsetNecessary = generateCompensationEvents && scheduleEntriesFound != false && allEvents.Count > 0;
                if (adjustForSunriseAndSunsetNecessary)
                {
                    if (allEvents.Count > 0)
                    {
                        allEvents = HandleGenerationOfCompensationEvents(allEvents, fromDate, toDate);

                        /* Adjust events for sunrise and sunset. */

                        if (allEvents.Any(evt => evt.Devices.Any(dev => ((dev.TurnOffAtSunrise && !dev.TurnOnAtSunset) || (!dev.TurnOffAtSunrise && dev.TurnOnAtSunset)))))
                        {
                            allEvents = EventUtils.AdjustEventsForSunriseSunsetRules(allEvents);
                        }
                    }
                }

                eventsCalculated = allEvents.Count > 0;

                return allEvents.Where(evt => evt.Date.CompareTo(fromDate) >= 0 && evt.Date.CompareTo(toDate) <= 0).OrderBy(evt => evt.Date).ToArray();
            }

            /// <summary>
            /// Set AutoGenerated boolean value to true on all events as well as set its Devices property to an array with devices specified by parameter.
            /// </summary>
            /// <param name="allEvents">List with DeviceEvent objects.</param>
            /// <param name="devices">Array with Device objects.</param>
            public void SetAllAutogeneratedEventsToAffectAllDevices(ref List<DeviceEvent> allEvents, ref Device[] devices)
            {
                foreach (var e in allEvents)
                {
                    if (e.AutoGenerated)
                        e.Devices = devices.ToList();
                }
            }

            /// <summary>
            /// Get resulting events from a single schedule(calculations are due to device action and fromDate).
            /// </summary>
            /// <param name="deviceId">Id of device with desired events.</param>
            /// <param name="scheduleModeId">Id of schedule mode to get events for.</param>
            /// <param name="fromDate">Date to calculate from.</param> 
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Desired calculation mode.</param>
            /// <param name="actions">Desired actions to work with.</param>
            /// <returns>DeviceEvents from devices satisfying the restrictions especified as parameters (see parameter description for detailed info).</returns>
            public DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(int deviceId,int scheduleModeId, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, DeviceAction[] actions)
            {
                bool scheduleEntriesFound, eventsCalculated;
                // Passes limitToPeriod true and does not include the most previous event, so only
                // events within the period are returned.
                return GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(deviceId, scheduleModeId, fromDate, toDate, calculationMode, actions, true, false, out scheduleEntriesFound, out eventsCalculated);
            }

            /// <summary>
            /// Get device calculated accumulated hours on in specified period.
            /// </summary>
            /// <param name="deviceId">Id of device to get info about.</param>
            /// <param name="scheduleModeId">Id of schedule mode to take into account when carrying out the calculations.</param>
            /// <param name="fromDate">Get calc info from this date.</param>
            /// <param name="toDate">Get calc info until this date.</param>
            /// <returns>The accumulated number of hours the device is set to on within the specified period.</returns>
            public double GetDeviceHoursOnAccordingToSchedule(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate)
            {
                // Uses the sun-adjusted mode so the hours match what the device actually does.
                DeviceEvent[] events = GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                    deviceId, scheduleModeId, fromDate, toDate, ScheduleCalculationMode.Default, new DeviceAction[0]);

                var enumerator = events.AsEnumerable().GetEnumerator();

                // Pairs each turn-on with the next turn-off. A repeated turn-on while already on
                // is ignored, and so is a turn-off while off. A turn-on with no later turn-off is
                // not counted. Example: on at 18:00, on at 19:00, off at 23:00 gives 5 hours.
                DateTime prevOnTS = DateTime.MinValue;
                DeviceAction curAction = null;

                long accDiffTicks = 0;

                while (enumerator.MoveNext())
                {

                    // Null events and events without an action are skipped rather than ending the
                    // calculation.
                    if (enumerator.Current == null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Calculations", "Cannot get device hours on due to enumerator.Current equals null.");
                        continue;
                    }

                    DeviceAction a = enumerator.Current.Action;

                    if (a == null)
                        continue;

                    if (a.ID == IdConstants.DeviceActionTurnOnId)
                    {
                        if (curAction == null)
                        {
                            curAction = a;
                            prevOnTS = enumerator.Current.Date;
                        }
                    }

                    else if (a.ID == IdConstants.DeviceActionTurnOffId)
                    {
                        if (curAction != null)
                        {
                            DateTime curDate = enumerator.Current.Date;
                            TimeSpan diffTime = new TimeSpan(curDate.Ticks - prevOnTS.Ticks);
                            accDiffTicks += diffTime.Ticks;
                            curAction = null;
                        }
                    }
                }

                return new TimeSpan(accDiffTicks).TotalHours;
            }

            /// <summary>
            /// Get device calculated accumulated power consumption in specified period.
            /// </summary>
            /// <param name="deviceId">Id of device to get info about.</param>
            /// <param name="scheduleModeId">Id of schedule mode to take into account when carrying out the calculations.</param>
            /// <param name="fromDate">Get calc info from this date.</param>
            /// <param name="toDate">Get calc info until this date.</param>
            /// <returns>The accumulated power consumption in kWh of the device within the specified period.</returns>
            public double GetDevicePowerConsumptionAccordingToScheduleAndMode(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate)
            {

                Device dev = BusinessInstances.Device.GetDeviceById(deviceId);

                // A device with no power rating, or a rating of 0 W, always gives 0 kWh, and no
                // events are calculated for it.
                if (dev == null || dev.PowerConsumptionOnW == null || dev.PowerConsumptionOnW.Value == 0)
                {
                    return 0;
                }

                DeviceEvent[] events = GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                    deviceId, scheduleModeId, fromDate, toDate, ScheduleCalculationMode.Default, new DeviceAction[0]);

                var enumerator = events.AsEnumerable().GetEnumerator();

                DateTime prevOnTs = DateTime.MinValue;
                DeviceAction curAction = null;
                int? dimLevel = null;

                double accPowerConsume = 0;
                // The watt value is cast to int, so any fraction is dropped before the
                // calculation.
                int onPower = (int)dev.PowerConsumptionOnW;

                while (enumerator.MoveNext())
                {

                    if (enumerator.Current == null)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Calculations", "Cannot calc power consumptions due to enumerator.Current equals null.");
                        continue;
                    }

                    DeviceAction a = enumerator.Current.Action;

                    if (a == null)
                        continue;

                    if (a.ID == IdConstants.DeviceActionTurnOnId)
                    {
                        if (curAction == null)
                        {
                            curAction = a;
                            prevOnTs = enumerator.Current.Date;
                            dimLevel = enumerator.Current.DimLevel;
                        }
                    }

                    else if (a.ID == IdConstants.DeviceActionTurnOffId)
                    {
                        if (curAction != null)
                        {
                            DateTime curDate = enumerator.Current.Date;
                            TimeSpan diffTime = new TimeSpan(curDate.Ticks - prevOnTs.Ticks);
                            // Converts watts over hours to kWh. Example: 60 W on for 5 hours gives
                            // 5 * 60 / 1000 = 0.3 kWh.
                            double timeSpanConsume = diffTime.TotalHours * onPower / 1000;

                            // Scales by the dim level recorded at the turn-on that opened the
                            // interval. A dim level of null or 0 counts as full power. Example:
                            // 0.3 kWh at 40% gives 0.12 kWh.
                            if (dimLevel.HasValue && dimLevel.Value > 0)
                                timeSpanConsume *= Convert.ToDouble(dimLevel.Value) / 100;

                            accPowerConsume += timeSpanConsume;

                            curAction = null;
                            dimLevel = null;
                        }
                    }
                }

                return accPowerConsume;
            }

            /// <summary>
            /// Get resulting events from a single schedule(calculations are due to device action and fromDate).
            /// </summary>
            /// <param name="deviceId">Id of device with desired events.</param>
            /// <param name="scheduleModeId">Id of schedule mode to calc events from.</param>
            /// <param name="fromDate">Date to calculate from.</param> 
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Desired calculation mode.</param>
            /// <param name="actions">Desired actions to work with.</param>
            /// <param name="limitToPeriod">If false all available events(both before and after(if existing) the adjacent events to the specified fromDate and toDate are included. Otherwise the parameter is ignored.</param>
            /// <param name="includeMostPreviousEventInReturnedSet">If true the event most previous to fromDate is included in the returned set.</param>
            /// <param name="scheduleEntriesFound">True if schedule entries are stored for the provided deviceId and scheduleMode otherwise false.</param>
            /// <param name="eventsCalculated">True if all events were calculated otherwise false.</param>
            /// <returns>DeviceEvents from devices satisfying the restrictions especified as parameters (see parameter description for detailed info).</returns>
            public DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, DeviceAction[] actions, bool limitToPeriod, bool includeMostPreviousEventInReturnedSet, out bool scheduleEntriesFound, out bool eventsCalculated)
            {

                scheduleEntriesFound = false;
                eventsCalculated = false;

                ScheduleAccess.ScheduleEntity scheduleAccess = BusinessInstances.Schedule;
                ScheduleAccess.GroupScheduleEntity groupAccess = BusinessInstances.GroupSchedule;
                ModeAccess.ScheduleModeEntity modeAccess = BusinessInstances.ScheduleMode;
                DeviceAccess.DeviceEntity deviceAccess = BusinessInstances.Device;

                // Gets every schedule in the mode that covers the device. Group schedules are
                // split off below because their events can be controlled by rules.
                Schedule[] schedules = modeAccess.GetSchedulesByScheduleModeIdAndDeviceId(scheduleModeId, deviceId);

                Device device = deviceAccess.GetDeviceById(deviceId);
                CoordinateSet coordinates = GeoUtils.GetCoordinates();

                // Checks coordinates before the device. With no coordinates, an unknown device ID
                // returns an empty set instead of throwing.
                if (coordinates == null)
                {
                    String msg = String.Format("No coordinates stored in system settings. Failed to calculate events.");
                    LogHelper.Logger.LogWarning("BusinessAccess - Calculations", msg);
                    return new DeviceEvent[0];
                }

                // An unknown device ID is treated as a caller error and throws, unlike an empty
                // schedule list, which returns an empty set.
                if (device == null)
                {
                    String msg = String.Format("Could not calculate device events. The device with id {0} does not exist.", deviceId);
                    LogHelper.Logger.LogError("BusinessAccess - Calculations", msg);
                    throw new ArgumentException(msg);
                }

                if (schedules.Length == 0)
                    return new DeviceEvent[0];

                var allEvents = new List<DeviceEvent>();

                Schedule[] schedulesWithRules = schedules.Where(entry => entry is GroupSchedule).ToArray();
                Schedule[] schedulesWithoutRules = schedules.Except(schedulesWithRules).ToArray();

                ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess = BusinessInstances.ScheduleEntry;
                DeviceAccess.DeviceActionEntity actionAccess = BusinessInstances.DeviceAction;
                DeviceAccess.DeviceStateEntity stateAccess = BusinessInstances.DeviceState;
                SettingsAccess.CalendarDateDefinitionEntity calendarAccess = BusinessInstances.CalendarDate;
                RuleAccess.EntityRuleSetEntity ruleAccess = BusinessInstances.EntityRuleSet;

                foreach (var s in schedulesWithoutRules)
                {
                    Schedule sched = GetScheduleEntity(s.ID, ref scheduleAccess, ref scheduleEntryAccess, ref actionAccess, ref stateAccess);

                    // A plain schedule only counts as having entries if at least one entry is
                    // enabled. Group schedules below count any entry, enabled or not.
                    bool entriesFound = sched.Entries.Count > 0 && !sched.Entries.All(t => t.Enabled == false);

                    if (entriesFound)
                    {
                        scheduleEntriesFound = true;
                        DeviceEvent[] evts = CalcDeviceEventsForPeriod(
                            new Device[] { device }, sched, fromDate, toDate, calculationMode, coordinates, actions, ref calendarAccess, ref ruleAccess);

                        if (evts.Length > 0)
                        {
                            allEvents.AddRange(evts);
                        }
                    }
                }

                foreach (var s in schedulesWithRules)
                {
                    Schedule sched = GetGroupScheduleEntity(s.ID, ref groupAccess, ref scheduleEntryAccess, ref actionAccess, ref stateAccess);
                    if (sched.Entries.Count > 0)
                    {
                        scheduleEntriesFound = true;
                        DeviceEvent[] evts = CalcDeviceEventsForPeriod(
                            new Device[] { device }, sched, fromDate, toDate, calculationMode, coordinates, actions, ref calendarAccess, ref ruleAccess);

                        if (evts.Length > 0)
                        {
                            allEvents.AddRange(evts);
                        }
                    }
                }

                // Compensation runs once on the events of all schedules together, so that events
                // from different schedules are handled as one timeline for the device.
                if (scheduleEntriesFound && allEvents.Count > 0)
                {
                    allEvents = HandleGenerationOfCompensationEvents(allEvents, fromDate, toDate);
                }

                eventsCalculated = allEvents.Count > 0;

                /* Adjust events for sunrise and sunset. */
                if (allEvents.Any(evt => evt.Devices.Any(dev => ((dev.TurnOffAtSunrise && !dev.TurnOnAtSunset) || (!dev.TurnOffAtSunrise && dev.TurnOnAtSunset)))))
                {
                    allEvents = EventUtils.AdjustEventsForSunriseSunsetRules(allEvents);
                }

                // Merging comes after compensation and sun adjustment, so events made by those
                // steps are merged too.
                allEvents = EventUtils.GetListWithDeviceEventsMergedV2(ref allEvents);

                    /* Limit to specific period */
                if (!limitToPeriod)
                {
                    return allEvents.Where(evt => !evt.RemoveAfterCalcComplete).OrderBy(evt => evt.Date).ToArray();
                }
                else
                {
                    /* Get the MostPrevious event corresponding to the period FromDate-ToDate. */
                    DeviceEvent mostPrevious = null;
                    if (includeMostPreviousEventInReturnedSet)
                    {
                        // The most previous event before fromDate gives the state the device is in
                        // when the period starts.
                        mostPrevious = GetMostPreviousEvent(allEvents, fromDate);
                    }

                    if (mostPrevious != null)
                    {
                        // Removes every event that shares the most previous event's date, then
                        // adds that event back, so only it remains for that instant.
                        allEvents = allEvents.Where(evt => evt.Date.Equals(mostPrevious.Date) == false).ToList();
                        allEvents.Add(mostPrevious);
                    }                    

                    // Keeps events within fromDate..toDate (inclusive), plus the most previous
                    // event, which lies before fromDate.
                    return allEvents.Where(evt => evt.RemoveAfterCalcComplete == false && ((fromDate.CompareTo(evt.Date) <= 0 && toDate.CompareTo(evt.Date) >= 0) || (mostPrevious != null && evt.Date.CompareTo(mostPrevious.Date) == 0))).OrderBy(evt => evt.Date).ToArray();
                }
            }

            /// <summary>
            /// Get DeviceEvent.
            /// </summary>
            /// <param name="list">Sorted list with devevents.</param>
            /// <param name="fromDate">Search from this date.</param>
            private DeviceEvent GetMostPreviousEvent(List<DeviceEvent> list, DateTime fromDate)
            {
                /* Trim the list */
                list = EventUtils.SplitDeviceEventsToSingleListPerGeneratingEntity(ref list); /* A hack to 'fix' device with multiple registered entries in a single device event. */
                // Only events before fromDate that will be kept are stacked. Sorted ascending, the
                // newest ends up on top of the stack.
                Stack<DeviceEvent> calcStack = new Stack<DeviceEvent>(list.Where(evt => evt.Date.CompareTo(fromDate) < 0 && !evt.RemoveAfterCalcComplete).OrderBy(evt => evt.Date));
                return GetMostPreviousEvent(null, calcStack, new List<DeviceEvent>());
            }

            /// <summary>
            /// Walks back from the newest event before fromDate. A turn-on is returned as soon as
            /// no newer event overrides it. Turn-offs are remembered and the walk continues. If no
            /// turn-on qualifies, the newest event found is returned.
            /// </summary>
            private DeviceEvent GetMostPreviousEvent(DeviceEvent mostPreviousSoFar, Stack<DeviceEvent> stack, List<DeviceEvent> entriesPoppedFromStack)
            {

                if (stack.Count == 0)
                {
                    return mostPreviousSoFar;
                }

                DeviceEvent cur = stack.Pop();

                if (mostPreviousSoFar != null)
                {
                    // A newer turn-off has been seen already, so older turn-offs add nothing.
                    // Recording them lets later checks see them, and the walk goes on.
                    if (cur.Action.ID == IdConstants.DeviceActionTurnOffId)
                    {
                        entriesPoppedFromStack.Add(cur);
                        DeviceEvent mostPrevious_ = GetMostPreviousEvent(
                            mostPreviousSoFar, stack, entriesPoppedFromStack);
                        if (mostPrevious_ != null)
                            return mostPrevious_;
                        return mostPreviousSoFar;
                    }

                    // A turn-on from a schedule that already has a newer event in the walk is
                    // hidden by that newer event, so it is not returned.
                    bool alreadyCheckedGeneratedByEntity = AlreadyPoppedEntriesForWithSameGeneratingEntity(entriesPoppedFromStack, ref cur);
                    if (alreadyCheckedGeneratedByEntity == false)
                    {
                        // A turn-on is also overridden by a newer turn-off that has no rule sets,
                        // since a turn-off without rules always applies.
                        if (EntriesPoppedFromStackOverridesEntry(entriesPoppedFromStack, ref cur) == false)
                        {
                            return cur;
                        }
                    }
                    
                    entriesPoppedFromStack.Add(cur);
                    DeviceEvent mostPrevious__ = GetMostPreviousEvent(mostPreviousSoFar, stack, entriesPoppedFromStack);
                    if (mostPrevious__ != null)
                        return mostPrevious__;
                }
                else
                {
                    // The newest event before fromDate: a turn-on here is returned at once, since
                    // nothing newer can override it.
                    mostPreviousSoFar = cur;
                    if (mostPreviousSoFar.Action.ID == IdConstants.DeviceActionTurnOnId)
                        return mostPreviousSoFar;

                    entriesPoppedFromStack.Add(mostPreviousSoFar);

                    DeviceEvent mostPrevious = GetMostPreviousEvent(mostPreviousSoFar, stack, entriesPoppedFromStack);
                    if (mostPrevious != null)
                        return mostPrevious;
                }

                return mostPreviousSoFar;
            }
            
            /// <summary>
            /// Only turn-ons can be overridden. Any turn-off seen so far with no flattened rule
            /// sets overrides them, whatever schedule made it.
            /// </summary>
            private bool EntriesPoppedFromStackOverridesEntry(List<DeviceEvent> entriesPoppedFromStack, ref DeviceEvent curEntry)
            {
                if (curEntry.Action.ID != IdConstants.DeviceActionTurnOnId)
                    return false;

                for (int p = 0; p < entriesPoppedFromStack.Count; p++)
                {

                    DeviceEvent entryEvt = entriesPoppedFromStack[p];
                    if (entryEvt.Action.ID == IdConstants.DeviceActionTurnOffId)
                    {
                        if (entryEvt.GetFlattenedEntityRuleSets().Count == 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// True when the current event shares at least one generating entity, matched by type
            /// name and ID, with any event already popped.
            /// </summary>
            private static bool AlreadyPoppedEntriesForWithSameGeneratingEntity(List<DeviceEvent> entriesPoppedFromStack, ref DeviceEvent curEntry)
            {

                for (int i = 0; i < entriesPoppedFromStack.Count; i++)
                {

                    DeviceEvent entryEvt = entriesPoppedFromStack[i];
                    for (int j = 0; j < entryEvt.GeneratedBy.Count; j++)
                    {

                        String entryGeneratedByType = entryEvt.GeneratedBy[j].EntityTypeName;
                        int entryGeneratedById = entryEvt.GeneratedBy[j].EntityId;

                        for (int k = 0; k < curEntry.GeneratedBy.Count; k++)
                        {

                            String newGeneratedByType = curEntry.GeneratedBy[k].EntityTypeName;
                            int newGeneratedById = curEntry.GeneratedBy[k].EntityId;

                            if ((newGeneratedByType.Equals(entryGeneratedByType)) && (newGeneratedById == entryGeneratedById))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Get resulting event dates from a single schedule(calculations are due to device action and fromDate).
            /// </summary>
            /// <param name="deviceId">Id of device with desired events.</param>
            /// <param name="scheduleModeId">Id of schedule mode to get event dates for.</param>
            /// <param name="fromDate">Date to calculate from.</param> 
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Desired calculation mode.</param>
            /// <param name="action">Desired action to work with.</param>
            /// <param name="limitToPeriod">If false all available events(both before and after(if existing) the adjacent events to the specified fromDate and toDate are included. Otherwise the parameter is ignored.</param>
            /// <param name="scheduleEntriesFound">True if schedule entries are stored for the provided deviceId and scheduleMode otherwise false.</param>
            /// <returns>DateTime objects with resulting events from devices satisfying the restrictions especified as parameters (see parameter description for detailed info).</returns>
            public DateTime[] GetCalculatedDeviceEventDatesByDeviceIdAndScheduleModeId(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, DeviceAction action, bool limitToPeriod, out bool scheduleEntriesFound)
            {
                bool eventsCalculated;
                DeviceEvent[] events = GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(deviceId, scheduleModeId, fromDate, toDate, calculationMode, new DeviceAction[] { action }, limitToPeriod, false, out scheduleEntriesFound, out eventsCalculated);
                // Returns only the dates of events matching the single given action, sorted
                // ascending. The most previous event is never included.
                return (from curEvt in events orderby curEvt.Date select curEvt.Date).ToArray();
            }


            /// <summary>
            /// Generate and add compensation events to events parameter.
            /// </summary>
            /// <param name="allEvents">Array with DeviceEvents where all events satisfies the rule event.Parent.Equals(null).</param>
            /// <param name="fromDate">Date to calculate from.</param>
            /// <param name="toDate">Date to calculate to.</param>
            public void HandleGenerationOfCompensationEventsWithoutRulesV2(ref List<DeviceEvent> allEvents, DateTime fromDate, DateTime toDate)
            {
                /* Speed, speed, speed - Get all devices beforehand. */
                var memDevicesFromAllEvents = new Dictionary<int, Device>(); 
                // Collects each distinct device once. Dictionary order is not guaranteed, and the
                // overload below indexes devices in step with the per-device split, so the two
                // orders must agree.
                for (int i = 0; i < allEvents.Count; i++)
                {
                    for (int j = 0; j < allEvents[i].Devices.Count; j++)
                    {
                        Device dev = allEvents[i].Devices[j];
                        if (!memDevicesFromAllEvents.Keys.Contains(dev.ID))
                            memDevicesFromAllEvents.Add(dev.ID, dev);
                    }
                }

                Device[] memDevicesFromAllEventsArray = memDevicesFromAllEvents.Values.ToArray();
                HandleGenerationOfCompensationEventsWithoutRulesV2(ref allEvents,ref memDevicesFromAllEventsArray, fromDate, toDate, ScheduleCalculationMode.Default, GeoUtils.GetCoordinates());

            }

            public void HandleGenerationOfCompensationEventsWithRulesV2(ref List<DeviceEvent> allEvents, DateTime fromDate, DateTime toDate)
            {
                /* Speed, speed, speed - Get all devices beforehand. */
                var memDevicesFromAllEvents = new Dictionary<int, Device>();
                for (int i = 0; i < allEvents.Count; i++)
                {
                    for (int j = 0; j < allEvents[i].Devices.Count; j++)
                    {
                        Device dev = allEvents[i].Devices[j];
                        if (!memDevicesFromAllEvents.Keys.Contains(dev.ID))
                            memDevicesFromAllEvents.Add(dev.ID, dev);
                    }
                }

                Device[] memDevicesFromAllEventsArray = memDevicesFromAllEvents.Values.ToArray();
                HandleGenerationOfCompensationEventsWithRulesV2(ref allEvents, ref memDevicesFromAllEventsArray, fromDate, toDate, ScheduleCalculationMode.Default, GeoUtils.GetCoordinates());

            }


            /// <summary>
            /// Generate and add compensation events to events parameter.
            /// </summary>
            /// <param name="allEventsWithoutRules">Array with DeviceEvents where all events satisfies the rule event.Parent.Equals(null).</param>
            /// <param name="devices">Devices which the events occur for - it must be possible to get the devices from a linq query on events but if the disabled is not checked until after the query it has an effect on the logic that controls the reordening of events. (This is only true for no-rule events).</param>
            /// <param name="fromDate">Date to calculate from.</param>
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Mode of current device events.</param>
            /// <param name="coordinates">Coordinates stored in system settings.</param>
            private void HandleGenerationOfCompensationEventsWithoutRulesV2(ref List<DeviceEvent> allEventsWithoutRules, ref Device[] devices, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, CoordinateSet coordinates)
            {
                // Events are split per device. Index i of this split is used as index i into
                // devices, so both must list devices in the same order.
                List<List<DeviceEvent>> eventsByEachDevice = EventUtils.SplitDeviceEventsPerDevice(ref allEventsWithoutRules);

                // The input list is cleared and refilled in place, so callers see the compensated
                // events through the same reference.
                allEventsWithoutRules.Clear();

                for (int i = 0; i < eventsByEachDevice.Count; i++)
                {
                    if (eventsByEachDevice[i].Count > 0)
                    {
                        List<DeviceEvent> preparedEventListForDevice = new List<DeviceEvent>(
                            eventsByEachDevice[i].OrderBy(evt => evt.Date).AsEnumerable());

                        try
                        {
                            EventUtils.CompensationEventGeneratorV2.Instance.GenerateCompensationEventsForEventsWithoutRules(ref preparedEventListForDevice, devices[i], fromDate, toDate, calculationMode, coordinates);
                            allEventsWithoutRules.AddRange(preparedEventListForDevice);
                        }
                        catch (TimeZoneAndLongitudeIncompatibleException timeError)
                        {
                            if (LogHelper.AllowanceBag.AllowedToLog(typeof(Device), devices[i].ID))
                            {
                                LogHelper.Logger.LogError(
                                    "BusinessAccess - Calculations",
                                    String.Format(
                                    "{0} failed compensation event calculation (without rules) due to incompatible time zone and longitude. Error: {1}",
                                    LogHelper.BuildDeviceString(eventsByEachDevice[i][0].Devices[0]),
                                    LogHelper.BuildExceptionString(timeError)));
                                LogHelper.AllowanceBag.SignalizeLogged(typeof(Device), devices[i].ID);
                            }
                            allEventsWithoutRules.AddRange(eventsByEachDevice[i].OrderBy(evt => evt.Date));
                            continue;
                        }
                    }
                }

                // The per-device results are merged into one list sorted by date before the
                // in-place refill.
                DeviceEvent[] allPrepared = (from evt in allEventsWithoutRules orderby evt.Date select evt).ToArray();

                allEventsWithoutRules.Clear();
                allEventsWithoutRules.AddRange(allPrepared);
            }

            /// <summary>
            /// Generate and add compensation events to events parameter.
            /// </summary>
            /// <param name="originalEvts">Array with DeviceEvents where all events satisfies the rule event.Parent.Equals(null).</param>
            /// <param name="fromDate">Date to calculate from.</param>
            /// <param name="toDate">Date to calculate to.</param>
            public List<DeviceEvent> HandleGenerationOfCompensationEvents(List<DeviceEvent> originalEvts, DateTime fromDate, DateTime toDate)
            {
                // Rule-controlled events and free events are compensated separately and cleaned of
                // never-triggered events. The two sets are joined and sorted by date afterwards.
                List<DeviceEvent> eventsWithoutRules = (from e in originalEvts where !e.ControlledByRule select e).ToList();
                List<DeviceEvent> eventsWithRules = (from e in originalEvts where e.ControlledByRule select e).ToList();

                if (eventsWithoutRules.Count > 0)
                {
                    HandleGenerationOfCompensationEventsWithoutRulesV2(ref eventsWithoutRules, fromDate, toDate);
                    eventsWithoutRules = EventUtils.GetListCleanedFromEventsWithoutRulesNeverTriggeredV2(ref eventsWithoutRules, ref fromDate, ref toDate);
                }

                if (eventsWithRules.Count > 0)
                {
                    HandleGenerationOfCompensationEventsWithRulesV2(ref eventsWithRules, fromDate, toDate);
                    eventsWithRules = EventUtils.GetListCleanedFromEventsWithRulesNeverTriggeredV2(ref eventsWithRules, ref fromDate, ref toDate);
                }

                var allEvents = new List<DeviceEvent>(eventsWithoutRules.Count + eventsWithRules.Count);
                allEvents.AddRange(eventsWithRules);
                allEvents.AddRange(eventsWithoutRules);

                allEvents = (from e in allEvents orderby e.Date select e).ToList();

                return allEvents;
            }


            /// <summary>
            /// Generate and add compensation events to events parameter.
            /// </summary>
            /// <param name="allEventsWithRules">Array with DeviceEvents where all events satisfies the rule event.Parent != null.</param>
            /// <param name="devices">Array with Device objects.</param>
            /// <param name="fromDate">Date to calculate from.</param>
            /// <param name="toDate">Date to calculate to.</param>
            /// <param name="calculationMode">Mode of current device events.</param>
            /// <param name="coordinates">Coordinates stored in system settings.</param>
            private void HandleGenerationOfCompensationEventsWithRulesV2(ref List<DeviceEvent> allEventsWithRules, ref Device[] devices, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, CoordinateSet coordinates)
            {
                List<List<DeviceEvent>> eventsByEachDevice = EventUtils.SplitDeviceEventsPerDevice(ref allEventsWithRules);

                allEventsWithRules.Clear();

                for (int i = 0; i < eventsByEachDevice.Count; i++)
                {

                    List<DeviceEvent> eventsForCurDevice = eventsByEachDevice[i];

                    if (eventsForCurDevice.Count > 0)
                    {
                        var preparedEventListForDevice = new List<DeviceEvent>(eventsForCurDevice.OrderBy(evt => evt.Date).AsEnumerable());

                        // For rule-controlled events, compensation runs per generating schedule
                        // within each device, so the rules of one schedule do not affect events of
                        // another.
                        List<List<DeviceEvent>> eventsByEachScheduleForCurrentDevice = EventUtils.SplitDeviceEventsPerGeneratingEntity(ref preparedEventListForDevice);
                        for (int h = 0; h < eventsByEachScheduleForCurrentDevice.Count; h++)
                        {

                            List<DeviceEvent> eventsForCurrentSchedule = eventsByEachScheduleForCurrentDevice[h];

                            if (eventsForCurrentSchedule.Count == 0)
                                continue;

                            List<DeviceEvent> preparedEventListForSchedule = new List<DeviceEvent>(eventsForCurrentSchedule.OrderBy(evt => evt.Date).AsEnumerable());


                            try
                            {
                                EventUtils.CompensationEventGeneratorV2.Instance.GenerateCompensationEventsForEventsWithRules(ref preparedEventListForSchedule, devices[i] , fromDate, toDate, calculationMode, coordinates);
                                allEventsWithRules.AddRange(preparedEventListForSchedule);
                            }
                            catch (TimeZoneAndLongitudeIncompatibleException timeError)
                            {
                                if (LogHelper.AllowanceBag.AllowedToLog(typeof(Device), devices[i].ID))
                                {
                                    LogHelper.Logger.LogError(
                                        "BusinessAccess - Calculations",
                                        String.Format(
                                        "{0} failed compensation event calculation (with rules) due to incompatible time zone and longitude. Error: {1}",
                                        LogHelper.BuildDeviceString(eventsByEachDevice[i][0].Devices[0]),
                                        LogHelper.BuildExceptionString(timeError)));
                                    LogHelper.AllowanceBag.SignalizeLogged(typeof(Device), devices[i].ID);
                                }
                                allEventsWithRules.AddRange(eventsByEachDevice[i].OrderBy(evt => evt.Date));
                                continue;
                            }
                        }
                    }
                }

                DeviceEvent[] all = allEventsWithRules.OrderBy(evt => evt.Date).ToArray();

                allEventsWithRules.Clear();
                allEventsWithRules.AddRange(all);
            }            

            /// <summary>
            /// Gets schedule entity or simply returns a initialized one.
            /// </summary>
            /// <param name="scheduleId">Id of schedule to retrieve.</param>
            /// <param name="scheduleAccess">Reference to the scheduleaccess object.</param>
            /// <param name="scheduleEntryAccess">Reference to scheduleEntryAccess object.</param>
            /// <param name="deviceActionAccess">Reference to deviceActionAccess object.</param>
            /// <param name="deviceStateAccess">Reference to deviceStateAccess object.</param>
            private Schedule GetScheduleEntity(int scheduleId, ref ScheduleAccess.ScheduleEntity scheduleAccess, ref ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess, ref DeviceAccess.DeviceActionEntity deviceActionAccess, ref DeviceAccess.DeviceStateEntity deviceStateAccess)
            {

                // Falls back to the shared instances for any access object passed as null, and
                // writes it back to the caller's reference.
                if (scheduleAccess == null)
                    scheduleAccess = BusinessInstances.Schedule;

                if (scheduleEntryAccess == null)
                    scheduleEntryAccess = BusinessInstances.ScheduleEntry;

                if (deviceActionAccess == null)
                    deviceActionAccess = BusinessInstances.DeviceAction;

                if (deviceStateAccess == null)
                    deviceStateAccess = BusinessInstances.DeviceState;


                var sched = scheduleAccess.GetScheduleById(scheduleId);
                // A lightweight schedule carries no entries. They are loaded here, and a null
                // result becomes an empty list so Entries is never null.
                if (sched.IsLightweight)
                {
                    var entries = scheduleEntryAccess.GetScheduleEntriesByScheduleId(scheduleId);
                    sched.Entries = entries == null ? new List<ScheduleEntry>() : entries.ToList();
                }

                for (int i = 0; i < sched.Entries.Count; i++)
                {
                    // Entries without an action are left as they are. They are later excluded by
                    // EntryValidForTargettedActions.
                    if (sched.Entries[i].Action != null && sched.Entries[i].IsLightweight)
                    {
                        sched.Entries[i].Action = deviceActionAccess.GetDeviceActionById(sched.Entries[i].Action.ID);

                        if (sched.Entries[i].Action.ResultingState != null && sched.Entries[i].Action.ResultingState.IsLightweight)
                        {
                            sched.Entries[i].Action.ResultingState = deviceStateAccess.GetDeviceStateById(sched.Entries[i].Action.ResultingState.ID);
                        }
                    }
                }

                return sched;
            }

            private GroupSchedule GetGroupScheduleEntity(int groupScheduleId, ref ScheduleAccess.GroupScheduleEntity scheduleAccess, ref ScheduleAccess.ScheduleEntryEntity scheduleEntryAccess, ref DeviceAccess.DeviceActionEntity deviceActionAccess, ref DeviceAccess.DeviceStateEntity deviceStateAccess)
            {

                // Unlike GetScheduleEntity, this has no null fallback for the access objects, so
                // callers must pass them set.
                var sched = scheduleAccess.GetScheduleById(groupScheduleId);
                if (sched.IsLightweight)
                {
                    var entries = scheduleEntryAccess.GetScheduleEntriesByScheduleId(groupScheduleId);
                    sched.Entries = entries == null ? new List<ScheduleEntry>() : entries.ToList();
                }

                for (int i = 0; i < sched.Entries.Count; i++)
                {
                    if (sched.Entries[i].Action != null && sched.Entries[i].IsLightweight)
                    {
                        sched.Entries[i].Action = deviceActionAccess.GetDeviceActionById(sched.Entries[i].Action.ID);

                        if (sched.Entries[i].Action.ResultingState != null && sched.Entries[i].Action.ResultingState.IsLightweight)
                        {
                            sched.Entries[i].Action.ResultingState = deviceStateAccess.GetDeviceStateById(sched.Entries[i].Action.ResultingState.ID);
                        }
                    }
                }

                return sched;
            }


            /// <summary>
            /// Calculates device events for all entries present for a specific schedule template.
            /// </summary>
            /// <param name="devices">Devices to calculate for.</param>
            /// <param name="sched">The schedule template to calculate according to.</param>
            /// <param name="fromDate">Calculate from this date and forward (if entry is repetitive) least fromDate must be between entry.StartDate and entry.EndDate.</param>
            /// <param name="toDate">Calculate to this date.</param>
            /// <param name="calculationMode">The mode to calculate in.</param>
            /// <param name="coordinates">Coordinates (if needed by the calculation mode).</param>
            /// <param name="actions">The desired actions to include in the resulting device event list.</param>
            private DeviceEvent[] CalcDeviceEventsForPeriod(Device[] devices, Schedule sched, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, CoordinateSet coordinates, DeviceAction[] actions, ref SettingsAccess.CalendarDateDefinitionEntity calendarAccess, ref RuleAccess.EntityRuleSetEntity ruleAccess)
            {
                // A null or disabled schedule gives no events without querying the calendar.
                if (sched == null || sched.Enabled == false)
                    return new DeviceEvent[0];

                if (calendarAccess == null)
                    calendarAccess = BusinessInstances.CalendarDate;

                // Calendar definitions are read once per period, using whole dates, and shared by
                // every entry.
                CalendarDate[] calculatedDefinitionDatesForPeriod = calendarAccess.GetCalendarDatesByTimePeriod(fromDate.Date, toDate.Date);

                if (coordinates == null)
                {
                    String msg = String.Format("Coordinates are null. Failed to calculate events.");
                    LogHelper.Logger.LogFatal("BusinessAccess - Calculations", msg);
                    throw new InvalidOperationException(msg);
                }

                    /* Iterate through each schedule entry contained in the supplied schedule object 
                     * and add calculated events to list of events. */
                var generatedEvents = new List<DeviceEvent>();
                for (int i = 0; i < sched.Entries.Count; i++)
                {
                    if (EntryValidForTargettedActions(sched.Entries[i], actions))
                    {
                        generatedEvents.AddRange(
                            CalcDeviceEventsForPeriod(devices, sched.Entries[i], fromDate, toDate, calculationMode, calculatedDefinitionDatesForPeriod, coordinates));
                    }
                }

                // Metadata is added after all entries are calculated, so every event from this
                // schedule records the same rule sets.
                AddMetaDataToEvents(ref sched, ref generatedEvents, ref ruleAccess);

                return generatedEvents.ToArray();
            }

            /// <summary>
            /// Adds metadata to generated events such as the schedule that generated them. 
            /// </summary>
            /// <param name="schedule">Schedule - must be the same as used when generating the devie events.</param>
            /// <param name="events">Events to make specific rule metadata for.</param>
            /// <param name="ruleAccess">RuleModelGroupAccess instance (used to access retrieve a rulemodelgroup).</param>
            private void AddMetaDataToEvents(ref Schedule schedule, ref List<DeviceEvent> events, ref RuleAccess.EntityRuleSetEntity ruleAccess)
            {
                // Rule sets are looked up by the type's full name, but GeneratedBy stores the
                // short name. Code matching on GeneratedBy must use the short form.
                List<EntityRuleSet> groups = ruleAccess.GetEntityRuleSetsByEntityIdAndEntityTypeName(schedule.ID, schedule.GetType().FullName);
                for (int i = 0; i < events.Count; i++)
                {
                    events[i].GeneratedBy.Add(new EntityMetadataContainer() { EntityId = schedule.ID, EntityTypeName = schedule.GetType().Name, EntityRuleSets = groups });
                    // An event is rule-controlled only if its schedule has at least one rule set.
                    // This splits events into the two compensation paths.
                    events[i].ControlledByRule = groups != null && groups.Count > 0;
                }
            }

            /// <summary>
            /// Calculates device events for all entries present for a specific schedule template entry.
            /// </summary>
            /// <param name="devices">Devices to calculate for.</param>
            /// <param name="entry">The schedule template entry to calculate according to.</param>
            /// <param name="fromDate">Calculate from this date and forward (if entry is repetitive) least fromDate must be between entry.StartDate and entry.EndDate.</param>
            /// <param name="toDate">Calculate to this date.</param>
            /// <param name="calculationMode">This mode to calculate in.</param>
            /// <param name="calculatedDefinitionDates">Calendar definitions previously calculated. These can help determine DayOfWeek, which matters when a schedule entry should be activated only on 'Fridays'. If null the normal dayOfWeek will be used to determine day,</param>
            /// <param name="coordinates">Coordinates (if needed by the calculation mode).</param>
            private IEnumerable<DeviceEvent> CalcDeviceEventsForPeriod(Device[] devices, ScheduleEntry entry, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calculationMode, CalendarDate[] calculatedDefinitionDates, CoordinateSet coordinates)
            {
                if (entry == null || entry.Enabled == false)
                    return new DeviceEvent[0];


                var events = new List<DeviceEvent>();

                // Clamps the period to the entry's own start and end dates before looping over
                // days.
                fromDate = CalendarUtils.GetSuitableFromDate(ref entry, fromDate);
                toDate = CalendarUtils.GetSuitableToDate(ref entry, toDate);

                DateTime curDateMin = fromDate.Date;
                // Sun events for the whole period are computed once and looked up per day, not
                // recalculated for each date.
                var currentSunEvents = SunCalcHelper.GetSunEventsCoveringPeriod(curDateMin, toDate, coordinates);

                // The loop runs per calendar day. The first day starts at fromDate's time and the
                // last ends at toDate's time. Whole days end at 23:59:59.999, which is 86,399,999
                // ms after midnight.
                for (; curDateMin <= toDate; curDateMin = curDateMin.AddDays(1))
                {
                    DateTime adjustedCurDateMin;

                    if (curDateMin.Equals(fromDate.Date))
                        adjustedCurDateMin = fromDate;
                    else
                        adjustedCurDateMin = curDateMin;

                    DateTime adjustedCurDateMax;

                    if (curDateMin.Equals(toDate.Date))
                        adjustedCurDateMax = toDate;
                    else
                        adjustedCurDateMax = curDateMin.AddMilliseconds(86399999);

                    events.AddRange(CalcDeviceEventsForDate(
                        devices, entry, adjustedCurDateMin, adjustedCurDateMax, calculationMode, calculatedDefinitionDates, coordinates, currentSunEvents));
                }

                return events.AsEnumerable();
            }

            /// <param name="devices">Devices to calc for.</param>
            /// <param name="entry">Entry to calc according to.</param>
            /// <param name="curDateMin">Calc from this date.</param>
            /// <param name="curDateMax">Calc until this date.</param>
            /// <param name="calculationMode">Mode to calc according to.</param>
            /// <param name="calculatedDefinitionDates">array of calc dates representing defdates for timeperiod of type fromDate and toDate.</param>
            /// <param name="coordinates">Used if calcmode is ADJUSTEVENTSTOSUNRISE... Stored in systemsettings</param>
            /// <param name="sunEvents">List with calculated sunevents for a timeperiod covered by the fromdate and todate - required by adjustburningtimeaccording to sunevents mode. Should only be calc'ed once before</param>
            private IEnumerable<DeviceEvent> CalcDeviceEventsForDate(Device[] devices, ScheduleEntry entry, DateTime curDateMin, DateTime curDateMax, ScheduleCalculationMode calculationMode, CalendarDate[] calculatedDefinitionDates, CoordinateSet coordinates, List<SunEventSet> sunEvents)
            {

                if (entry == null || entry.Enabled == false)
                    return new DeviceEvent[0];

                // The window must lie within one calendar date, because the entry time is placed
                // on curDateMax's date.
                if (!curDateMax.Date.Equals(curDateMin.Date))
                {
                    String msg = String.Format("Attempting to calculate device events for a specific date but the actual date in minDate and maxDate is not equal. Calculation can not be carried out. Values: {0}, {1}.", curDateMin, curDateMax);
                    LogHelper.Logger.LogError("BusinessAccess - Calculations", msg);
                    throw new InvalidOperationException(msg);
                }

                var events = new List<DeviceEvent>();
                bool definitionDateExists = CalendarUtils.DateIsDefinedDate(curDateMax, calculatedDefinitionDates);

                    
                for(int i = 0 ; i< devices.Length;i++)
                {
                    if (devices[i].Enabled == false)
                        continue;

                    DayOfWeek curDay = curDateMin.DayOfWeek;
                    Device dev = devices[i];

                    if (definitionDateExists)
                    {
                        // On a defined calendar date, such as a holiday, the weekday can be
                        // adapted per device, so an entry can fire as if it were another weekday.
                        curDay = CalendarUtils.GetAdaptedDayOfWeek(dev, curDateMin, calculatedDefinitionDates);
                    }

                    if (!DeviceIsValidForAction(dev, entry.Action))
                        continue;

                    bool entryIsValidToday = EntryValidForDayOfWeek(entry, curDay);

                    if (entryIsValidToday)
                    {

                        if (entry.TimeTriggered == null)
                        {
                            String msg = String.Format("TimeTriggered is null. This is not allowed in the current implementation.");
                            LogHelper.Logger.LogError("BusinessAccess - Calculations", msg);
                            throw new ArgumentException(msg);
                        }

                        bool turnedOnAtSunset = dev.TurnOnAtSunset;
                        bool turnedOffAtSunrise = dev.TurnOffAtSunrise;
                        bool forced = entry.Forced;


                        int sunriseOffset = dev.SunriseOffset == null ? 0 : dev.SunriseOffset.Value;
                        int sunsetOffset = dev.SunsetOffset == null ? 0 : dev.SunsetOffset.Value;

                        DateTime entryTime = entry.TimeTriggered.Value;

                        // Only hour, minute and second of the trigger time are used. Milliseconds
                        // and the stored date part are dropped.
                        DateTime curEntryDate = new DateTime(curDateMax.Year, curDateMax.Month, curDateMax.Day, entryTime.Hour, entryTime.Minute, entryTime.Second);

                        DeviceEvent evt = new DeviceEvent()
                        {
                            Action = entry.Action,
                            CalculationMode = calculationMode,
                            Date = curEntryDate,
                            Forced = forced,
                            Devices = new Device[] { dev }.ToList(),
                            DebugInfo = String.Empty,
                            ActionMetadata = ActionMetadata.Timeline
                        };

                        EventUtils.AdjustDimLevel(dev, entry, evt);
                                    
                            /* Adjust for sunrise and sunset values using TurnOffAtSunUp and TurnOffAtSunset in combination with SunriseOffset and SunsetOffset. */
                        if ((turnedOnAtSunset || turnedOffAtSunrise) && (calculationMode == ScheduleCalculationMode.Default))
                        {

                            // Takes the last sun event set for this date. It can be null if none
                            // covers it, and SunIsUp receives it as given.
                            SunEventSet currentSunEvent = sunEvents.FindLast(set => set.Date.Equals(curDateMin.Date));

                            if (evt.Action.ID == IdConstants.DeviceActionTurnOnId)
                            {
                                bool sunIsUp;

                                try {
                                    sunIsUp = SunCalcHelper.SunIsUp(curEntryDate, coordinates, currentSunEvent, sunriseOffset, sunsetOffset);
                                } catch (TimeZoneAndLongitudeIncompatibleException timeError)
                                {
                                    if (LogHelper.AllowanceBag.AllowedToLog(typeof(ScheduleEntry), entry.ID))
                                    {
                                        LogHelper.Logger.LogWarning(
                                            "BusinessAccess - Calculations",
                                            String.Format("Cannot calculate if sun is up due to exception. Defaulting result to true. Error: {0}",
                                            LogHelper.BuildExceptionString(timeError)));
                                        LogHelper.AllowanceBag.SignalizeLogged(typeof(ScheduleEntry),entry.ID);
                                    }
                                    // If the sun position cannot be calculated, the sun counts as
                                    // up, which makes a sunset-driven turn-on removable.
                                    sunIsUp = true;
                                }

                                if (sunIsUp)
                                {
                                    evt.DebugInfo = String.Format("Turn On {0}% - Sun is up", evt.DimLevel == null ? "100" : evt.DimLevel.Value.ToString(CultureInfo.InvariantCulture));
                                    // A turn-on while the sun is up: with only TurnOnAtSunset, the
                                    // event is kept and may be removed later by the sunrise/sunset
                                    // step unless forced. With both flags, it is marked for
                                    // removal unless forced.
                                    if (turnedOnAtSunset)
                                    {
                                        if (!turnedOffAtSunrise)
                                        {
                                            evt.RemoveAfterCalcComplete = false;
                                            if (!evt.Forced)
                                                evt.RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules = true;
                                        }
                                        else
                                            evt.RemoveAfterCalcComplete = !evt.Forced;
                                    }
                                    else
                                    {
                                        evt.RemoveAfterCalcComplete = false;
                                    }
                                    AddToDeviceEventList(ref evt, ref events, curDateMin, curDateMax);
                                }
                                else
                                {
                                    evt.DebugInfo = String.Format("Turn On {0}% - Sun is down", evt.DimLevel == null ? "100" : evt.DimLevel.Value.ToString(CultureInfo.InvariantCulture));
                                    AddToDeviceEventList(ref evt, ref events, curDateMin, curDateMax);
                                }
                            }
                            else if (evt.Action.ID == IdConstants.DeviceActionTurnOffId)
                            {
                                evt.DebugInfo = "Turn Off";
                                AddToDeviceEventList(ref evt, ref events, curDateMin, curDateMax);
                            }
                            else
                            {
                                String msg = String.Format("Attempted to calculate event for an invalid action. Only actions for Turn On and Turn Off are valid. Current action: {0}", entry.Action.ID);
                                LogHelper.Logger.LogError("BusinessAccess - Calculations", msg);
                                throw new InvalidOperationException(msg);
                            }
                        }
                        else
                        {
                            AddToDeviceEventList(ref evt, ref events, curDateMin, curDateMax);
                        }
                    }
                }

                return events;
            }

            private void AddToDeviceEventList(ref DeviceEvent evt, ref List<DeviceEvent> events, DateTime curDateMin, DateTime curDateMax)
            {
                // Events outside the day window are dropped. This matters on the first and last
                // day, where the window is narrower than the whole day.
                if (evt.Date.CompareTo(curDateMin) >= 0 && evt.Date.CompareTo(curDateMax) <= 0)
                {
                    if (!MoveDevicesIfEqualEventFound(ref events, evt))
                        events.Add(evt);
                }
            }

            private bool MoveDevicesIfEqualEventFound(ref List<DeviceEvent> events, DeviceEvent curEvent)
            {

                int index = events.FindIndex(e =>
                    {
                        if (e.ID == curEvent.ID)
                        {
                            if (e.Date.Equals(curEvent.Date))
                            {
                                if (e.Action.ID.Equals(curEvent.Action.ID)
                                    && e.Forced == curEvent.Forced && e.DimLevel == curEvent.DimLevel
                                    && e.RemoveAfterCalcComplete == curEvent.RemoveAfterCalcComplete
                                    && (e.Source == null && curEvent.Source == null || (e.Source != null && e.Source.Equals(curEvent.Source)))
                                    && (e.DebugInfo == null && curEvent.DebugInfo == null || (e.DebugInfo != null && e.DebugInfo.Equals(curEvent.DebugInfo)))
                                    && e.CalculationMode == curEvent.CalculationMode && e.AutoGenerated == curEvent.AutoGenerated)
                                    return true;
                            }
                        }
                        return false;
                    });

                if (index == -1)
                    return false;

                DeviceEvent evt = events[index];
                List<Device> devs = evt.Devices.ToList();
                // Only the first device of the new event is moved. Events built per device hold
                // exactly one.
                devs.Add(curEvent.Devices[0]);
                evt.Devices = devs;
                events[index] = evt;

                return true;
            }

            private bool DeviceIsValidForAction(Device dev, DeviceAction action)
            {
                return true;
            }

            private bool EntryValidForDayOfWeek(ScheduleEntry entry, DayOfWeek d)
            {
                foreach (DayOfWeek entryDay in entry.DaysOfWeek)
                {
                    if (d.Equals(entryDay))
                        return true;
                }
                return false;
            }

            private bool EntryValidForTargettedActions(ScheduleEntry entry, DeviceAction[] actions)
            {

                if (entry.Action == null)
                    return false;

                // An empty actions array means all actions, not none.
                if (actions.Length == 0)
                    return true;

                for (int i = 0; i < actions.Length; i++)
                {
                    if (actions[i].ID.Equals(entry.Action.ID))
                        return true;
                }

                return false;
            }

            #endregion

        }

        #endregion

    }
}
