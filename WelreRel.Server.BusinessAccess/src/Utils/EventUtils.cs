using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections;
using WelreRel.Server.BusinessAccess.Containers;
using WelreRel.Common.Entities;
using WelreRel.Common.Server;
using WelreRel.Server.BusinessAccess.Utils;
using System.Collections.ObjectModel;
using WelreRel.Server.DataAccess;
using WelreRel.Common.SunCalc.Helpers;
using WelreRel.Common.Helpers;
using System.Globalization;

namespace WelreRel.Server.BusinessAccess.Utils
{
    /// <summary>
    /// Utils for the Event Calculation process
    /// </summary>
    public static class EventUtils
    {
        /// <summary>
        /// Calculates the dimlevel of an event
        /// </summary>
        /// <param name="d">The Device</param>
        /// <param name="entry">The Entry that has the original dimlevel</param>
        /// <param name="evt">The Event to calculate the dimlevel for</param>
        public static void AdjustDimLevel(Device d, ScheduleEntry entry, DeviceEvent evt)
        {
            // A turn-off always ends with no dim level. A turn-on takes the entry's level only on
            // a device that supports absolute dimming. Any other action leaves evt.DimLevel as it
            // was. Example: entry.DimLevel = 40 with a turn-on gives 40 on a self-learning dimmer
            // and null on any other device type.
            if (evt.Action.ID == IdConstants.DeviceActionTurnOffId)
                evt.DimLevel = null;
            else if (evt.Action.ID == IdConstants.DeviceActionTurnOnId)
            {
                // A null entry level short-circuits before the device is inspected, so no device
                // type lookup happens in that case.
                if (entry.DimLevel == null)
                    evt.DimLevel = null;
                else
                {
                    // Besides answering, this call can replace d.Type with a fully loaded type,
                    // and the caller's Device keeps that type afterwards.
                    if (DeviceSupportsAbsoluteDimLevel(d) == true)
                        evt.DimLevel = entry.DimLevel.Value;
                    else
                        evt.DimLevel = null;
                }
            }
        }

        /// <summary>
        /// Wheter the device supports absolute dimvalues (dimming)
        /// </summary>
        /// <param name="d">The Device</param>
        /// <returns>A boolean indicating if the device supports dim levels</returns>
        private static bool DeviceSupportsAbsoluteDimLevel(Device d)
        {
            // A lightweight type is swapped on the device for the one fetched by its ID, so that
            // Category is populated. Because the fetched type is stored on d, later calls for the
            // same device skip the lookup unless the fetched type is itself lightweight.
            if (d.Type.IsLightweight == true)
                d.Type = BusinessInstances.DeviceType.GetDeviceTypeById(d.Type.ID);

            // Only the SelfLearningDimmer category counts as dimmable; every other category falls
            // through to false.
            if (d.Type.Category == DeviceTypeCategory.SelfLearningDimmer)
                return true;

            return false;
        }

        /// <summary>
        /// Merges a Collection af EventsPerDate's Events into a single List. The same device will not turn off twice.
        /// </summary>
        /// <param name="events">A list of EventsPerDate</param>
        /// <returns>A List of DeviceEvent's with no duplicates per event (Per device multiple events are allowed ofcourse)</returns>
        private static IEnumerable<DeviceEvent> MergeEventsPerDate(ref List<EventsPerDate> events)
        {
            // Receives the date groups of one device and appends at most one folded event per
            // group, in the order of the list. Example: an 18:00 group with two turn-ons and a
            // 22:00 group with one turn-off give two events.
            List<DeviceEvent> merged = new List<DeviceEvent>();
            for (int i = 0; i < events.Count; i++)
            {
                // merged is passed by ref and MergeEvents appends to it. A group whose turn-on and
                // turn-off collide contributes nothing at all.
                MergeEvents(ref merged, events[i]);
            }
            return merged;
        }

        /// <summary>
        /// Merges a Collection af EventsPerDate's Events into a single List. The same device will not turn off twice.
        /// </summary>
        /// <param name="events">A list of EventsPerDate</param>
        /// <returns>A List of DeviceEvent's with no duplicates per event (Per device multiple events are allowed ofcourse)</returns>
        private static IEnumerable<DeviceEvent> MergeEventsPerDateV2(ref List<EventsPerDate> events)
        {
            // Same loop as MergeEventsPerDate, but through MergeEventsV3. That method can append
            // several events per group: events kept apart from the fold, the folded anchor and the
            // last conflicting event.
            List<DeviceEvent> merged = new List<DeviceEvent>();
            for (int i = 0; i < events.Count; i++)
            {
                // Each group is folded on its own; events from earlier groups are not revisited.
                MergeEventsV3(ref merged, events[i]);
            }
            return merged;
        }

        /// <summary>
        /// Merges a Collection af EventsPerDate's Events into a single List. The same device will not turn off twice. Removes unnecessary events.
        /// </summary>
        /// <param name="toPopulate">List to populated with merged events</param>
        /// <param name="curEntity">The EventsPerDate</param>
        private static void MergeEventsV3(ref List<DeviceEvent> toPopulate, EventsPerDate curEntity)
        {
            // The first event of the group becomes the anchor. Every later event that folds into
            // it changes this object in place, and the anchor is appended only after the loop.
            DeviceEvent last = null;
            // Only one conflicting event is remembered, and each new conflict overwrites the
            // previous one. With three conflicting events in a group, only the last of them
            // reaches the output.
            DeviceEvent lastConflictWithRemoveAfterCalcRemaining = null;

            // When called through GetListWithDeviceEventsMergedV2, the groups come from
            // SplitDeviceEventsPerDate on one device's events, so all events here share one Date
            // and one device.
            for (int i = 0; i < curEntity.Events.Count; i++)
            {
                DeviceEvent evt = curEntity.Events[i];

                // The first event is never compared; comparisons start with the second event of
                // the group.
                if (last == null)
                    last = curEntity.Events[i];
                else
                {
                    #region Actions are equal
                    //If both actions are equal:
                    if (evt.Action.ID == last.Action.ID)
                    {
                        // Entered when the dim levels are equal under nullable comparison (both
                        // null, or equal values) or when the rule flags match. Example: two
                        // rule-controlled turn-ons at 50 and 80 enter here. A manual 50 and a
                        // rule-controlled 80 do not, and the second becomes the conflict.
                        if ((evt.DimLevel == last.DimLevel) || (evt.ControlledByRule == last.ControlledByRule))
                        {
                            // True only when neither event is calculation-only, both are
                            // rule-controlled and their dim levels differ. Example: two
                            // rule-controlled turn-ons at 30 and 60 are kept as separate events
                            // instead of being folded.
                            bool isRemoveAfterCalcCompleteAndImportantMetadata = (!last.RemoveAfterCalcComplete && !evt.RemoveAfterCalcComplete && evt.ControlledByRule == last.ControlledByRule && evt.ControlledByRule) ? evt.DimLevel != last.DimLevel : false;

                            //The events shouldn't be merged together (due to already set properties)
                            if (isRemoveAfterCalcCompleteAndImportantMetadata)
                            {
                                // evt is appended at once. In the output it therefore precedes the
                                // anchor, which is added only after the loop.
                                toPopulate.Add(evt);
                            }
                            else
                            {
                                // Forced is sticky: once any folded event is forced, the anchor is
                                // forced.
                                if (evt.Forced == true)
                                    last.Forced = true;

                                if (last.AutoGenerated == true && evt.AutoGenerated == false)
                                    last.AutoGenerated = false;

                                //This event could not be removed and has to be kept in the final version of the schedule
                                if (last.RemoveAfterCalcComplete == true && evt.RemoveAfterCalcComplete == false)
                                    last.RemoveAfterCalcComplete = false;

                                // Non-empty DebugInfo texts are joined with " || ", and empty ones
                                // are skipped. Example: "A" then "B" gives "A || B", while "A"
                                // then "" stays "A".
                                if (string.IsNullOrEmpty(evt.DebugInfo) == false)
                                {
                                    if (string.IsNullOrEmpty(last.DebugInfo))
                                        last.DebugInfo = evt.DebugInfo;
                                    else
                                        last.DebugInfo = last.DebugInfo + " || " + evt.DebugInfo;
                                }

                                // For turn-offs the anchor's rule flag ends true only if every
                                // folded event has it. For any other action it ends true as soon
                                // as one folded event has it.
                                if (evt.Action.ID == IdConstants.DeviceActionTurnOffId)
                                {
                                    if (evt.ControlledByRule == false)
                                        last.ControlledByRule = false;
                                }
                                else
                                {
                                    if (evt.ControlledByRule == true)
                                        last.ControlledByRule = true;
                                }

                                // Any non-null dim level on the later event overwrites the
                                // anchor's, and a null never clears it. Example: anchor 40 with
                                // evt 70 gives 70, while anchor 40 with evt null keeps 40.
                                if (evt.DimLevel != null && last.DimLevel == null)
                                    last.DimLevel = evt.DimLevel;
                                else if (evt.DimLevel != null && last.DimLevel != null)
                                    last.DimLevel = evt.DimLevel;

                                //Copy Generatedby to last variable (to make sure its possible to track little things as well)
                                last.GeneratedBy.AddRange(evt.GeneratedBy);
                            }                            
                        }
                        else
                        {
                            // Same action, but neither the dim levels nor the rule flags match:
                            // evt is not folded in and is appended after the anchor as the group's
                            // conflict.
                            lastConflictWithRemoveAfterCalcRemaining = evt;
                        }
                    }
                    #endregion
                    #region Actions are not equal
                    //Dimlevel check is unnecessary.
                    //The Same device will not (by default) end up with different actions at the same time (exception for edge calculations)
                    else
                    {
                        // Only a turn-off paired with a non-off action is handled here. Two
                        // different actions that are both not turn-offs fall through, and evt is
                        // left out of the output.
                        if ((evt.Action.ID == IdConstants.DeviceActionTurnOffId && last.Action.ID != IdConstants.DeviceActionTurnOffId) || (evt.Action.ID != IdConstants.DeviceActionTurnOffId && last.Action.ID == IdConstants.DeviceActionTurnOffId))
                        {
                            // If either event of the pair is forced, evt is neither shifted nor
                            // recorded, so only the anchor of that pair is kept.
                            if (!evt.Forced && !last.Forced)
                            {
                                // With equal rule flags one event of the pair moves 1 ms later.
                                // For an on/off pair it is the turn-off: turn-on and turn-off both
                                // at 18:00:00.000 become on at 18:00:00.000 and off at
                                // 18:00:00.001. When the non-off event is some other action, that
                                // event is the one moved. The anchor is changed in place.
                                if (evt.ControlledByRule == last.ControlledByRule)
                                {
                                    //If a channel group turns off (as an example) it is impossible to determine what will turn on again in case of turn on.
                                    //Remove this limitation by +1 millisecond of the TURN ON event
                                    if (evt.Action.ID == IdConstants.DeviceActionTurnOnId)
                                        last.Date = last.Date.AddMilliseconds(1);
                                    else
                                        evt.Date = evt.Date.AddMilliseconds(1);
                                }
                                
                                // With differing rule flags both keep their times. evt is still
                                // recorded as the conflict and is appended after the anchor.
                                lastConflictWithRemoveAfterCalcRemaining = evt;
                            }
                        }
                    }
                    #endregion
                }
            }

            //Sanity Checks
            if (last != null && last.DebugInfo == null)
                last.DebugInfo = string.Empty;


            if (last != null)
            {
                // Per group, the output order is: events kept apart, then the anchor, then the
                // last conflict.
                toPopulate.Add(last);
            }

            if (lastConflictWithRemoveAfterCalcRemaining != null)
            {
                toPopulate.Add(lastConflictWithRemoveAfterCalcRemaining);
            }
        }

        /// <summary>
        /// Merges the Events of an EventsPerDate into a list. The same device will not turn off twice.
        /// </summary>
        /// <param name="toPopulate">List to populated with merged events</param>
        /// <param name="curEntity">The EventsPerDate</param>
        private static void MergeEvents(ref List<DeviceEvent> toPopulate, EventsPerDate curEntity)
        {
            // The first event is the anchor, and same-action events fold into it.
            DeviceEvent last = null;

            // The group's events all share one date, so any second action at that moment either
            // folds into the anchor or collides with it.
            for (int j = 0; j < curEntity.Events.Count; j++)
            {
                DeviceEvent evt = curEntity.Events[j];

                // The first event is never compared.
                if (last == null)
                    last = curEntity.Events[j];
                else
                {
                    //if the action is equal, merge them
                    if (evt.Action.ID == last.Action.ID)
                    {
                        // Dim levels of folded events are ignored here, so the anchor keeps its
                        // own level whatever later events carry.
                        if (evt.Forced == true)
                            last.Forced = true;

                        if (last.AutoGenerated == true && evt.AutoGenerated == false)
                            last.AutoGenerated = false;

                        // Unlike MergeEventsV3, the rule flag is combined the same way for every
                        // action: it stays true only when every folded event is rule-controlled.
                        if (last.ControlledByRule == true && evt.ControlledByRule == false)
                            last.ControlledByRule = false;

                        // RemoveAfterCalcComplete likewise stays true only when every folded event
                        // carries it.
                        if (last.RemoveAfterCalcComplete == true && evt.RemoveAfterCalcComplete == false)
                            last.RemoveAfterCalcComplete = false;

                        // DebugInfo texts are joined with " || " the same way as in MergeEventsV3.
                        if (string.IsNullOrEmpty(evt.DebugInfo) == false)
                        {
                            if (string.IsNullOrEmpty(last.DebugInfo))
                                last.DebugInfo = evt.DebugInfo;
                            else
                                last.DebugInfo = last.DebugInfo + " || " + evt.DebugInfo;
                        }

                        //Copy Generatedby to last variable (to make sure its possible to track little things as well)
                        last.GeneratedBy.AddRange(evt.GeneratedBy);
                    }
                    //The event didn't match. This shouldnt happend. Write a Warn message to log.
                    else
                    {
                        // A turn-off meeting a non-off action at the same instant abandons the
                        // whole group. A warning naming the date, formatted with a fixed specific
                        // culture, is logged, and the method returns before the anchor is added.
                        // Two different actions that are both not turn-offs just skip evt and go
                        // on.
                        if ((evt.Action.ID == IdConstants.DeviceActionTurnOffId && last.Action.ID != IdConstants.DeviceActionTurnOffId) || (evt.Action.ID != IdConstants.DeviceActionTurnOffId && last.Action.ID == IdConstants.DeviceActionTurnOffId))
                        {
                            //should not happend but cannot guarantee due to flaws in the code so this might happend. Just log it and quit calc for the device to prevent further errors.
                            LogHelper.Logger.LogWarning("BusinessAccess - Schedules", string.Format("Event is thrown away for {0} since events would have been taking out each other.", curEntity.Date.ToString("G", CultureInfo.CreateSpecificCulture("sv-se"))));
                            // Returning here skips the append below, so this date yields no event.
                            // Flags already folded into the anchor stay changed on that shared
                            // object.
                            return;
                        }
                    }
                }

            }

            //Sanity Check
            if (last != null && last.DebugInfo == null)
                last.DebugInfo = string.Empty;

            // At most one event per group comes out of this method.
            if (last != null)
                toPopulate.Add(last);
        }

        /// <summary>
        /// Compares the dimlevel of two events
        /// </summary>
        /// <param name="evt1">Event1</param>
        /// <param name="evt2">Event2</param>
        /// <returns>A boolean determining if the dimlevels are equal</returns>
        private static bool DimLevelsEqual(DeviceEvent evt1, DeviceEvent evt2)
        {
            // Nullable comparison: both null gives true, exactly one null gives false, otherwise
            // the values are compared. Example: (null, null) gives true, (50, null) gives false
            // and (50, 50) gives true.
            if (!(evt1.DimLevel == null && evt2.DimLevel == null))
            {
                if (evt1.DimLevel == null && evt2.DimLevel != null)
                    return false;
                else if (evt1.DimLevel != null && evt2.DimLevel == null)
                    return false;
            }
            else
                return true;

            // Reached only when both levels have values.
            return evt1.DimLevel.Value.Equals(evt2.DimLevel.Value);
        }

        /// <summary>
        /// Returns a list of events with all the events removed that haven't been triggered as a result of the scheduling (These events are only used for calculation purposes).
        /// </summary>
        /// <param name="original">The original list</param>
        /// <returns>A list of DeviceEvent's</returns>
        public static List<DeviceEvent> GetListCleanedFromEventsNeverTriggered(ref List<DeviceEvent> original, ref DateTime fromDate, ref DateTime toDate)
        {
            // Receives the survivors of every device, in the order the devices first appear.
            List<DeviceEvent> cleaned = new List<DeviceEvent>();

            //Split all events per device
            List<List<DeviceEvent>> evtsSplittedPerDevice = SplitDeviceEventsPerDevice(ref original);

            // Each device is cleaned on its own. Multi-device events were turned into
            // single-device copies, so pruning one device does not touch another device's entries.
            for (int i = 0; i < evtsSplittedPerDevice.Count; i++)
            {
                // OrderBy is a stable sort, so events with equal dates keep their input order.
                // That order decides which of them counts as the earlier one below.
                List<DeviceEvent> toClean = new List<DeviceEvent>(from evt in evtsSplittedPerDevice[i] orderby evt.Date select evt);

                // Holds this device's survivors before the lone-survivor rule at the end is
                // applied.
                List<DeviceEvent> result = new List<DeviceEvent>(toClean.Count);

                IEnumerator<DeviceEvent> enumerator = toClean.GetEnumerator();

                // lastEvt is the last event that passed the keep filter, including repeats that
                // were not added to result. Repeats are therefore compared across skipped
                // calculation-only events.
                DeviceEvent lastEvt = null;
                // This is the first kept event whose date lies inside [fromDate, toDate], both
                // ends inclusive. It matters only when exactly one event survives.
                DeviceEvent actionToKeepRemaining = null;
                // lastExcl is the event directly before the current one in date order, whether or
                // not that event was kept.
                DeviceEvent lastExcl = null;

                while (enumerator.MoveNext())
                {
                    DeviceEvent curEvt = enumerator.Current;

                    if (curEvt == null) throw new NullReferenceException("CurEvt is null.");

                    //if the remove after calc is true, the Action has been overwritten and thrown the event away -> remove!
                    if (curEvt.RemoveAfterCalcComplete == false || (lastEvt != null && lastEvt.AutoGenerated && lastEvt.ControlledByRule && curEvt.AutoGenerated == false && curEvt.ControlledByRule == false))
                    {
                        // The window check uses CompareTo on both ends, so an event at exactly
                        // toDate still qualifies as the candidate.
                        if (actionToKeepRemaining == null && (curEvt.Date.CompareTo(fromDate) >= 0 && curEvt.Date.CompareTo(toDate) <= 0))
                        {
                            actionToKeepRemaining = curEvt;

                            // A candidate is cancelled when the event right before it was a
                            // calculation-only turn-on and the candidate is a turn-off. The slot
                            // then opens again for a later kept event inside the window.
                            if (lastExcl != null)
                            {
                                //last is NOT turn off and actionToKeepRemaining is turn off and last event had remove after calc == true (Exclude from final calc).
                                if (actionToKeepRemaining.Action.ID != lastExcl.Action.ID && lastExcl.Action.ID == IdConstants.DeviceActionTurnOnId && actionToKeepRemaining.Action.ID == IdConstants.DeviceActionTurnOffId && lastExcl.RemoveAfterCalcComplete == true)
                                {
                                    actionToKeepRemaining = null;
                                }
                            }
                        }

                        //Add first
                        if (lastEvt == null)
                        {
                            // The first kept event is always added.
                            result.Add(curEvt);
                        }
                        else
                        {
                            //If the two events can be combined: leave the first one. Negative aspect: It doesnt prioritize the AutoGenerated action.
                            if (lastEvt.Action.ID == curEvt.Action.ID && !curEvt.Forced && EventsContainsSameDevices(curEvt, lastEvt))
                            {
                                //edge case up for discussion
                                if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.RemoveAfterCalcComplete == true && curEvt.RemoveAfterCalcComplete == false && lastEvt.ControlledByRule == false && curEvt.ControlledByRule == false)
                                {
                                    // This is a repeat: the same action as the previous kept
                                    // event, not forced, and on the same devices. It is added only
                                    // in the three cases below. This first case keeps a manual
                                    // event that follows a calculation-only manual one.
                                    result.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.Action.ID == IdConstants.DeviceActionTurnOffId && lastEvt.ControlledByRule == true && curEvt.ControlledByRule == false)
                                {
                                    // The second case keeps a manual turn-off that follows a
                                    // rule-controlled turn-off.
                                    result.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && (lastEvt.ControlledByRule != curEvt.ControlledByRule || curEvt.ControlledByRule == true))
                                {
                                    // The third case applies when the rule flags differ or the
                                    // current event is rule-controlled; otherwise the repeat is
                                    // dropped. Example: a manual turn-off at 22:00 and a manual
                                    // turn-off at 23:00 keep only 22:00.
                                    result.Add(curEvt);
                                }
                            }
                            else
                            {
                                // A different action, a forced event or different devices always
                                // add the event.
                                result.Add(curEvt);
                            }
                        }

                        // Set even when the repeat was not added, so a third repeat is compared
                        // with the second rather than the first.
                        lastEvt = curEvt;
                    }

                    // Advances for every event, including filtered ones, and feeds the candidate
                    // check above.
                    lastExcl = curEvt;
                }

                // A lone survivor is not kept as it stands. It is replaced by the in-window
                // candidate, or, without one, the device contributes nothing. Example: only a
                // turn-on before fromDate survives and no candidate exists, so result is cleared.
                // With two or more survivors the candidate is ignored.
                if (result.Count == 1)
                {
                    if (actionToKeepRemaining != null)
                        result[0] = actionToKeepRemaining;
                    else
                        result.Clear();
                }

                // Survivors are appended per device, so the returned list is grouped by device and
                // date-ordered within each group.
                cleaned.AddRange(result);
            }

            return cleaned;
        }

        /// <summary>
        /// Wheter the specified period has atleast one event present
        /// </summary>
        /// <param name="evts">The Deviceevents</param>
        /// <param name="fromDate">From Date</param>
        /// <param name="toDate">To Date</param>
        /// <returns>Boolean containing wheter the list has atleast one event within the period</returns>
        public static bool HasDeviceEventsWithinPeriod(ref DeviceEvent[] evts, DateTime fromDate, DateTime toDate)
        {
            // A null or empty array has no events in any period.
            if (evts == null) return false;
            if (evts.Length == 0) return false;

            for (int i = 0; i < evts.Length; i++)
            {
                // Both ends of the period are inclusive, and the first matching event ends the
                // scan.
                if (evts[i].Date.CompareTo(fromDate) >= 0 && evts[i].Date.CompareTo(toDate) <= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the list contains two ore more events with difference sun settings
        /// </summary>
        /// <param name="evts">The events to check if it contains</param>
        /// <returns>If contains return true, if not return false</returns>
        public static bool ContainsDevicesWithDifferentOffsets(ref List<DeviceEvent> evts)
        {
            // Lookups use the device's ToString() text as the key.
            Hashtable devices = new Hashtable();

            // Holds the offset pair of the first device checked; each later device is compared
            // with it.
            string original = null;

            for (int i = 0; i < evts.Count; i++)
                for (int j = 0; j < evts[i].Devices.Count; j++)
                    if (!devices.ContainsKey(evts[i].Devices[j].ToString()))
                    {
                        // A missing offset counts as "0", and values are formatted with the
                        // invariant culture. Example: offsets 15 and none give the pair "15_0".
                        string sunriseOffset = evts[i].Devices[j].SunriseOffset.HasValue ? evts[i].Devices[j].SunriseOffset.Value.ToString(CultureInfo.InvariantCulture) : "0";
                        string sunsetOffset = evts[i].Devices[j].SunsetOffset.HasValue ? evts[i].Devices[j].SunsetOffset.Value.ToString(CultureInfo.InvariantCulture) : "0";
                        // The first device sets the reference. Any later device with a different
                        // pair returns true at once. Example: "15_0" followed by "0_0" returns
                        // true.
                        if (original == null)
                            original = sunriseOffset + "_" + sunsetOffset;
                        else
                        {
                            if (!original.Equals(sunriseOffset + "_" + sunsetOffset)) return true;
                        }
                    }
            // Returns false for an empty list or when all pairs match. A device with no offsets
            // matches one with explicit zero offsets.
            return false;
        }

        /// <summary>
        /// Returns a list of events with all the events removed that haven't been triggered as a result of the scheduling (These events are only used for calculation purposes). Does not remove events created by Rules.
        /// </summary>
        /// <param name="original">The original list</param>
        /// <returns>A list of DeviceEvent's</returns>
        public static List<DeviceEvent> GetListCleanedFromEventsWithoutRulesNeverTriggeredV2(ref List<DeviceEvent> original, ref DateTime fromDate, ref DateTime toDate)
        {
            // Receives the survivors of every device, in the order the devices first appear.
            List<DeviceEvent> cleaned = new List<DeviceEvent>();

            //Split all events per device
            List<List<DeviceEvent>> evtsSplittedPerDevice = SplitDeviceEventsPerDevice(ref original);

            // Each device is cleaned independently; multi-device events arrive here as
            // single-device copies.
            for (int i = 0; i < evtsSplittedPerDevice.Count; i++)
            {
                // The stable date sort keeps the input order of equal-date events, which decides
                // the earlier and later event of each pair below.
                List<DeviceEvent> toClean = new List<DeviceEvent>(from evt in evtsSplittedPerDevice[i] orderby evt.Date select evt);

                List<DeviceEvent> result = new List<DeviceEvent>(toClean.Count);

                IEnumerator<DeviceEvent> enumerator = toClean.GetEnumerator();

                // Last event that passed the keep filter, including repeats that were not added.
                DeviceEvent lastEvt = null;
                // First kept event inside [fromDate, toDate], both ends inclusive; it is used only
                // when exactly one event survives.
                DeviceEvent actionToKeepRemaining = null;
                // The event directly before the current one in date order, whether kept or not.
                DeviceEvent lastExcl = null;

                while (enumerator.MoveNext())
                {
                    DeviceEvent curEvt = enumerator.Current;

                    if (curEvt == null) throw new NullReferenceException("CurrEvt is null");

                    //if the remove after calc is true, the Action has been overwritten and thrown the event away -> remove!
                    if (curEvt.RemoveAfterCalcComplete == false || (lastEvt != null && lastEvt.AutoGenerated && lastEvt.ControlledByRule && curEvt.AutoGenerated == false && curEvt.ControlledByRule == false))
                    {
                        // An event exactly at fromDate or toDate counts as inside the window.
                        if (actionToKeepRemaining == null && (curEvt.Date.CompareTo(fromDate) >= 0 && curEvt.Date.CompareTo(toDate) <= 0))
                        {
                            actionToKeepRemaining = curEvt;

                            // A turn-off right after a calculation-only turn-on cannot be the
                            // candidate, and the slot stays open for a later kept event in the
                            // window.
                            if (lastExcl != null)
                            {
                                //last is NOT turn off and actionToKeepRemaining is turn off and last event had remove after calc == true (Exclude from final calc).
                                if (actionToKeepRemaining.Action.ID != lastExcl.Action.ID && lastExcl.Action.ID == IdConstants.DeviceActionTurnOnId && actionToKeepRemaining.Action.ID == IdConstants.DeviceActionTurnOffId && lastExcl.RemoveAfterCalcComplete == true)
                                {
                                    actionToKeepRemaining = null;
                                }
                            }
                        }

                        //Add first
                        if (lastEvt == null)
                        {
                            // The first kept event is always added.
                            result.Add(curEvt);
                        }
                        else
                        {
                            //If the two events can be combined: leave the first one. Negative aspect: It doesnt prioritize the AutoGenerated action.
                            if (lastEvt.Action.ID != curEvt.Action.ID || (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.Action.ID == IdConstants.DeviceActionTurnOnId && !DimLevelsEqual(curEvt, lastEvt)) || curEvt.Forced || !EventsContainsSameDevices(curEvt, lastEvt))
                            {
                                // Added when the action differs, when both are turn-ons whose dim
                                // levels differ under DimLevelsEqual, when curEvt is forced, or
                                // when the devices differ. Example: a turn-on at 40 followed by a
                                // turn-on at 70 keeps both, while 40 followed by 40 goes to the
                                // repeat checks.
                                result.Add(curEvt);
                            }
                            else
                            {
                                //edge case up for discussion
                                if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.RemoveAfterCalcComplete == true && curEvt.RemoveAfterCalcComplete == false && lastEvt.ControlledByRule == false && curEvt.ControlledByRule == false)
                                {
                                    // A manual event following a calculation-only manual event
                                    // with the same action is kept.
                                    result.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.Action.ID == IdConstants.DeviceActionTurnOffId && lastEvt.ControlledByRule == true && curEvt.ControlledByRule == false)
                                {
                                    // A manual turn-off following a rule-controlled turn-off is
                                    // kept.
                                    result.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && (lastEvt.ControlledByRule != curEvt.ControlledByRule || curEvt.ControlledByRule == true))
                                {
                                    // Kept when the rule flags differ or the current event is
                                    // rule-controlled. Past this point both events are manual.
                                    result.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules && !curEvt.RemoveAfterCalcComplete && curEvt.GeneratedBySameGenerators(lastEvt))
                                {
                                    // Both events are manual. The earlier one may be dropped
                                    // during sun adjustment, the later one is not
                                    // calculation-only, and both come from the same generators, so
                                    // the earlier one is swapped for the later. Example: a flagged
                                    // turn-off at 06:00 and a plain turn-off at 06:40 from one
                                    // generator leave only 06:40.
                                    result.Remove(lastEvt);
                                    // If lastEvt was itself a repeat that was never added, Remove
                                    // above finds nothing and curEvt is still added.
                                    result.Add(curEvt);
                                }
                            }
                        }

                        // Set for every event that passed the filter, so chains of repeats compare
                        // neighbour with neighbour.
                        lastEvt = curEvt;
                    }

                    // Advances for every event, including filtered ones.
                    lastExcl = curEvt;
                }

                // A lone survivor is replaced by the in-window candidate, or, without one,
                // dropped, so the device then contributes nothing.
                if (result.Count == 1)
                {
                    if (actionToKeepRemaining != null)
                        result[0] = actionToKeepRemaining;
                    else
                        result.Clear();
                }

                // The result is grouped per device and date-ordered within each group.
                cleaned.AddRange(result);
            }

            return cleaned;
        }

        /// <summary>
        /// Cleans a DeviceEvent List by only keeping the highest ranking event per Device/Date/Action
        /// </summary>
        /// <param name="original">DeviceEvent List</param>
        /// <returns>A cleaned DeviceEvent List</returns>
        public static List<DeviceEvent> GetListCleanedFromEventsWithRulesNeverTriggeredV2(ref List<DeviceEvent> original, ref DateTime fromDate, ref DateTime toDate)
        {
            //Split all events per device
            List<List<DeviceEvent>> evtsSplittedPerDevice = SplitDeviceEventsPerDevice(ref original);

            // Receives the survivors of every device, in the order the devices first appear.
            List<DeviceEvent> cleaned = new List<DeviceEvent>();

            // Each device is cleaned independently on its own single-device events.
            for (int i = 0; i < evtsSplittedPerDevice.Count; i++)
            {
                // A stable date sort, so events with equal dates keep their input order.
                List<DeviceEvent> toClean = new List<DeviceEvent>(from evt in evtsSplittedPerDevice[i] orderby evt.Date select evt);

                //Remove event which are a result of the rules service (same device within same timespan)
                List<DeviceEvent> clean = new List<DeviceEvent>(toClean.Count);

                // Enumerates the sorted copy, so the per-device list from the split is not
                // changed.
                IEnumerator<DeviceEvent> enumerator = toClean.GetEnumerator();

                // Last event that passed the keep filter, including repeats that were not added.
                DeviceEvent lastEvt = null;
                // First kept event inside [fromDate, toDate], both ends inclusive, used only for a
                // lone survivor.
                DeviceEvent actionToKeepRemaining = null;
                // The event directly before the current one in date order, kept or not.
                DeviceEvent lastExcl = null;

                while (enumerator.MoveNext())
                {
                    DeviceEvent curEvt = enumerator.Current;

                    // A null entry in a device's list stops the whole cleaning with an exception.
                    if (curEvt == null) 
                        throw new NullReferenceException("CurrEvt is null.");

                    if (curEvt.RemoveAfterCalcComplete == false)
                    {
                        // Both window ends are inclusive.
                        if (actionToKeepRemaining == null && (curEvt.Date.CompareTo(fromDate) >= 0 && curEvt.Date.CompareTo(toDate) <= 0))
                        {
                            actionToKeepRemaining = curEvt;

                            // A turn-off right after a calculation-only turn-on is not taken as
                            // the candidate.
                            if (lastExcl != null)
                            {
                                //last is NOT turn off and actionToKeepRemaining is turn off and last event had remove after calc == true (Exclude from final calc).
                                if (actionToKeepRemaining.Action.ID != lastExcl.Action.ID && lastExcl.Action.ID == IdConstants.DeviceActionTurnOnId && actionToKeepRemaining.Action.ID == IdConstants.DeviceActionTurnOffId && lastExcl.RemoveAfterCalcComplete == true)
                                {
                                    actionToKeepRemaining = null;
                                }
                            }
                        }

                        //Add first
                        if (lastEvt == null)
                        {
                            // The first kept event is always added.
                            clean.Add(curEvt);
                        }
                        else
                        {
                            //If the two events can be combined: leave the first one. Negative aspect: It doesnt prioritize the AutoGenerated action.
                            //In this case only consider timing as condition
                            if (lastEvt.Action.ID != curEvt.Action.ID || curEvt.Forced || !EventsContainsSameDevices(curEvt, lastEvt))
                            {
                                // Dim levels play no part here: a turn-on at 40 followed by a
                                // turn-on at 70 on the same device is treated as a repeat.
                                clean.Add(curEvt);
                            }
                            else
                            {
                                //edge case up for discussion
                                if (lastEvt.Action.ID == curEvt.Action.ID && lastEvt.Action.ID == IdConstants.DeviceActionTurnOffId && lastEvt.ControlledByRule == true && curEvt.ControlledByRule == false)
                                {
                                    // A manual turn-off after a rule-controlled turn-off is kept.
                                    clean.Add(curEvt);
                                }
                                else if (lastEvt.Action.ID == curEvt.Action.ID && (lastEvt.ControlledByRule != curEvt.ControlledByRule || curEvt.ControlledByRule == true))
                                {
                                    // Kept when the rule flags differ or the current event is
                                    // rule-controlled; a manual repeat after a manual event is
                                    // dropped.
                                    clean.Add(curEvt);
                                }
                            }
                        }
                        // Set even for dropped repeats, so each event is compared with its
                        // kept-filter neighbour.
                        lastEvt = curEvt;
                    }

                    // Advances for every event, including filtered ones.
                    lastExcl = curEvt;
                }

                // A lone survivor is replaced by the in-window candidate, or, without one,
                // dropped.
                if (clean.Count == 1)
                {
                    if (actionToKeepRemaining != null)
                        clean[0] = actionToKeepRemaining;
                    else
                        clean.Clear();
                }

                // Survivors are grouped per device and date-ordered within each group.
                cleaned.AddRange(clean);
            }

            return cleaned;
        }


        /// <summary>
        /// Checks if the two events contains the same devices
        /// </summary>
        /// <param name="evt1">Event 1</param>
        /// <param name="evt2">Event 2</param>
        /// <returns>Boolean wheter the two event contains the same devices</returns>
        static bool EventsContainsSameDevices(DeviceEvent evt1, DeviceEvent evt2)
        {
            // Different counts mean the device sets differ.
            if (evt1.Devices.Count != evt2.Devices.Count)
                return false;

            // Each device ID of evt1 must appear somewhere in evt2. Only IDs are compared, and
            // duplicates are not counted: [A, A] against [A, B] has equal counts and every A is
            // found, so the result is true.
            for (int i = 0; i < evt1.Devices.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < evt2.Devices.Count; j++)
                {
                    // A match stops the inner scan for this device.
                    if (evt1.Devices[i].ID == evt2.Devices[j].ID)
                    {
                        found = true;
                        break;
                    }
                }

                // One device of evt1 missing from evt2 decides the answer.
                if (!found)
                    return false;
            }

            // Equal counts and every ID found.
            return true;
        }

        /// <summary>
        /// Splits the Events into several list sorted per device.
        /// </summary>
        /// <param name="toSplit">DeviceEvent List</param>
        /// <returns>A list of DeviceEvent-List</returns>
        public static List<List<DeviceEvent>> SplitDeviceEventsPerDevice(ref List<DeviceEvent> toSplit)
        {
            //add each device id it has to a list
            List<int> deviceIds = new List<int>();
            // Collects each device ID once, in order of first appearance; Contains is a linear
            // search over the IDs found so far.
            for (int i = 0; i < toSplit.Count; i++)
            {
                for (int j = 0; j < toSplit[i].Devices.Count; j++)
                {
                    if (!deviceIds.Contains(toSplit[i].Devices[j].ID))
                        deviceIds.Add(toSplit[i].Devices[j].ID);
                }
            }

            //new list to populate with devices
            List<List<DeviceEvent>> splitted = new List<List<DeviceEvent>>(deviceIds.Count);

            // Every event is scanned once per device ID, so the work grows with devices times
            // events.
            for (int i = 0; i < deviceIds.Count; i++)
            {
                splitted.Add(new List<DeviceEvent>());

                //loop through all the deviceevent in the original list
                for (int j = 0; j < toSplit.Count; j++)
                {
                    // The device count selects between reusing the event and copying it.
                    int devCount = toSplit[j].Devices.Count;
                    DeviceEvent evt = toSplit[j];

                    //add if 1 device and match device id
                    if (devCount == 1 && evt.Devices[0].ID == deviceIds[i])
                    {
                        // Single-device events are added as the same object, so later changes made
                        // through a per-device list reach the caller's event. An event with no
                        // devices lands in no list.
                        splitted[i].Add(toSplit[j]);
                    }
                    //multiple devices: loop through devices and add it if the device matches
                    else if (devCount > 1)
                    {
                        //Multiple devices: loop through devices
                        for (int k = 0; k < evt.Devices.Count; k++)
                        {
                            //matching device: add a copy of the event holding only this device
                            if (evt.Devices[k].ID == deviceIds[i])
                            {
                                //copy the device event
                                DeviceEvent copy = new DeviceEvent()
                                {
                                    Action = evt.Action,
                                    DimLevel = evt.DimLevel,
                                    AutoGenerated = evt.AutoGenerated,
                                    CalculationMode = evt.CalculationMode,
                                    Date = evt.Date,
                                    DebugInfo = evt.DebugInfo,
                                    Forced = evt.Forced,
                                    ID = evt.ID,
                                    IsLightweight = evt.IsLightweight,
                                    RemoveAfterCalcComplete = evt.RemoveAfterCalcComplete,
                                    RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules = evt.RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules,
                                    Source = evt.Source,
                                    ControlledByRule = evt.ControlledByRule,
                                    ActionMetadata = evt.ActionMetadata == null ? null : evt.ActionMetadata.Clone()
                                };

                                //copy over the GeneratedBy attribute
                                copy.GeneratedBy.AddRange(evt.GeneratedBy);

                                // The copy carries only device k. Example: an event for devices 3
                                // and 7 becomes a copy with [3] in device 3's list and a copy with
                                // [7] in device 7's list. Action and generator entries are shared
                                // with the original, while ActionMetadata is cloned.
                                copy.Devices = (new List<Device>(1) { evt.Devices[k] });

                                // An event that lists the same device twice yields two copies in
                                // that device's list.
                                splitted[i].Add(copy);
                            }
                        }
                    }
                }
            }

            // Returns one list per distinct device ID, in order of first appearance; each list is
            // in the input order of the events.
            return splitted;
        }

        /// <summary>
        /// Splits the Events into several list sorted per generating entity.
        /// </summary>
        /// <param name="toSplit">DeviceEvent List</param>
        /// <returns>A list of DeviceEvent-List</returns>
        public static List<List<DeviceEvent>> SplitDeviceEventsPerGeneratingEntity(ref List<DeviceEvent> toSplit)
        {
            //add each entity id it has to a list
            List<int> entityIds = new List<int>();
            // Collects each generating entity ID once, in order of first appearance.
            for (int i = 0; i < toSplit.Count; i++)
            {
                for (int j = 0; j < toSplit[i].GeneratedBy.Count; j++)
                {
                    // Entities are told apart by EntityId alone, so two GeneratedBy entries with
                    // one EntityId fall into one list.
                    if (!entityIds.Contains(toSplit[i].GeneratedBy[j].EntityId))
                        entityIds.Add(toSplit[i].GeneratedBy[j].EntityId);
                }
            }

            //new list to populate with events
            List<List<DeviceEvent>> splitted = new List<List<DeviceEvent>>(entityIds.Count);

            // Every event is scanned once per entity ID.
            for (int i = 0; i < entityIds.Count; i++)
            {
                splitted.Add(new List<DeviceEvent>());

                //loop through all the deviceevent in the original list
                for (int j = 0; j < toSplit.Count; j++)
                {
                    // The generator count selects between reusing the event and copying it.
                    int generatorCount = toSplit[j].GeneratedBy.Count;
                    DeviceEvent evt = toSplit[j];

                    //add if 1 generating entity and match entity id
                    if (generatorCount == 1 && evt.GeneratedBy[0].EntityId == entityIds[i])
                    {
                        // An event with a single generator is added as the same object. An event
                        // with no generators lands in no list.
                        splitted[i].Add(toSplit[j]);
                    }
                    //multiple generating entities: loop through them and add it if the entity matches
                    else if (generatorCount > 1)
                    {
                        // Multiple generators: each matching entry gives one copy carrying only
                        // that entry.
                        for (int k = 0; k < evt.GeneratedBy.Count; k++)
                        {
                            //matching entity: add a copy of the event holding only this entity
                            if (evt.GeneratedBy[k].EntityId == entityIds[i])
                            {
                                //copy the device event
                                DeviceEvent copy = new DeviceEvent()
                                {
                                    Action = evt.Action,
                                    DimLevel = evt.DimLevel,
                                    AutoGenerated = evt.AutoGenerated,
                                    CalculationMode = evt.CalculationMode,
                                    Date = evt.Date,
                                    DebugInfo = evt.DebugInfo,
                                    Forced = evt.Forced,
                                    ID = evt.ID,
                                    IsLightweight = evt.IsLightweight,
                                    RemoveAfterCalcComplete = evt.RemoveAfterCalcComplete,
                                    Source = evt.Source,
                                    ControlledByRule = evt.ControlledByRule,
                                    ActionMetadata = evt.ActionMetadata == null ? null : evt.ActionMetadata.Clone()
                                };

                                //copy over the GeneratedBy attribute
                                copy.GeneratedBy.Add(evt.GeneratedBy[k]);

                                // Copies share the original Devices list object, so changing that
                                // list through one copy changes it for every copy and for the
                                // original.
                                copy.Devices = evt.Devices;

                                // An event with two GeneratedBy entries for the same entity yields
                                // two copies in that entity's list.
                                splitted[i].Add(copy);
                            }
                        }
                    }
                }
            }

            // Returns one list per distinct entity ID, in order of first appearance.
            return splitted;
        }

        /// <summary>
        /// Splits the Events into a List while adjusting the Generatedby metadatacontainer object.
        /// </summary>
        /// <param name="toSplit">DeviceEvent List</param>
        /// <returns>A list of DeviceEvent-List</returns>
        public static List<DeviceEvent> SplitDeviceEventsToSingleListPerGeneratingEntity(ref List<DeviceEvent> toSplit)
        {
            // The capacity is a starting size only; the final count is the sum of the generator
            // counts. Example: three events with 1, 2 and 0 generators give three copies, and the
            // event with none is dropped.
            List<DeviceEvent> splitted = new List<DeviceEvent>(toSplit.Count);

            // The original events are only read; each output entry is a new DeviceEvent.
            for (int i = 0; i < toSplit.Count; i++)
            {
                DeviceEvent evt = toSplit[i];

                // One copy per GeneratedBy entry, even when two entries name the same entity.
                for (int j = 0; j < toSplit[i].GeneratedBy.Count; j++)
                {
                    //copy the device event
                    DeviceEvent copy = new DeviceEvent()
                    {
                        Action = evt.Action,
                        DimLevel = evt.DimLevel,
                        AutoGenerated = evt.AutoGenerated,
                        CalculationMode = evt.CalculationMode,
                        Date = evt.Date,
                        DebugInfo = evt.DebugInfo,
                        Forced = evt.Forced,
                        ID = evt.ID,
                        IsLightweight = evt.IsLightweight,
                        RemoveAfterCalcComplete = evt.RemoveAfterCalcComplete,
                        Source = evt.Source,
                        ControlledByRule = evt.ControlledByRule
                    };

                    //copy over the GeneratedBy attribute
                    copy.GeneratedBy.Add(evt.GeneratedBy[j]);

                    // Metadata is cloned per copy, so editing one copy's metadata leaves the
                    // others as they are.
                    copy.ActionMetadata = evt.ActionMetadata == null ? null : evt.ActionMetadata.Clone();

                    // The Devices list is shared by reference with the original and with every
                    // sibling copy.
                    copy.Devices = evt.Devices;

                    // Copies keep the input order of events and, within an event, the order of its
                    // generators.
                    splitted.Add(copy);                    
                }
            }

            // The list is flat rather than grouped; each entry carries exactly one generator.
            return splitted;
        }

        /// <summary>
        /// Divides a list into several lists per date.
        /// </summary>
        /// <param name="toSplit">List to split</param>
        /// <returns>A list containing lists of device events</returns>
        private static List<EventsPerDate> SplitDeviceEventsPerDate(ref List<DeviceEvent> toSplit)
        {
            // Dates are compared with exact DateTime equality, so events even 1 ms apart form
            // separate groups.
            IEnumerable<DateTime> distinctDates = (from evt in toSplit orderby evt.Date select evt.Date).Distinct();

            // Creates one empty group per distinct date, keyed by that date and inserted in
            // ascending order.
            Dictionary<DateTime, EventsPerDate> eventsByDate = (from d in distinctDates select d).ToDictionary(d => d, d => new EventsPerDate() { Date = d, Events = new List<DeviceEvent>() });

            for (int i = 0; i < toSplit.Count; i++)
            {
                // Each event goes to the group of its exact date, and events within a group keep
                // their input order.
                eventsByDate[toSplit[i].Date].Events.Add(toSplit[i]);
            }

            // Groups are returned in the dictionary's enumeration order.
            return new List<EventsPerDate>(eventsByDate.Values);
        }

        /// <summary>
        /// Returns a list of events with overlapping events merged
        /// </summary>
        /// <param name="original">The original list with overlapping events</param>
        /// <returns>A list with no overlapping event</returns>
        public static List<DeviceEvent> GetListWithDeviceEventsMerged(ref List<DeviceEvent> original)
        {
            // The count is taken before splitting, for the closing log line.
            int countOriginal = original.Count;

            // An empty input returns a new empty list without logging.
            if (countOriginal == 0) return new List<DeviceEvent>();

            // Read once, so all three log lines of this call follow the same setting.
            bool debugLogging = LogHelper.DebugLogging;

            if (debugLogging)
            {
                // Logged only when debug logging is on; the message carries the input count.
                LogHelper.Logger.LogDebug("BusinessAccess - Calculations", string.Format("Initiating merge of events. {0} entries in the original list.", countOriginal));
            }

            //split events per device
            List<List<DeviceEvent>> splittedPerDevice = SplitDeviceEventsPerDevice(ref original);

            // Receives the folded events of every device.
            List<DeviceEvent> merged = new List<DeviceEvent>();

            if (debugLogging)
            {
                // The number logged is the count of per-device lists, that is, of distinct
                // devices, not of events.
                LogHelper.Logger.LogDebug("BusinessAccess - Calculations", string.Format("First step in merge of events completed. {0} entries in the list with events splitted per device.", splittedPerDevice.Count));
            }

            //loop through and merge events per device
            for (int i = 0; i < splittedPerDevice.Count; i++)
            {
                // Guards the access to the first event below.
                if (splittedPerDevice[i].Count > 0)
                {
                    // Every event in a per-device list carries exactly one device, the one this
                    // list belongs to.
                    int devId = splittedPerDevice[i][0].Devices[0].ID;

                    // Ascending date order, so the date groups below come out in time order.
                    var evtsSortedPerDateList = from evt in splittedPerDevice[i] orderby evt.Date select evt;

                    List<DeviceEvent> evts = new List<DeviceEvent>(evtsSortedPerDateList);

                    // Groups this device's events by exact timestamp for folding.
                    List<EventsPerDate> evtsPerDate = SplitDeviceEventsPerDate(ref evts);

                    //perform the actual merge
                    IEnumerable<DeviceEvent> mergedPerDevice = MergeEventsPerDate(ref evtsPerDate);

                    // The output is grouped per device, and each group follows the date order of
                    // its groups.
                    merged.AddRange(mergedPerDevice);
                }
            }

            if (debugLogging)
            {
                // Compares the input count with the folded count, which can be smaller or, because
                // of copies made per device, larger.
                LogHelper.Logger.LogDebug("BusinessAccess - Calculations", string.Format("Completed merge of events. {0} events has been merged to {1} events.", countOriginal, merged.Count));
            }

            return merged;
        }

        /// <summary>
        /// Adjust all the devices with TurnOffAtSunrise or TurnOnAtSunset paramters.
        /// </summary>
        /// <param name="evts">Lightweight evts</param>
        /// <returns>Lightweight</returns>
        public static List<DeviceEvent> AdjustEventsForSunriseSunsetRules(List<DeviceEvent> evts)
        {
            // Multi-device events become single-device copies, so the per-device sun settings
            // apply to each copy.
            List<List<DeviceEvent>> splitted = SplitDeviceEventsPerDevice(ref evts);

            List<DeviceEvent> toReturn = new List<DeviceEvent>();

            for (int i = 0; i < splitted.Count; i++)
            {
                // Only devices where exactly one of TurnOffAtSunrise and TurnOnAtSunset is set are
                // filtered. A list where every device has both or neither passes through unchanged
                // and unsorted.
                if (!splitted[i].Any(evt => evt.Devices.Any(dev => (dev.TurnOffAtSunrise == true && dev.TurnOnAtSunset == false) || (dev.TurnOffAtSunrise == false && dev.TurnOnAtSunset == true))))
                {
                    toReturn.AddRange(splitted[i]);
                    continue;
                }

                //Sort by date
                List<DeviceEvent> sortedEvts = (from evt in splitted[i] orderby evt.Date select evt).ToList();

                // Collects the events of this device that survive the look-ahead.
                List<DeviceEvent> temporary = new List<DeviceEvent>(sortedEvts.Count);

                //Loop and take around
                Queue<DeviceEvent> queue = new Queue<DeviceEvent>(sortedEvts);

                // Each event is compared only with the next one in date order; dropped events are
                // not looked at again.
                while (queue.Count > 0)
                {
                    // Taken off the front, so the next event is still in the queue for Peek.
                    DeviceEvent curr = queue.Dequeue();

                    // An event flagged
                    // RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules is
                    // dropped when the next event has the same action and
                    // GeneratedBySameGenerators matches. Example: a flagged turn-off at 06:00
                    // followed by a turn-off at 06:30 from the same generator leaves only 06:30.
                    if (curr.RemoveAfterCalcCompleteIsAllowedWhenAdjustingForSunriseAndSunsetRules == true)
                    {
                        // The last event of a device has nothing after it and is kept.
                        if (queue.Count > 0)
                        {
                            DeviceEvent fwd = queue.Peek();

                            if (fwd.Action.ID == curr.Action.ID && fwd.GeneratedBySameGenerators(curr))
                            {
                                // Skipping the add drops curr; the following event stays queued
                                // and is judged on its own.
                                continue;
                            }
                        }
                    }

                    // Unflagged events are always kept, and so are flagged ones without a matching
                    // successor.
                    temporary.Add(curr);
                }

                // Survivors are added in date order for this device.
                toReturn.AddRange(temporary);
            }

            // The result is grouped per device and is not re-sorted across devices.
            return toReturn;
        }

        /// <summary>
        /// Returns a list of events with overlapping events merged
        /// </summary>
        /// <param name="original">The original list with overlapping events</param>
        /// <returns>A list with no overlapping event</returns>
        public static List<DeviceEvent> GetListWithDeviceEventsMergedV2(ref List<DeviceEvent> original)
        {
            // Captured before splitting; it is only used for the empty check here.
            int countOriginal = original.Count;

            // An empty input returns a new empty list.
            if (countOriginal == 0) return new List<DeviceEvent>();

            //split events per device
            List<List<DeviceEvent>> splittedPerDevice = SplitDeviceEventsPerDevice(ref original);

            // Receives the folded events of every device.
            List<DeviceEvent> merged = new List<DeviceEvent>();

            //loop through and merge events per device
            for (int i = 0; i < splittedPerDevice.Count; i++)
            {
                // Guards the access to the first event below.
                if (splittedPerDevice[i].Count > 0)
                {
                    // Every event in a per-device list carries exactly one device.
                    int devId = splittedPerDevice[i][0].Devices[0].ID;

                    // Ascending date order, so the date groups come out in time order.
                    var evtsSortedPerDateList = from evt in splittedPerDevice[i] orderby evt.Date select evt;

                    List<DeviceEvent> evts = new List<DeviceEvent>(evtsSortedPerDateList);

                    // Groups this device's events by exact timestamp before folding.
                    List<EventsPerDate> evtsPerDate = SplitDeviceEventsPerDate(ref evts);

                    //perform the actual merge
                    IEnumerable<DeviceEvent> mergedPerDevice = MergeEventsPerDateV2(ref evtsPerDate);

                    // Unlike the other merge entry point, a group can contribute several events
                    // here, and dates can have shifted by 1 ms during folding.
                    merged.AddRange(mergedPerDevice);
                }
            }

            // Grouped per device, with each group in the order of its date groups.
            return merged;
        }

        #region CompensationEventHelper class
        /// <summary>
        /// Creates Compensation events for the calculated schedule events
        /// </summary>
        public abstract class CompensationHelper
        {
            /// <summary>
            /// Creates a device event from a template event
            /// </summary>
            /// <param name="sunEventDate">The date of the event</param>
            /// <param name="previouslyCreatedEvts">previously created evts</param>
            /// <param name="template">The Template</param>
            /// <param name="curDevice">The Device</param>
            /// <param name="actionToPerform">The action</param>
            /// <param name="dimLvl">The dimlevel</param>
            /// <param name="debugInfo">Some debug info</param>
            /// <param name="generatedEvt">The generated event</param>
            protected void CreateDeviceEventFromTemplateEvt(DateTime sunEventDate, ref List<DeviceEvent> previouslyCreatedEvts, DeviceEvent template, Device curDevice, DeviceAction actionToPerform, int? dimLvl, string debugInfo, out DeviceEvent generatedEvt)
            {
                generatedEvt = new DeviceEvent()
                {
                    ID = template.ID,
                    Action = actionToPerform,
                    CalculationMode = template.CalculationMode,
                    Date = sunEventDate,
                    Forced = template.Forced,
                    Devices = (new List<Device>(){ curDevice }),
                    DebugInfo = debugInfo,
                    AutoGenerated = true
                };

                // ToArray takes a snapshot, so later changes to the template's GeneratedBy list do
                // not reach this event.
                generatedEvt.GeneratedBy.AddRange(template.GeneratedBy.ToArray());
                // The rule flag is inherited from the template, so a generated event counts as
                // rule-controlled exactly when its template does.
                generatedEvt.ControlledByRule = template.ControlledByRule;
                generatedEvt.Source = template.Source;
                // Metadata is cloned, so the generated event can be changed without affecting the
                // template.
                generatedEvt.ActionMetadata = template.ActionMetadata == null ? null : template.ActionMetadata.Clone();
                
                // Turn-offs never carry a dim level. Turn-ons take dimLvl as given, including
                // null.
                if (generatedEvt.Action.ID == IdConstants.DeviceActionTurnOffId)
                    generatedEvt.DimLevel = null;
                else
                    generatedEvt.DimLevel = dimLvl;

                // The MinValue..MaxValue window accepts every date, so the event is either
                // appended or merged into an equal one. In the merged case the out value is still
                // the new object, not the list entry.
                AddToDeviceEventList(ref generatedEvt, ref previouslyCreatedEvts, DateTime.MinValue, DateTime.MaxValue);
            }

            /// <summary>
            /// Checks if the calendar of the device event contains and event (only needed for non Rules events)
            /// </summary>
            /// <param name="events">Events</param>
            /// <param name="actionId">Action id</param>
            /// <param name="startPosition">Start Date</param>
            /// <param name="endPosition">End Date</param>
            protected bool HasEventsWithActionOfTypeWithinPeriod(ref List<DeviceEvent> events, int actionId, DateTime startPosition, DateTime endPosition)
            {
                // Both period ends are inclusive, and any event with the action counts. Example: a
                // turn-off exactly at endPosition makes this return true.
                return events.FirstOrDefault(evt => evt.Action.ID == actionId && evt.Date.CompareTo(startPosition) >= 0 && evt.Date.CompareTo(endPosition) <= 0) != null;
            }

            /// <summary>
            /// Adds the event to the Collection of DeviceEvents if its within the specified timeframe
            /// </summary>
            /// <param name="evt">Event to add</param>
            /// <param name="events">Event Collection</param>
            /// <param name="curDateMin">Min timeframe</param>
            /// <param name="curDateMax">Maximum timeframe</param>
            protected void AddToDeviceEventList(ref DeviceEvent evt, ref List<DeviceEvent> events, DateTime curDateMin, DateTime curDateMax)
            {
                // An event outside the inclusive window is dropped without notice.
                if (evt.Date.CompareTo(curDateMin) >= 0 && evt.Date.CompareTo(curDateMax) <= 0)
                {
                    // When an equal event exists, only the device moves to it; otherwise the event
                    // itself is appended.
                    if (!MoveDevicesIfEqualEventFound(ref events, evt))
                        events.Add(evt);
                }
            }

            /// <summary>
            /// Checks if the given event already exists in the given list. If the event exists, the device will be moved to the existing one to prevent duplicates.
            /// </summary>
            /// <param name="events">Collection of Device Events</param>
            /// <param name="curEvent">Event to add or match</param>
            protected bool MoveDevicesIfEqualEventFound(ref List<DeviceEvent> events, DeviceEvent curEvent)
            {
                // Events match on ID, exact date, action ID and Forced; devices, dim level and
                // rule flag are not compared. Example: turn-offs from one template ID at 06:00 for
                // devices A and B become one event holding [A, B].
                int index = events.FindIndex(e => e.ID == curEvent.ID && e.Date.Equals(curEvent.Date) && e.Action.ID.Equals(curEvent.Action.ID) && e.Forced == curEvent.Forced);

                // -1 from FindIndex means no equal event, so the caller appends curEvent.
                if (index == -1)
                    return false;
                else
                {
                    // Events is a List of a reference type, so evt is the stored object itself.
                    DeviceEvent evt = events[index];
                    // A new list is built and then assigned, so the former Devices list object is
                    // left unchanged.
                    List<Device> temp = evt.Devices.ToList();
                    // Only the first device of curEvent is moved. Duplicates are not checked, so
                    // adding a device that is already present lists it twice.
                    temp.Add(curEvent.Devices[0]);
                    evt.Devices = temp;

                    // Reassigns the same object, which was already changed through evt.
                    events[index] = evt;

                    // True tells the caller that curEvent was absorbed and must not be added.
                    return true;
                }
            }

            /// <summary>
            /// Walks forward from curEvt to nextEvt through alternating sunrises and sunsets. It
            /// creates a turn-off at each sunrise when TurnOffAtSunrise is set and a turn-on at
            /// each sunset when TurnOnAtSunset is set, and adds them to addedEvts.
            /// </summary>
            protected void GenerateCompensationEventsBetweenDeviceEvents(ref List<DeviceEvent> addedEvts, CoordinateSet coordinates, ref Device curDevice, ref DeviceEvent curEvt, ref DeviceEvent nextEvt, ref List<SunEventSet> sunEvts)
            {
                // The walk position; the loop ends once it reaches nextEvt.Date.
                DateTime curPos = curEvt.Date;
                // Each created event becomes the template of the next one, so ID, flags and
                // generators pass down the chain from curEvt.
                DeviceEvent lastEvt = curEvt;

                // Lightweight actions that carry only IDs and resulting states, built fresh on
                // each call.
                DeviceAction offAction = new DeviceAction() { ID = IdConstants.DeviceActionTurnOffId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOffId, IsLightweight = true } };
                DeviceAction onAction = new DeviceAction() { ID = IdConstants.DeviceActionTurnOnId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOnId, IsLightweight = true } };

                // Missing device offsets count as 0 for both lookups.
                DateTime sunrise = SunCalcHelper.GetNextSunrise(curPos, coordinates, ref sunEvts, curDevice.SunriseOffset.HasValue ? curDevice.SunriseOffset.Value : 0, curDevice.SunsetOffset.HasValue ? curDevice.SunsetOffset.Value : 0);
                DateTime sunset = SunCalcHelper.GetNextSunset(curPos, coordinates, ref sunEvts, curDevice.SunriseOffset.HasValue ? curDevice.SunriseOffset.Value : 0, curDevice.SunsetOffset.HasValue ? curDevice.SunsetOffset.Value : 0);

                // Stops as soon as the position reaches or passes nextEvt.Date.
                while (curPos.CompareTo(nextEvt.Date) < 0)
                {
                    // The earlier of the two pending sun events decides which branch runs.
                    bool sunriseIsFirst = sunrise.CompareTo(sunset) < 0;

                    if (sunriseIsFirst) //Turn off at sunrise
                    {
                        // A sunrise exactly at nextEvt.Date still gets a turn-off. The turn-off
                        // carries no dim level.
                        if (curDevice.TurnOffAtSunrise && sunrise.CompareTo(nextEvt.Date) <= 0)
                        {
                            CreateDeviceEventFromTemplateEvt(sunrise, ref addedEvts, lastEvt, curDevice, offAction, null, "Turn Off at sunrise - Turning off at sunrise. Batch.", out lastEvt);
                        }

                        // The next sunrise is searched from the pending sunset, which lies after
                        // this sunrise, so the walk moves to the sunrise after that sunset.
                        curPos = sunrise;

                        sunrise = SunCalcHelper.GetNextSunrise(sunset, coordinates, ref sunEvts, curDevice.SunriseOffset.HasValue ? curDevice.SunriseOffset.Value : 0, curDevice.SunsetOffset.HasValue ? curDevice.SunsetOffset.Value : 0);
                    }
                    else
                    {
                        // A sunset exactly at nextEvt.Date still gets a turn-on, created with a
                        // null dim level.
                        if (curDevice.TurnOnAtSunset && sunset.CompareTo(nextEvt.Date) <= 0)
                        {
                            CreateDeviceEventFromTemplateEvt(sunset, ref addedEvts, lastEvt, curDevice, onAction, null, "Turn On at sunset - Turning on at sunset. Batch.", out lastEvt);
                        }

                        // The position jumps to the pending sunrise, which lies after this sunset.
                        // Example: curEvt at 12:00 day 1, sunset 18:00 day 1, sunrise 06:00 day 2.
                        // The first pass turns on at 18:00 and moves to 06:00 day 2 with the
                        // sunset at 18:00 day 2. The second pass turns off at 06:00 day 2.
                        curPos = sunrise;

                        // The next sunset is searched from that sunrise, giving the sunset of the
                        // same day.
                        sunset = SunCalcHelper.GetNextSunset(sunrise, coordinates, ref sunEvts, curDevice.SunriseOffset.HasValue ? curDevice.SunriseOffset.Value : 0, curDevice.SunsetOffset.HasValue ? curDevice.SunsetOffset.Value : 0);
                    }

                }
            }
        }
        #endregion

        #region NEW
        /// <summary>
        /// Compensation Event Generator v2
        /// </summary>
        public class CompensationEventGeneratorV2 : CompensationHelper
        {
            /// <summary>
            /// Singleton Instance
            /// </summary>
            private static CompensationEventGeneratorV2 _instance = null;

            /// <summary>
            /// Singleton Instance 
            /// </summary>
            internal static CompensationEventGeneratorV2 Instance
            {
                get
                {
                    // Created on first access and reused afterwards. Neither this class nor its
                    // base keeps state between calls, so every call works only on its locals and
                    // arguments.
                    return _instance != null ? _instance : (_instance = new CompensationEventGeneratorV2());
                }
            }

            /// <summary>
            /// Generates compensation events for events without rules
            /// </summary>
            /// <param name="events">The evts to iterate through to adjust/generate compensation for</param>
            /// <param name="curDevice">The device that is being compensated</param>
            /// <param name="fromDate">Date from</param>
            /// <param name="toDate">TO date</param>
            /// <param name="calcMode">the calc mode</param>
            /// <param name="coordinates">Coordinates</param>
            internal void GenerateCompensationEventsForEventsWithoutRules(ref List<DeviceEvent> events, Device curDevice, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calcMode, CoordinateSet coordinates)
            {
                // Carries a dim level between iterations, so a generated sunset turn-on reuses the
                // level of the last turn-on seen. Null means unknown, which
                // GetDimLevelForCompensationEvent turns into 100.
                int? lastDimLevelWhereSchedulerTurnedOn = null;

                // && binds tighter than ||. The method returns when neither sun option is set,
                // when the mode is SkipSunCalc, or when there are no events, and the list is then
                // unchanged.
                if (!curDevice.TurnOffAtSunrise && !curDevice.TurnOnAtSunset || calcMode == ScheduleCalculationMode.SkipSunCalc || events.Count == 0) return; //Options are not set - No calc genereation required

                //action we might add
                DeviceAction actionOn = new DeviceAction() { ID = IdConstants.DeviceActionTurnOnId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOnId, IsLightweight = true } };
                // Like actionOn, a lightweight action; comparisons below use only the IDs.
                DeviceAction actionOff = new DeviceAction() { ID = IdConstants.DeviceActionTurnOffId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOffId, IsLightweight = true } };

                //all the sun events within the period (2 weeks)
                List<SunEventSet> sunEventsCovered = SunCalcHelper.GetSunEventsCoveringPeriod(fromDate.AddDays(-7), toDate.AddDays(7), coordinates);

                // Generated events collect here and join events only at the end, so
                // HasEventsWithActionOfTypeWithinPeriod on events sees the original events only.
                // Sun data above was loaded from a week before fromDate to a week after toDate, so
                // lookups near the edges still find data.
                List<DeviceEvent> toAdd = new List<DeviceEvent>();
                // These defaulted offsets feed the all-day checks; the other lookups default
                // missing offsets to 0 inline.
                int? defaultOffsetSunrise = curDevice.SunriseOffset;
                int? defaultOffsetSunset = curDevice.SunsetOffset;

                if (!defaultOffsetSunrise.HasValue) defaultOffsetSunrise = 0;
                if (!defaultOffsetSunset.HasValue) defaultOffsetSunset = 0;

                //create a stack: this makes it easier to operate
                Stack evtStack = new Stack(events.Count);
                // Events are sorted descending and pushed, so the earliest ends on top. Example:
                // 08:00, 12:00 and 20:00 are pushed as 20, 12, 08, and 08:00 is popped first.
                // Generated events pushed later are popped before the remaining original events.
                var eventsArray = from evt in events orderby evt.Date descending select evt;
                foreach (var evt in eventsArray) evtStack.Push(evt);

                //while stack contains elements: pop
                while (evtStack.Count > 0)
                {
                    //remove the last event in the stack and store it to curEvt
                    DeviceEvent curEvt = (DeviceEvent)evtStack.Pop();

                    //is the event within all up or all down (fx summer or winter) -> adjust/compensation not required
                    bool allDayLong = SunCalcHelper.SunIsUpAllDay(curEvt.Date, defaultOffsetSunrise.Value, defaultOffsetSunset.Value, ref sunEventsCovered);
                    // Both all-day checks use the device offsets and the preloaded sun data.
                    bool allDayShort = SunCalcHelper.SunIsDownAllDay(curEvt.Date, defaultOffsetSunrise.Value, defaultOffsetSunset.Value, ref sunEventsCovered);

                    // On a day the checks report as all light or all dark, only a turn-off
                    // directly followed by a turn-on is looked at, and nothing is generated for
                    // it.
                    if (allDayLong == true || allDayShort == true)
                    {
                        // Every other action on such a day is passed over.
                        if (!(curEvt.Action.ID == actionOff.ID)) continue;

                        // The event now on top must be a turn-on; otherwise the turn-off is passed
                        // over.
                        if (!(evtStack.Count > 0 && ((DeviceEvent)evtStack.Peek()).Action.ID == actionOn.ID))
                        {
                            continue;
                        }

                        // The all-dark check is repeated without offsets. A day that is dark even
                        // then leaves the pair as it is.
                        bool catchCase = SunCalcHelper.SunIsDownAllDay(curEvt.Date, 0, 0, ref sunEventsCovered);

                        if (catchCase == true)
                        {
                            continue;
                        }

                        // Peek leaves the turn-on on the stack, so it is handled in its own
                        // iteration.
                        DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                        // If the following turn-on falls on a day reported all dark with offsets,
                        // clearing RemoveAfterCalcComplete on both shared objects makes the
                        // cleaning methods keep them.
                        bool isMidNightSun = SunCalcHelper.SunIsDownAllDay(nextEvt.Date, defaultOffsetSunrise.Value, defaultOffsetSunset.Value, ref sunEventsCovered);

                        if (isMidNightSun == true)
                        {
                            nextEvt.RemoveAfterCalcComplete = false;
                            curEvt.RemoveAfterCalcComplete = false;
                        }
                        // Nothing else is done for the turn-off on such a day.
                        continue;
                    }

                    bool isOn = (curEvt.Action.ID == actionOn.ID);
                    bool isOff = (curEvt.Action.ID == actionOff.ID);

                    if (isOff)
                    {
                        //The Off Event need adjustment
                        if (!curEvt.AutoGenerated)
                        {
                            //If its within the off period: Turn on back on
                            bool isWithinOff = SunCalcHelper.SunIsUp(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                            // Assigned only on the light-period path below.
                            DateTime sunset;

                            // The turn-off lies in the period SunIsUp reports as light.
                            if (isWithinOff == true)
                            {
                                if (curEvt.Forced == true && curEvt.Action.ID == actionOn.ID)
                                    continue;
                                else
                                {
                                    //Get the next sunset from the event
                                    sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                    //Check if the sunset is earlier. If it is: it makes no sense to create any event since this event is probably leaking.
                                    //But to be sure this is the case we are removing the event if any Turn On event is scheduled before the next sunset.
                                    if (HasEventsWithActionOfTypeWithinPeriod(ref events, actionOff.ID, curEvt.Date.AddMilliseconds(1), sunset))
                                    {
                                        // Another original turn-off after this one and up to the
                                        // next sunset means this turn-off adds nothing, the
                                        // sunrise part included.
                                        continue;
                                    }
                                    else
                                    {
                                        #region Add the sunset if the curEVT is before it and if the feature is checked
                                        // Without TurnOnAtSunset no sunset turn-on is made, but
                                        // the sunrise part below can still run.
                                        if (curDevice.TurnOnAtSunset)
                                        {
                                            // The window starts 1 ms after the turn-off, so the
                                            // turn-off itself is not counted. Any original turn-on
                                            // before the sunset skips the rest of this event, the
                                            // sunrise part included.
                                            if (HasEventsWithActionOfTypeWithinPeriod(ref events, actionOn.ID, curEvt.Date.AddMilliseconds(1), sunset))
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                DeviceEvent sunsetEvent;
                                                // The level is the remembered one if set, otherwise
                                                // GetDimLevelForCompensationEvent, which for a
                                                // turn-off with nothing remembered gives 100.
                                                // Example: the device's first compensation becomes a
                                                // turn-on at sunset at 100%.
                                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn.HasValue ? lastDimLevelWhereSchedulerTurnedOn : GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvent);

                                                // Remembered, so a later sunset turn-on for this
                                                // device reuses the same level.
                                                lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn);

                                                // Pushed on top, so the Peek below sees this
                                                // turn-on, and it is popped in the next iteration.
                                                evtStack.Push(sunsetEvent);
                                            }
                                        }
                                        #endregion

                                        #region Add the sunrise if the sunrise doesnt breach the current ON event and the next off event
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            if (evtStack.Count > 0)
                                            {
                                                // After a sunset turn-on was pushed, this is that
                                                // turn-on; otherwise it is the next original event.
                                                DeviceEvent lastEvt = (DeviceEvent)evtStack.Peek();

                                                // The next event is a turn-off, so a sunrise
                                                // turn-off is wanted only when that sunrise comes
                                                // first.
                                                if (lastEvt.Action.ID == IdConstants.DeviceActionTurnOffId)
                                                {

                                                    // The first sunrise after the current turn-off,
                                                    // shifted by the device's sunrise offset.
                                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    // A next turn-off at or before that sunrise needs no
                                                    // sunrise turn-off.
                                                    bool isLessThanOrEquel = lastEvt.Date.CompareTo(sunrise) <= 0;
                                                    if (isLessThanOrEquel == false)
                                                    {
                                                        bool isBiggerThanSunrise = lastEvt.Date.CompareTo(sunrise) > 0;

                                                        if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                                        {
                                                            DeviceEvent sunriseEvt;
                                                            // The remembered level is passed, but
                                                            // CreateDeviceEventFromTemplateEvt clears the dim
                                                            // level of turn-offs.
                                                            CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                            // curEvt is a turn-off in this branch, so this
                                                            // resets the remembered level to null.
                                                            lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                            evtStack.Push(sunriseEvt);
                                                        }
                                                        else
                                                        {
                                                            DateTime sunsetAfterEvent = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                            bool isAfterSunset = lastEvt.Date.CompareTo(sunsetAfterEvent) > 0;
                                                            if (curDevice.TurnOnAtSunset && isAfterSunset)
                                                            {
                                                                DeviceEvent sunsetEvt;
                                                                CreateDeviceEventFromTemplateEvt(sunsetAfterEvent, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                                lastDimLevelWhereSchedulerTurnedOn = null;

                                                                evtStack.Push(sunsetEvt);
                                                            }
                                                            else
                                                            {
                                                                DeviceEvent sunriseEvt;
                                                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                                evtStack.Push(sunriseEvt);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    //case where the next evt is a turn other on? strange but we need to check. Turn off at sunrise not supported atm

                                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    // The next event is a turn-on. A turn-off is made
                                                    // only if the sunrise falls in [curEvt.Date, next
                                                    // turn-on). Example: turn-off at 13:00, sunrise at
                                                    // 06:00 the next day and turn-on at 07:00 the next
                                                    // day give a turn-off at 06:00.
                                                    bool isContained = sunrise.CompareTo(curEvt.Date) >= 0 && sunrise.CompareTo(lastEvt.Date) < 0;

                                                    if (isContained == true)
                                                    {
                                                        DeviceEvent sunriseEvt;
                                                        // This turn-off lands between the current turn-off
                                                        // and the following turn-on.
                                                        CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                        // Pushed above the following turn-on, so it is
                                                        // popped first and ends there.
                                                        evtStack.Push(sunriseEvt);
                                                    }
                                                }
                                            }
                                        }
                                        #endregion
                                    }
                                }
                            }
                            else
                            {
                                // The turn-off lies outside the period SunIsUp reports as light.
                                if (evtStack.Count > 0)
                                {
                                    // Without TurnOffAtSunrise a dark-period turn-off with events
                                    // after it adds nothing.
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The next event is peeked and stays on the stack for its
                                        // own iteration.
                                        DeviceEvent lastEvt = (DeviceEvent)evtStack.Peek();

                                        if (lastEvt.Action.ID == IdConstants.DeviceActionTurnOffId)
                                        {
                                            // The first sunrise after the current turn-off.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // A next turn-off at or before that sunrise needs
                                            // nothing in between.
                                            bool isBeforeEvt = lastEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isBeforeEvt == false)
                                            {
                                                bool isBiggerThanSunrise = lastEvt.Date.CompareTo(sunrise) > 0;

                                                if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                                {
                                                    DeviceEvent sunriseEvt;
                                                    // A turn-off at the sunrise, carrying curEvt's ID
                                                    // and flags, placed before the later turn-off.
                                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                    // curEvt is a turn-off here, so the remembered level
                                                    // becomes null.
                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunriseEvt);
                                                }
                                                else
                                                {
                                                    DateTime sunsetAfterEvent = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    bool isAfterSunset = lastEvt.Date.CompareTo(sunsetAfterEvent) > 0;
                                                    if (curDevice.TurnOnAtSunset && isAfterSunset)
                                                    {
                                                        DeviceEvent sunsetEvt;
                                                        CreateDeviceEventFromTemplateEvt(sunsetAfterEvent, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunsetAfterEvent - Next \"Turn Off\" is scheduled after sunsetAfterEvent.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = null;

                                                        evtStack.Push(sunsetEvt);
                                                    }
                                                    else
                                                    {
                                                        DeviceEvent sunriseEvt;
                                                        CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                        evtStack.Push(sunriseEvt);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The next event is not a turn-off, so the check is
                                            // whether the sunrise falls before it.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // The sunrise must fall in [curEvt.Date, next event),
                                            // with the start inclusive and the end exclusive.
                                            bool isContained = sunrise.CompareTo(curEvt.Date) >= 0 && sunrise.CompareTo(lastEvt.Date) < 0;

                                            if (isContained == true)
                                            {
                                                DeviceEvent sunriseEvt;
                                                // The turn-off is placed at the sunrise between the
                                                // two events.
                                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                evtStack.Push(sunriseEvt);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // With no events left, a turn-off at the next sunrise is made;
                                    // TurnOffAtSunrise is not checked on this path.
                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                    DeviceEvent sunriseEvt;
                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                    // The stack is no longer empty, so the loop runs once more for
                                    // this event.
                                    evtStack.Push(sunriseEvt);
                                }
                            }
                        }
                    }
                    else if (isOn)
                    {
                        //Need adjustment
                        if (!curEvt.AutoGenerated)
                        {
                            if (evtStack.Count > 0)
                            {
                                //Create in between the turn on point and to the earliest point
                                DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                #region The next event is turn off - Add off events
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (nextEvt.Action.ID == actionOff.ID)
                                {
                                    // The first sunrise after the turn-on.
                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                    // A next turn-off at or before that sunrise leaves nothing to
                                    // compensate.
                                    bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                    if (isAfterOn == false)
                                    {
                                        bool isBiggerThanSunrise = nextEvt.Date.CompareTo(sunrise) > 0;

                                        //Which is called first (always)
                                        if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                        {
                                            DeviceEvent sunriseEvt;
                                            // This turn-off at sunrise, templated from the
                                            // turn-on, takes the turn-on's ID and flags.
                                            CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                            // curEvt is a turn-on here, so its own level, possibly
                                            // null, is remembered.
                                            lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                            // Pushed first; a sunset turn-on pushed after it ends
                                            // up above it on the stack.
                                            evtStack.Push(sunriseEvt);

                                            //Add the Turn On at the specified point if within the timeframe
                                            if (curDevice.TurnOnAtSunset)
                                            {
                                                // A turn-on at the next sunset is also wanted when
                                                // the later turn-off comes after that sunset.
                                                // Example: turn-on at 20:00, sunrise at 06:00,
                                                // sunset at 18:00 the next day and turn-off at 23:00
                                                // the next day give a turn-off at 06:00 and a
                                                // turn-on at 18:00.
                                                DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                bool isBeforeSunrise = nextEvt.Date.CompareTo(nextSunset) > 0;
                                                if (isBeforeSunrise == true)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    // The assignment inside the argument list runs
                                                    // before String.Format's arguments are evaluated.
                                                    // Example: a turn-on at 60% stores 60 first, and the
                                                    // text then reads "60".
                                                    CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    // Pushed last, so this turn-on is popped before the
                                                    // sunrise turn-off.
                                                    evtStack.Push(sunsetEvt);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached only when TurnOffAtSunrise is off, because
                                            // the next turn-off already lies after the sunrise;
                                            // only a sunset turn-on can be added.
                                            DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            bool isBiggerThanSunset = nextEvt.Date.CompareTo(nextSunset) > 0;

                                            if (curDevice.TurnOnAtSunset && isBiggerThanSunset)
                                            {
                                                DeviceEvent sunsetEvt;
                                                // The level comes from curEvt, or from memory or 100
                                                // when curEvt has no level.
                                                CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                // The remembered level is reset to curEvt's own
                                                // level right after the event is made.
                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                evtStack.Push(sunsetEvt);
                                            }
                                        }
                                    }
                                }
                                #endregion

                                #region The next event is turn on - Make sure off events are created on in-between sunrises
                                //Iterate and make sure we catch all sunrises
                                else if (nextEvt.Action.ID == actionOn.ID)
                                {
                                    //the on event is one that we've added (between off events for each sunrise) - needed to catch events that occur at the same day
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The walk runs only when curEvt is later than the first
                                        // sunrise after the next turn-on.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isBeforeCurrEvt == false)
                                        {
                                            // The walk adds the sunrise turn-offs and sunset
                                            // turn-ons to toAdd but pushes nothing onto the stack.
                                            GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                        }
                                    }
                                }
                                #endregion
                            }
                            else 
                            {
                                //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                DeviceEvent sunriseEvt;
                                // The last event is a turn-on, so a turn-off at the next sunrise
                                // is made even without TurnOffAtSunrise.
                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                // curEvt is a turn-on here, so its own level is remembered.
                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                evtStack.Push(sunriseEvt);
                            }
                        }
                        else
                        {
                            #region The next event is turn off
                            //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                            if (evtStack.Count > 0)
                            {
                                DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                #region The next event is turn off - Add off events
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (nextEvt.Action.ID == actionOff.ID)
                                {
                                    // Unlike the manual path, a sunrise turn-off is made only when
                                    // TurnOffAtSunrise is set.
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        // A next turn-off at or before the sunrise leaves nothing
                                        // to compensate.
                                        bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isAfterOn == false)
                                        {
                                            bool isBiggerThanSunrise = nextEvt.Date.CompareTo(sunrise) > 0;

                                            //Which is called first (always)
                                            if (isBiggerThanSunrise == true)
                                            {
                                                DeviceEvent sunriseEvt;
                                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                // The turn-on's own level is remembered for the next
                                                // sunset turn-on.
                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                evtStack.Push(sunriseEvt);

                                                //Add the Turn On at the specified point if within the timeframe
                                                if (curDevice.TurnOnAtSunset)
                                                {
                                                    DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    // A sunset turn-on is made only when the later
                                                    // turn-off is still after that sunset.
                                                    bool isBeforeSunrise = nextEvt.Date.CompareTo(nextSunset) > 0;
                                                    if (isBeforeSunrise == true)
                                                    {
                                                        DeviceEvent sunsetEvt;
                                                        // Pushed above the sunrise turn-off, so it is popped
                                                        // first.
                                                        CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                        evtStack.Push(sunsetEvt);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                bool isBiggerThanSunset = nextEvt.Date.CompareTo(nextSunset) > 0;

                                                if (curDevice.TurnOnAtSunset && isBiggerThanSunset == true)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunsetEvt);
                                                }
                                            }
                                        }
                                    }
                                }
                                #endregion

                                #region The next event is turn on - Make sure off events are created on in-between sunrises
                                //Iterate and make sure we catch all sunrises
                                else if (nextEvt.Action.ID == actionOn.ID)
                                {
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The first sunrise after the next turn-on; the walk below
                                        // runs only if curEvt is later than it.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isBeforeCurrEvt == false)
                                        {
                                            // Adds sun events between the two turn-ons to toAdd
                                            // without pushing them.
                                            GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                        }
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                DeviceEvent sunriseEvt;
                                // With no events left, a turn-off at the next sunrise closes the
                                // chain, without checking TurnOffAtSunrise.
                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                // curEvt is a turn-on here, so its level is remembered.
                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                evtStack.Push(sunriseEvt);
                            }
                            #endregion
                        }
                    }
                    else if (!isOn && !isOff)
                    {
                        if (curEvt.AutoGenerated)
                        {
                            //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                            if (evtStack.Count > 0)
                            {
                                // The next event decides what is created.
                                DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                #region The next event is turn off
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (nextEvt.Action.ID == actionOff.ID)
                                {
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The first sunrise after the event.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        // A next turn-off at or before that sunrise needs no
                                        // compensation.
                                        bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isAfterOn == false)
                                        {
                                            // When the next turn-off also comes after the sunset,
                                            // a sunset turn-on is preferred to a sunrise turn-off.
                                            DateTime sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            bool isBiggerThanSunset = nextEvt.Date.CompareTo(sunset) > 0;

                                            if (isBiggerThanSunset == true && curDevice.TurnOnAtSunset)
                                            {
                                                DeviceEvent sunsetEvt;
                                                // The level comes from memory, or 100 when nothing
                                                // is remembered.
                                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                // The turn-on is popped next and continues the
                                                // chain.
                                                evtStack.Push(sunsetEvt);
                                            }
                                            else
                                            {
                                                DeviceEvent sunriseEvt;
                                                // Otherwise a turn-off at the sunrise is made
                                                // instead.
                                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                // curEvt is not a turn-on here, so the remembered
                                                // level is cleared.
                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                evtStack.Push(sunriseEvt);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without TurnOffAtSunrise only a sunset turn-on can be
                                        // added.
                                        if (curDevice.TurnOnAtSunset)
                                        {
                                            DateTime sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // A sunset turn-on is made only when the next turn-off
                                            // lies after the sunset.
                                            bool isBiggerThanSunset = nextEvt.Date.CompareTo(sunset) > 0;

                                            if (isBiggerThanSunset == true)
                                            {
                                                DeviceEvent sunsetEvt;
                                                // The turn-on at sunset, with the level from memory
                                                // or 100.
                                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                // curEvt is not a turn-on, so the remembered level
                                                // becomes null after the event is made.
                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                evtStack.Push(sunsetEvt);
                                            }
                                        }
                                    }
                                }
                                #endregion

                                #region The next event is turn on - Make sure off events are created on in-between sunrises
                                //Iterate and make sure we catch all sunrises
                                else if (nextEvt.Action.ID == actionOn.ID)
                                {
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The walk runs only when the event is later than the
                                        // first sunrise after the next turn-on.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isBeforeCurrEvt == false)
                                        {
                                            // Adds events between the two to toAdd without pushing
                                            // them.
                                            GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                        }
                                    }
                                }
                                #endregion
                            }
                            else //last event in the queue added
                            {
                                // With no events left, the next sunset is looked up from this
                                // event.
                                DateTime sunset = SunCalcHelper.GetNextSunset( curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                DeviceEvent sunsetEvt;
                                // The dim level passed is the remembered value, possibly null,
                                // while the text falls back through
                                // GetDimLevelStringForCompensationEvent.
                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn, String.Format("Turn On {0}% at sunset - No more events in stack. Last event was turning off the device when sun was rising.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                //Disable on event going off - does not have a good impact in calc - sunset event after in bakcwards is actually the true sunset.
                                lastDimLevelWhereSchedulerTurnedOn = null;

                                // The sunset event is already in toAdd at this point; this check
                                // only limits pushing it, which stops the chain more than one day
                                // after toDate.
                                if (sunsetEvt.Date.CompareTo(toDate.AddDays(1)) <= 0)
                                    evtStack.Push(sunsetEvt);
                            }
                        }                        
                    }
                }

                #region Append generated events to the original list
                // Appended after all processing, so the caller's list gains the generated events
                // unsorted at its end.
                if (toAdd.Count > 0)
                    events.AddRange(toAdd);
                #endregion
            }

            /// <summary>
            /// Builds the percentage text for descriptions. A turn-on's own level wins, then the
            /// remembered level, then "100". Example: a turn-off with 40 remembered gives "40";
            /// with nothing remembered, "100".
            /// </summary>
            private string GetDimLevelStringForCompensationEvent(DeviceEvent curEvt, int? lastDimLvl)
            {
                if (curEvt.Action.ID == IdConstants.DeviceActionTurnOnId && curEvt.DimLevel != null)
                    return curEvt.DimLevel.Value.ToString(CultureInfo.InvariantCulture);

                if (lastDimLvl == null)
                    return "100";
                else
                    return lastDimLvl.Value.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Numeric counterpart of GetDimLevelStringForCompensationEvent with the same order of
            /// fallbacks, so the level and its text agree.
            /// </summary>
            private int GetDimLevelForCompensationEvent(DeviceEvent curEvt, int? lastDimLvl)
            {
                if (curEvt.Action.ID == IdConstants.DeviceActionTurnOnId && curEvt.DimLevel != null)
                    return curEvt.DimLevel.Value;

                if (lastDimLvl == null)
                    return 100;
                else
                    return lastDimLvl.Value;
            }

            internal void GenerateCompensationEventsForEventsWithRules(ref List<DeviceEvent> events, Device curDevice, DateTime fromDate, DateTime toDate, ScheduleCalculationMode calcMode, CoordinateSet coordinates)
            {
                // Carries the dim level of the last turn-on seen between iterations; null falls
                // back to 100 where a level is needed.
                int? lastDimLevelWhereSchedulerTurnedOn = null;
                // Returns when neither sun option is set, when the mode is SkipSunCalc, or when
                // there are no events.
                if (!curDevice.TurnOffAtSunrise && !curDevice.TurnOnAtSunset || calcMode == ScheduleCalculationMode.SkipSunCalc || events.Count == 0) return; //Options are not set - No calc genereation required

                //action we might add
                DeviceAction actionOn = new DeviceAction() { ID = IdConstants.DeviceActionTurnOnId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOnId, IsLightweight = true } };
                // A lightweight action identified only by its IDs.
                DeviceAction actionOff = new DeviceAction() { ID = IdConstants.DeviceActionTurnOffId, IsLightweight = true, ResultingState = new DeviceState() { ID = IdConstants.DeviceStateOffId, IsLightweight = true } };

                //all the sun events within the period (2 weeks)
                List<SunEventSet> sunEventsCovered = SunCalcHelper.GetSunEventsCoveringPeriod(fromDate.AddDays(-7), toDate.AddDays(7), coordinates);

                // Sun data, loaded above, spans a week either side of the period. Generated events
                // wait here until the end.
                List<DeviceEvent> toAdd = new List<DeviceEvent>();
                // The defaulted offsets feed only the all-day checks.
                int? defaultOffsetSunrise = curDevice.SunriseOffset;
                int? defaultOffsetSunset = curDevice.SunsetOffset;

                if (!defaultOffsetSunrise.HasValue) defaultOffsetSunrise = 0;
                if (!defaultOffsetSunset.HasValue) defaultOffsetSunset = 0;

                //create a stack: this makes it easier to operate
                Stack evtStack = new Stack(events.Count);
                // Sorted descending and pushed, so the earliest event is popped first.
                var eventsArray = from evt in events orderby evt.Date descending select evt;
                foreach (var evt in eventsArray) evtStack.Push(evt);

                //while stack contains elements: pop
                while (evtStack.Count > 0)
                {
                    //remove the last event in the stack and store it to curEvt
                    DeviceEvent curEvt = (DeviceEvent)evtStack.Pop();

                    //is the event within all up or all down (fx summer or winter) -> adjust/compensation not required
                    bool allDayLong = SunCalcHelper.SunIsUpAllDay(curEvt.Date, defaultOffsetSunrise.Value, defaultOffsetSunset.Value, ref sunEventsCovered);
                    // Both all-day checks use the device offsets.
                    bool allDayShort = SunCalcHelper.SunIsDownAllDay(curEvt.Date, defaultOffsetSunrise.Value, defaultOffsetSunset.Value, ref sunEventsCovered);

                    // Unlike the rules-free variant, any day reported all light or all dark is
                    // skipped entirely, with no special turn-off/turn-on handling.
                    if (allDayLong || allDayShort)
                    {
                        continue;
                    }

                    bool isOff = curEvt.Action.ID == actionOff.ID;
                    bool isOn = curEvt.Action.ID == actionOn.ID;
                    if (isOff)
                    {
                        //The Off Event need adjustment
                        if (curEvt.AutoGenerated == false)
                        {
                            // Forced manual turn-offs generate nothing here.
                            if (curEvt.Forced == false)
                            {
                                //If its within the off period: Turn on back on
                                bool isWithinOff = SunCalcHelper.SunIsUp(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                DateTime sunset;

                                // The turn-off lies in the period SunIsUp reports as light.
                                if (isWithinOff == true)
                                {
                                    //Get the next sunset from the event
                                    sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                    //Check if the sunset is earlier. If it is: it makes no sense to create any event since this event is probably leaking.
                                    //But to be sure this is the case we are removing the event if any Turn On event is scheduled before the next sunset.
                                    if (HasEventsWithActionOfTypeWithinPeriod(ref events, actionOff.ID, curEvt.Date.AddMilliseconds(1), sunset))
                                    {
                                        // Another original turn-off before the next sunset makes
                                        // this one add nothing.
                                        continue;
                                    }
                                    else
                                    {
                                        #region Add the sunset if the curEVT is before it and if the feature is checked
                                        if (curDevice.TurnOnAtSunset)
                                        {
                                            // Unlike the rules-free variant, the window starts at
                                            // curEvt.Date itself, so a turn-on at the exact same
                                            // instant also counts.
                                            if (HasEventsWithActionOfTypeWithinPeriod(ref events, actionOn.ID, curEvt.Date, sunset))
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                DeviceEvent sunsetEvent;
                                                // The level is the remembered one, or
                                                // GetDimLevelForCompensationEvent's fallback of 100
                                                // for a turn-off with nothing remembered.
                                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn.HasValue ? lastDimLevelWhereSchedulerTurnedOn : GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvent);

                                                // Remembered for later sunset turn-ons of this
                                                // device.
                                                lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn);

                                                // Pushed on top, so the Peek below sees this
                                                // turn-on.
                                                evtStack.Push(sunsetEvent);
                                            }
                                        }
                                        #endregion

                                        #region Add the sunrise if the sunrise doesnt breach the current ON event and the next off event
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            if (evtStack.Count > 0)
                                            {
                                                // This is the sunset turn-on just pushed, if one
                                                // was, otherwise the next original event.
                                                DeviceEvent lastEvt = (DeviceEvent)evtStack.Peek();

                                                if (lastEvt.Action.ID == actionOff.ID)
                                                {

                                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    // A next turn-off at or before the sunrise needs no
                                                    // sunrise turn-off.
                                                    bool isLessThanOrEquel = lastEvt.Date.CompareTo(sunrise) <= 0;
                                                    if (isLessThanOrEquel == false)
                                                    {
                                                        bool isBiggerThanSunrise = lastEvt.Date.CompareTo(sunrise) > 0;

                                                        if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                                        {
                                                            DeviceEvent sunriseEvt;
                                                            // Unlike the rules-free variant, the remembered
                                                            // level is not changed here.
                                                            CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                            evtStack.Push(sunriseEvt);
                                                        }
                                                        else
                                                        {
                                                            DateTime sunsetAfterEvent = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                            bool isAfterSunset = lastEvt.Date.CompareTo(sunsetAfterEvent) > 0;
                                                            if (curDevice.TurnOnAtSunset && isAfterSunset)
                                                            {
                                                                DeviceEvent sunsetEvt;
                                                                CreateDeviceEventFromTemplateEvt(sunsetAfterEvent, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                                lastDimLevelWhereSchedulerTurnedOn = null;

                                                                evtStack.Push(sunsetEvt);
                                                            }
                                                            else
                                                            {
                                                                DeviceEvent sunriseEvt;
                                                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                                lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                                evtStack.Push(sunriseEvt);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    //case where the next evt is a turn other on? strange but we need to check. Turn off at sunrise not supported atm

                                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    // A turn-off is made only when the sunrise falls in
                                                    // [curEvt.Date, next event).
                                                    bool isContained = sunrise.CompareTo(curEvt.Date) >= 0 && sunrise.CompareTo(lastEvt.Date) < 0;

                                                    if (isContained == true)
                                                    {
                                                        DeviceEvent sunriseEvt;
                                                        CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                        evtStack.Push(sunriseEvt);
                                                    }
                                                }
                                            }
                                        }
                                        #endregion
                                    }
                                }
                                else
                                {
                                    // The turn-off lies outside the light period; what follows
                                    // depends on the next event.
                                    if (evtStack.Count > 0)
                                    {
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // Peeked, not popped, so the next event is still
                                            // handled in its own iteration.
                                            DeviceEvent lastEvt = (DeviceEvent)evtStack.Peek();

                                            if (lastEvt.Action.ID == actionOff.ID)
                                            {
                                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                // A next turn-off at or before the sunrise leaves
                                                // nothing to add.
                                                bool isBeforeEvt = lastEvt.Date.CompareTo(sunrise) <= 0;
                                                if (isBeforeEvt == false)
                                                {
                                                    bool isBiggerThanSunrise = lastEvt.Date.CompareTo(sunrise) > 0;

                                                    if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                                    {
                                                        DeviceEvent sunriseEvt;
                                                        // A sunrise turn-off placed before the later
                                                        // turn-off.
                                                        CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                        evtStack.Push(sunriseEvt);
                                                    }
                                                    else
                                                    {
                                                        DateTime sunsetAfterEvent = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                        bool isAfterSunset = lastEvt.Date.CompareTo(sunsetAfterEvent) > 0;
                                                        if (curDevice.TurnOnAtSunset && isAfterSunset)
                                                        {
                                                            DeviceEvent sunsetEvt;
                                                            CreateDeviceEventFromTemplateEvt(sunsetAfterEvent, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunsetAfterEvent - Next \"Turn Off\" is scheduled after sunsetAfterEvent.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                            lastDimLevelWhereSchedulerTurnedOn = null;

                                                            evtStack.Push(sunsetEvt);
                                                        }
                                                        else
                                                        {
                                                            DeviceEvent sunriseEvt;
                                                            CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                            lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                            evtStack.Push(sunriseEvt);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                // The sunrise must fall in [curEvt.Date, next
                                                // event).
                                                bool isContained = sunrise.CompareTo(curEvt.Date) >= 0 && sunrise.CompareTo(lastEvt.Date) < 0;

                                                if (isContained == true)
                                                {
                                                    DeviceEvent sunriseEvt;
                                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunriseEvt);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no events left, a turn-off at the next sunrise is
                                        // made without checking TurnOffAtSunrise.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        DeviceEvent sunriseEvt;
                                        CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                        // curEvt is a turn-off here, so the remembered level
                                        // becomes null.
                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                        evtStack.Push(sunriseEvt);
                                    }
                                }
                            }
                        }
                        else //The Off Event need NO adjustment
                        {
                            if (evtStack.Count > 0)
                            {
                                DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                #region The next event is turn off - We no nothing happend in between the two events due to SmartSwitch conditions,
                                // A following turn-off adds nothing.
                                if (nextEvt.Action.ID == actionOff.ID)
                                {
                                    //We (should) know that nothing happend in between these two events. Therefor we Theroetically dont need to add an TurnOff event. Waiting for test cases. 
                                }
                                #endregion

                                #region Turn on event - Make sure off event gets included before the turn on if its before an off event
                                else if (nextEvt.Action.ID == actionOn.ID)
                                {
                                    //The only case where this is relevant since the dimlevels might have been messed up. Only add offevent after the specific on event
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        bool isBeforeEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isBeforeEvt == false)
                                        {
                                            // Adds sun events before the next turn-on to toAdd
                                            // without pushing them.
                                            GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                        }
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                // With no events left, a sunrise turn-off is added and pushed, but
                                // the remembered level is left unchanged.
                                DeviceEvent sunriseEvt;
                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);
                                // Popped next; it falls into this same branch with an empty stack
                                // and adds another turn-off at the sunrise after its own date.
                                evtStack.Push(sunriseEvt);
                            }
                        }
                    }
                    else if (isOn)
                    {
                        //Need adjustment
                        if (!curEvt.AutoGenerated)
                        {
                            // Forced manual turn-ons take the path further below, which adds no
                            // sunrise turn-off when a turn-off follows.
                            if (curEvt.Forced == false)
                            {
                                // A following event decides the compensation; with none, a closing
                                // turn-off is made.
                                if (evtStack.Count > 0)
                                {
                                    //Create in between the turn on point and to the earliest point
                                    DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                    #region The next event is turn off - Add off events
                                    //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                    if (nextEvt.Action.ID == actionOff.ID)
                                    {
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // The first sunrise after the turn-on.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // A next turn-off at or before the sunrise leaves
                                            // nothing to add.
                                            bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isAfterOn == false)
                                            {
                                                bool isBiggerThanSunrise = nextEvt.Date.CompareTo(sunrise) > 0;

                                                //Which is called first (always)
                                                if (curDevice.TurnOffAtSunrise && isBiggerThanSunrise)
                                                {
                                                    DeviceEvent sunriseEvt;
                                                    // A turn-off at sunrise, templated from the turn-on.
                                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                    // curEvt is a turn-on, so its own level is
                                                    // remembered.
                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunriseEvt);

                                                    //Add the Turn On at the specified point if within the timeframe
                                                    if (curDevice.TurnOnAtSunset)
                                                    {
                                                        // The sunset after the turn-on; a turn-on there is
                                                        // added only when the later turn-off comes after it.
                                                        DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                        bool isBeforeSunrise = nextEvt.Date.CompareTo(nextSunset) > 0;
                                                        if (isBeforeSunrise == true)
                                                        {
                                                            DeviceEvent sunsetEvt;
                                                            // The assignment inside the arguments runs before
                                                            // the text is built, so the text shows the stored
                                                            // level.
                                                            CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                            // Pushed above the sunrise turn-off, so this turn-on
                                                            // is popped first.
                                                            evtStack.Push(sunsetEvt);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                    bool isBiggerThanSunset = nextEvt.Date.CompareTo(nextSunset) > 0;

                                                    if (curDevice.TurnOnAtSunset && isBiggerThanSunset)
                                                    {
                                                        DeviceEvent sunsetEvt;
                                                        CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                        lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                        evtStack.Push(sunsetEvt);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    #endregion

                                    #region The next event is turn on - Make sure off events are created on in-between sunrises
                                    //Iterate and make sure we catch all sunrises
                                    else if (nextEvt.Action.ID == actionOn.ID)
                                    {
                                        //the on event is one that we've added (between off events for each sunrise) - needed to catch events that occur at the same day
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // The first sunrise after the next turn-on.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                            if (!isBeforeCurrEvt)
                                            {
                                                // The walk runs only when curEvt is later than that
                                                // sunrise; it adds to toAdd without pushing.
                                                GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                else
                                {
                                    //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                    DeviceEvent sunriseEvt;
                                    // The last event is a turn-on, so a sunrise turn-off closes
                                    // the chain.
                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                    // curEvt is a turn-on, so its level is remembered.
                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                    evtStack.Push(sunriseEvt);
                                }
                            }
                            else
                            {
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (evtStack.Count > 0)
                                {
                                    //Create in between the turn on point and to the earliest point
                                    DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                    #region The next event is turn off - Add off events
                                    //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                    if (nextEvt.Action.ID == actionOff.ID)
                                    {
                                        // Forced manual turn-on followed by a turn-off: no sunrise
                                        // turn-off is made here, only a sunset turn-on when the
                                        // later turn-off comes after that sunset.
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // A next turn-off at or before the sunrise skips
                                            // everything.
                                            bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isAfterOn == false)
                                            {
                                                //Add the turnon away
                                                DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                // A sunset turn-on is made only when the next
                                                // turn-off lies after the sunset.
                                                bool isBeforeSunrise = nextEvt.Date.CompareTo(nextSunset) > 0;
                                                if (isBeforeSunrise == true)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    // The level comes from curEvt, or from memory, or
                                                    // 100.
                                                    CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    evtStack.Push(sunsetEvt);
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // The same sunset turn-on check without the sunrise
                                            // condition.
                                            if (curDevice.TurnOnAtSunset)
                                            {
                                                DateTime nextSunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                bool isBeforeSunrise = nextEvt.Date.CompareTo(nextSunset) > 0;
                                                if (isBeforeSunrise == true)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    // A turn-on at the sunset, with the level stored
                                                    // before the text is built.
                                                    CreateDeviceEventFromTemplateEvt(nextSunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    evtStack.Push(sunsetEvt);
                                                }

                                            }
                                        }
                                    }
                                    #endregion

                                    #region The next event is turn on - Make sure off events are created on in-between sunrises
                                    //Iterate and make sure we catch all sunrises
                                    else if (nextEvt.Action.ID == actionOn.ID)
                                    {
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // The first sunrise after the next turn-on.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isBeforeCurrEvt == false)
                                            {
                                                // Adds sun events to toAdd without pushing; the walk
                                                // runs only when curEvt is later than that sunrise.
                                                GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                else
                                {
                                    //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                    DeviceEvent sunriseEvt;
                                    // The last event is a forced turn-on, so a sunrise turn-off
                                    // closes it.
                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                    // curEvt is a turn-on, so its level is remembered.
                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                    evtStack.Push(sunriseEvt);
                                }
                            }
                        }
                    }
                    else if (!isOn && !isOff)
                    {
                        if (curEvt.AutoGenerated)
                        {
                            if (curEvt.Forced == false)
                            {
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (evtStack.Count > 0)
                                {
                                    // The next event decides what is created.
                                    DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                    #region The next event is turn off
                                    //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                    if (nextEvt.Action.ID == actionOff.ID)
                                    {
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // The first sunrise after the event.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // A next turn-off at or before the sunrise needs
                                            // nothing.
                                            bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isAfterOn == false)
                                            {
                                                DateTime sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                // A sunset turn-on is preferred when the next
                                                // turn-off also lies after the sunset.
                                                bool isBiggerThanSunset = nextEvt.Date.CompareTo(sunset) > 0;

                                                if (isBiggerThanSunset && curDevice.TurnOnAtSunset)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    // The level comes from memory or 100, stored before
                                                    // the text is built.
                                                    CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    evtStack.Push(sunsetEvt);
                                                }
                                                else
                                                {
                                                    DeviceEvent sunriseEvt;
                                                    // Otherwise a turn-off at the sunrise.
                                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                    // curEvt is not a turn-on, so the remembered level
                                                    // is cleared.
                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunriseEvt);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without TurnOffAtSunrise, only a sunset turn-on is
                                            // possible.
                                            if (curDevice.TurnOnAtSunset)
                                            {
                                                DateTime sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                                // A sunset turn-on is made only when the next
                                                // turn-off lies after the sunset.
                                                bool isBiggerThanSunset = nextEvt.Date.CompareTo(sunset) > 0;

                                                if (isBiggerThanSunset == true)
                                                {
                                                    DeviceEvent sunsetEvt;
                                                    // A turn-on at the sunset, with the level stored
                                                    // before the text is built.
                                                    CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, curEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunset.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                    // curEvt is not a turn-on, so the remembered level
                                                    // is cleared after the event is made.
                                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                                    evtStack.Push(sunsetEvt);
                                                }
                                            }
                                        }
                                    }
                                    #endregion

                                    #region The next event is turn on - Make sure off events are created on in-between sunrises
                                    //Iterate and make sure we catch all sunrises
                                    else if (nextEvt.Action.ID == actionOn.ID)
                                    {
                                        if (curDevice.TurnOffAtSunrise)
                                        {
                                            // The first sunrise after the next turn-on.
                                            DateTime sunrise = SunCalcHelper.GetNextSunrise(nextEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            bool isBeforeCurrEvt = curEvt.Date.CompareTo(sunrise) <= 0;
                                            if (isBeforeCurrEvt == false)
                                            {
                                                // Runs the walk only when the event is later than
                                                // that sunrise; results go to toAdd only.
                                                GenerateCompensationEventsBetweenDeviceEvents(ref toAdd, coordinates, ref curDevice, ref curEvt, ref nextEvt, ref sunEventsCovered);
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                else
                                {
                                    //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                    DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                    DeviceEvent sunriseEvt;
                                    // With no events left, a sunrise turn-off closes the chain.
                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);

                                    // curEvt is not a turn-on, so the remembered level becomes
                                    // null.
                                    lastDimLevelWhereSchedulerTurnedOn = curEvt.Action.ID == IdConstants.DeviceActionTurnOnId ? curEvt.DimLevel : null;

                                    evtStack.Push(sunriseEvt);
                                }
                            }
                        }
                        else //The Off Event need NO adjustment
                        {
                            if (evtStack.Count > 0)
                            {
                                DeviceEvent nextEvt = (DeviceEvent)evtStack.Peek();

                                #region The next event is turn on
                                //Create in between the sun rising if and only if sunrise has the option enabled and the sunrise is before the latter generated event
                                if (nextEvt.Action.ID == actionOn.ID)
                                {
                                    //We (should) know that nothing happend in between these two events. Therefor we Theroetically dont need to add an TurnOff event. Waiting for test cases.
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        //Find the next sunrise to the current off event and add it according to the specified +/- minutes.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        // A next turn-on at or before the sunrise needs nothing.
                                        bool isAfterOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isAfterOn == false)
                                        {
                                            DateTime sunset = SunCalcHelper.GetNextSunset(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                            // When the next turn-on also comes after the sunset, a
                                            // sunset turn-on is made instead of a sunrise
                                            // turn-off.
                                            bool isBiggerThanSunset = nextEvt.Date.CompareTo(sunset) > 0;

                                            if (isBiggerThanSunset && curDevice.TurnOnAtSunset)
                                            {
                                                DeviceEvent sunsetEvt;
                                                // This sunset on is built from nextEvt, so it
                                                // takes the following event's ID and flags, not
                                                // curEvt's.
                                                CreateDeviceEventFromTemplateEvt(sunset, ref toAdd, nextEvt, curDevice, actionOn, lastDimLevelWhereSchedulerTurnedOn = GetDimLevelForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn), String.Format("Turn On {0}% at sunset - Next \"Turn Off\" is scheduled after sunrise.", GetDimLevelStringForCompensationEvent(curEvt, lastDimLevelWhereSchedulerTurnedOn)), out sunsetEvt);

                                                evtStack.Push(sunsetEvt);
                                            }
                                            else if (curDevice.TurnOffAtSunrise)
                                            {
                                                // A turn-off is made only when curEvt is more than
                                                // one minute after the sunrise found. Example:
                                                // sunrise at 06:00 with curEvt at 06:00:30 gives
                                                // nothing, while curEvt at 06:05 gives a turn-off at
                                                // 06:00.
                                                if (curEvt.Date.CompareTo(sunrise.AddMinutes(1)) > 0) //+1 minute interval
                                                {
                                                    DeviceEvent sunriseEvt;
                                                    // A turn-off at that sunrise, templated from curEvt.
                                                    CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next \"Turn Off\" is scheduled after sunrise.", out sunriseEvt);

                                                    evtStack.Push(sunriseEvt);
                                                }
                                            }
                                        }
                                    }
                                }

                                //And: Make sure the turn off event comes with the turn off event as well
                                else if (nextEvt.Action.ID == actionOff.ID)
                                {
                                    //We (should) know that nothing happend in between these two events. Therefor we Theroetically dont need to add an TurnOff event. Waiting for test cases.
                                    if (curDevice.TurnOffAtSunrise)
                                    {
                                        // The first sunrise after the event.
                                        DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);

                                        // A next turn-off at or before that sunrise needs no extra
                                        // turn-off.
                                        bool isBeforeOn = nextEvt.Date.CompareTo(sunrise) <= 0;
                                        if (isBeforeOn == false)
                                        {
                                            DeviceEvent sunriseEvt;
                                            // A turn-off at the sunrise, placed before the later
                                            // turn-off.
                                            CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off at sunrise - Next event is \"Turn On\" is scheduled after sunrise.", out sunriseEvt);

                                            evtStack.Push(sunriseEvt);
                                        }
                                    }
                                }

                                #endregion
                            }
                            else
                            {
                                //Create a "Turn off" since this is the last event in the queue and if this event is auto generated (by the cal engine), add it as well.
                                DateTime sunrise = SunCalcHelper.GetNextSunrise(curEvt.Date, coordinates, ref sunEventsCovered, curDevice.SunriseOffset.HasValue ? (int)curDevice.SunriseOffset : 0, curDevice.SunsetOffset.HasValue ? (int)curDevice.SunsetOffset : 0);
                                DeviceEvent sunriseEvt;
                                // With no events left, a sunrise turn-off closes the chain; the
                                // remembered level is not changed.
                                CreateDeviceEventFromTemplateEvt(sunrise, ref toAdd, curEvt, curDevice, actionOff, lastDimLevelWhereSchedulerTurnedOn, "Turn Off - No more events in stack. Last event was turning on the event when the sun rises.", out sunriseEvt);
                                evtStack.Push(sunriseEvt);
                            }

                        }
                    }
                }

                #region Append generated events to the original list
                // Appended after the walk, so the generated events sit unsorted at the end of the
                // caller's list.
                if (toAdd.Count > 0)
                    events.AddRange(toAdd);
                #endregion
            }
        }

        #endregion
        
    }
}
