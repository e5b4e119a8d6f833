/*
 * Keeps one in-memory schedule of device state changes for the whole process, keyed by device id,
 * with each device mapped to a list of TimelineEntry that the insert routine keeps in ascending
 * date order. Events come in through the AddToTimeline overloads; an event with several rule-bound
 * generators is first split into one entry per generator. The current-state query copies the
 * entries dated before now onto a stack, newest on top, and a recursive walk pops them one at a
 * time. The walk keeps a shared list of popped entries, and the override and generator-matching
 * checks consult that list. An entry whose generators all carry rule sets counts only while one of
 * those rule sets is fulfilled, and several fallbacks yield Off when no entry decides the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Common.Entities;
using WelreRel.Common.EntityMapping;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using System.Linq;
using WelreRel.Server.DataAccess;

namespace WelreRel.Server.BusinessAccess.Invocation.Helpers
{
  using System.Globalization;

  public static class TimelineHelper
  {
    public static void ClearTimeline()
    {
      // Removes every device key, so Count becomes 0 and ContainsDeviceWithId is false for every
      // id.
      Timeline.Clear();
    }

    public static bool ContainsDeviceWithId(int deviceId)
    {
      // The Hashtable indexer yields null for an absent key, so this is true only when a list is
      // stored for the id; a stored empty list still counts.
      return Timeline[deviceId] != null;
    }

    /// <summary>
    /// Returns the earliest entry date across all devices that is strictly after laterThan, or null
    /// if there is none. Example: device 1 at 9:00 and 11:00, device 2 at 10:00, laterThan 9:00
    /// gives 10:00.
    /// </summary>
    public static DateTime? GetNextEventInTimeline(DateTime laterThan)
    {
      // DateTime.MaxValue marks "nothing found"; an entry dated exactly MaxValue can never pass
      // the "< evt" test and is never reported.
      DateTime evt = DateTime.MaxValue;

      foreach (object key in Timeline.Keys)
      {
        if (key != null && Timeline.ContainsKey(key))
        {
          // The Where filter is lazy and reads evt for each element, so it already narrows against
          // the minimum found so far; the explicit cast throws if a stored value is not a
          // List<TimelineEntry>.
          foreach (TimelineEntry entry in ((List<TimelineEntry>)Timeline[key]).Where(entry => entry.Date > laterThan && entry.Date < evt))
          {
            if (entry != null && entry.Date < evt)
              evt = entry.Date;
          }
        }
      }

      if (evt.Equals(DateTime.MaxValue))
        return null;

      return evt;
    }

    public static DateTime? GetFirstEntryByDeviceId(int deviceId)
    {
      // The lists are kept date-sorted, so index 0 holds the earliest date; the result is null
      // when the device is absent or its list is empty.
      if (!ContainsDeviceWithId(deviceId))
        return null;

      List<TimelineEntry> list = (List<TimelineEntry>)Timeline[deviceId];

      if (list.Count > 0)
        return list[0].Date;

      return null;
    }

    /// <summary>
    /// Returns the last entry strictly before date, but only when a later-or-equal entry follows
    /// it. Example: entries at 10:00, 11:00 and 12:00 with date 11:30 give the 11:00 entry. Date
    /// 9:00 gives null because there is no earlier entry. Date 13:00 also gives null because the
    /// loop ends without reaching an entry at or after date. DimLevel is not copied into the
    /// result.
    /// </summary>
    public static DeviceStateContainer? GetDeviceStateContainerByDeviceIdAndDate(int deviceId, DateTime date)
    {
      List<TimelineEntry> list = Timeline[deviceId] as List<TimelineEntry>;
      TimelineEntry possibleEntry = null;


      // For a device with no stored list, the as-cast yields null, and this method throws rather
      // than returning null.
      if (list == null)
        throw new NullReferenceException("Timeline contained a null entry or an entry that was not of the correct type.");

      for (int i = 0; i < list.Count; i++)
      {
        if (list[i].Date.CompareTo(date) >= 0)
        {
          if (possibleEntry == null)
            return null;

          return new DeviceStateContainer { GeneratedBy = possibleEntry.Generators, State = possibleEntry.State, Forced = possibleEntry.Forced, Metadata = ActionMetadata.Timeline };
        }
        
        possibleEntry = list[i];
      }
      
      return null;
    }

    /// <summary>
    /// Works out the state the device should be in right now. The evaluation uses DateTime.Now both
    /// as the stack cut-off and for rule evaluation; date appears only in the log messages. The
    /// device must have a stored list, because a missing one leaves deviceTimeline null and the
    /// Count access below throws.
    /// </summary>
    public static DeviceStateContainer? GetCurrentlyValidDeviceStateContainerByDeviceIdAndDate(int deviceId, DateTime date)
    {
      List<TimelineEntry> deviceTimeline = Timeline[deviceId] as List<TimelineEntry>;

      // Both flags cover the whole list, future entries included, and are passed unchanged through
      // every recursive step.
      bool eventsInTimelineMayNeverBeTriggered = EventsInTimelineMayNeverBeTriggered(ref deviceTimeline);
      bool timelineContainsEntityRuleSets = TimelineContainsEntriesWithEntityRuleSets(ref deviceTimeline);

      // Rule sets in this call are all evaluated against this one instant.
      DateTime reference = DateTime.Now;

      Stack<TimelineEntry> timeLineAsStack = GetTimelineAsStack(ref deviceTimeline);

      // Holds every entry examined so far, newest first; each later pop is checked against it for
      // generator and dim-level conflicts.
      List<TimelineEntry> entriesPoppedFromStack = new List<TimelineEntry>(deviceTimeline.Count);

      if (DebugHelper.IsInExtendedDebugDeviceIdMode(deviceId))
      {
        if (LogHelper.DebugLogging)
          LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Fetching currently valid device state by device and date for device {0} and date {1}.\nTimeline starts at {2} and ends at {3}.", deviceId, date, deviceTimeline.Count > 0 ? deviceTimeline[0].Date.ToString(CultureInfo.CurrentCulture) : "N/A", deviceTimeline.Count > 0 ? deviceTimeline[deviceTimeline.Count - 1].Date.ToString(CultureInfo.CurrentCulture) : "N/A"));
      }
      // An empty stack means no entry is dated before now (the list is empty or holds only future
      // entries), and the device is reported Off.
      if (timeLineAsStack.Count == 0)
      {
        var returnValue = new DeviceStateContainer { DimLevel = null, Forced = false, GeneratedBy = new List<EntityMetadataContainer>(), State = new DeviceState { ID = IdConstants.DeviceStateOffId, IsLightweight = true }, Metadata = ActionMetadata.Timeline };

        if (VerboseLogging)
        {
          LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Device with id {0} has no timeline stack.", deviceId));
        }

        return returnValue;
      }

      // A null result is logged as an error below and then returned as is.
      DeviceStateContainer? possibleStateContainer = GetCurrentlyValidDeviceStateContainerByDeviceIdAndDate(ref timeLineAsStack, ref entriesPoppedFromStack, ref eventsInTimelineMayNeverBeTriggered, ref timelineContainsEntityRuleSets, reference);

      if (!possibleStateContainer.HasValue)
      {
        try
        {
          // The device lookup only makes the log line readable; if the lookup or the string
          // building throws, the catch logs by id instead.
          Device device = WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDeviceById(deviceId);

          LogHelper.Logger.LogError("BusinessAccess - Invocation", string.Format("{0} failed calculation when determining expected state for {1} by using internal timeline.{2}Timeline starts at {3} and ends at {4}.", LogHelper.BuildDeviceString(device), date, Environment.NewLine, deviceTimeline.Count > 0 ? deviceTimeline[0].Date.ToString(CultureInfo.CurrentCulture) : "N/A", deviceTimeline.Count > 0 ? deviceTimeline[deviceTimeline.Count - 1].Date.ToString(CultureInfo.CurrentCulture) : "N/A"));
        }
        catch 
        {
          LogHelper.Logger.LogError("BusinessAccess - Invocation", string.Format("Device with id {0} failed calculation when determining expected state for {1} by using internal timeline.{2}Timeline starts at {3} and ends at {4}.", deviceId, date, Environment.NewLine, deviceTimeline.Count > 0 ? deviceTimeline[0].Date.ToString(CultureInfo.CurrentCulture) : "N/A", deviceTimeline.Count > 0 ? deviceTimeline[deviceTimeline.Count - 1].Date.ToString(CultureInfo.CurrentCulture) : "N/A"));
        }

      }

      return possibleStateContainer;
    }

    public static DeviceState GetDeviceStateByDeviceIdAndDate(int deviceId, DateTime date)
    {
      // Unwraps the state from GetDeviceStateContainerByDeviceIdAndDate, so this method has the
      // same null cases and the same exception for an unknown device.
      DeviceStateContainer? deviceStateContainer = GetDeviceStateContainerByDeviceIdAndDate(deviceId, date);

      if (deviceStateContainer.HasValue && deviceStateContainer.Value.State != null)
        return deviceStateContainer.Value.State;

      return null;
    }

    public static void AddToTimeline(DeviceEvent evt)
    {
      // Each device targeted by the event receives the same entries.
      for (int i = 0; i < evt.Devices.Count; i++)
      {
        // A device with no list gets a new one, which is why the list is written back into the
        // Hashtable at the end of the iteration.
        List<TimelineEntry> list = Timeline[evt.Devices[i].ID] as List<TimelineEntry> ?? new List<TimelineEntry>();

        // With two or more rule-bound generators, the event is split so that each generator's
        // rules are judged on an entry of its own.
        if (NecessaryToSplitDeviceEventByGenerator(evt))
        {
          IEnumerable<DeviceEvent> events = SplitDeviceEventsByGenerator(evt, true);

          foreach (DeviceEvent splittedDeviceEvent in events)
          {
            InsertAtRightPositionInTimeline(ref list, splittedDeviceEvent.Date, splittedDeviceEvent.Action.ResultingState, splittedDeviceEvent.DimLevel, splittedDeviceEvent.Forced, splittedDeviceEvent.GeneratedBy);
          }
        }
        else
        {
          InsertAtRightPositionInTimeline(ref list, evt.Date, evt.Action.ResultingState, evt.DimLevel, evt.Forced, evt.GeneratedBy);
        }

        Timeline[evt.Devices[i].ID] = list;
      }
    }

    /// <summary>
    /// True only when at least two generators carry rule sets; one rule-bound generator stays whole
    /// however many rule-free ones sit beside it. Example: A with 2 sets, B with none and C with 1
    /// give a count of 2, so true.
    /// </summary>
    private static bool NecessaryToSplitDeviceEventByGenerator(DeviceEvent evt)
    {
      if (evt.GeneratedBy.Count == 0)
        return false;

      int genWithEntityRuleSetsCount = 0;

      foreach (EntityMetadataContainer genCont in evt.GeneratedBy)
      {
        if (genCont.EntityRuleSets.Count > 0)
          genWithEntityRuleSetsCount++;
      }

      if (genWithEntityRuleSetsCount > 1)
        return true;

      return false;
    }

    /// <summary>
    /// Produces one event per generator, each carrying only that generator. With assignNewTime,
    /// each copy is shifted by its index in milliseconds, so a 10:00:00.000 event with three
    /// generators yields .000, .001 and .002. The copies therefore get distinct dates and keep
    /// generator order in the sorted list.
    /// </summary>
    private static IEnumerable<DeviceEvent> SplitDeviceEventsByGenerator(DeviceEvent evt, bool assignNewTime)
    {
      List<DeviceEvent> evts = new List<DeviceEvent>(evt.GeneratedBy.Count);
      int increment = 0;

      foreach (EntityMetadataContainer container in evt.GeneratedBy)
      {
        // ControlledByRule marks the copies whose generator has rule sets; rule-free generators
        // also get an entry of their own.
        DeviceEvent retEvt = new DeviceEvent(evt) { ControlledByRule = container.EntityRuleSets != null && container.EntityRuleSets.Count > 0, GeneratedBy = new List<EntityMetadataContainer> { container } };
        
        if (assignNewTime) 
          retEvt.Date = retEvt.Date.AddMilliseconds(increment++);

        evts.Add(retEvt);
      }

      return evts;
    }

    public static void AddToTimeline(int deviceId, DateTime evtDate, DeviceStateContainer deviceStateContainer)
    {
      // Inserts one entry built from an already computed container, without the generator
      // splitting applied to DeviceEvents.
      List<TimelineEntry> deviceTimeline = Timeline[deviceId] as List<TimelineEntry> ?? new List<TimelineEntry>();
      InsertAtRightPositionInTimeline(ref deviceTimeline, evtDate, deviceStateContainer.State, deviceStateContainer.DimLevel, deviceStateContainer.Forced, deviceStateContainer.GeneratedBy);

      Timeline[deviceId] = deviceTimeline;
    }

    public static List<int> GetDeviceIdsInTimeline()
    {
      List<int> ids = new List<int>();

      // All writers shown store keys as boxed ints, so the unboxing cast holds; the order follows
      // Hashtable enumeration and is not sorted.
      foreach (object key in Timeline.Keys)
      {
        if (key != null)
        {
          int id = (int)key;
          ids.Add(id);
        }
      }

      return ids;
    }

    public static List<TimelineEntry> GetEntriesByDeviceId(int deviceId)
    {
      // Returns the stored list itself rather than a copy, so a caller that modifies it changes
      // the timeline; an unknown id yields a new empty list that is not stored.
      List<TimelineEntry> deviceTimeline = Timeline[deviceId] as List<TimelineEntry>;

      if (deviceTimeline == null)
        return new List<TimelineEntry>();

      return deviceTimeline;
    }

    /// <summary>
    /// Turns on the detailed debug messages written during state evaluation.
    /// </summary>
    public static bool VerboseLogging { get; set; }

    // Properties
    public static int Count
    {
      get
      {
        // This is the number of devices with a stored list, not the number of entries.
        return Timeline.Count;
      }
    }

    // Methods

    #region Private Methods

    private static bool EventsInTimelineMayNeverBeTriggered(ref List<TimelineEntry> deviceTimeline)
    {
      // True when the list is empty or every entry has at least one rule set among its generators;
      // a single entry without rule sets makes it false.
      if (deviceTimeline.Count == 0)
        return true;

      for (int j = 0; j < deviceTimeline.Count; j++)
      {
        if (deviceTimeline[j].GetFlattenedEntityRuleSets().Count == 0)
          return false;
      }

      return true;
    }

    private static bool TimelineContainsEntriesWithEntityRuleSets(ref List<TimelineEntry> deviceTimeline)
    {
      // True when any entry has a rule set; the walk skips the override search entirely when this
      // is false.
      if (deviceTimeline.Count == 0)
        return false;

      for (int j = 0; j < deviceTimeline.Count; j++)
      {
        if (deviceTimeline[j].GetFlattenedEntityRuleSets().Count > 0)
          return true;
      }

      return false;
    }

    private static Stack<TimelineEntry> GetTimelineAsStack(ref List<TimelineEntry> deviceTimeline)
    {
      // Copies the leading entries dated before now into a stack. Stack's constructor pushes the
      // array in order, so the newest past entry is popped first. Example: entries at 8:00, 9:00,
      // 10:00 and 12:00 with now at 11:00 give j = 3 and pops of 10:00, 9:00, then 8:00.
      int j = 0;

      // Because the list is date-sorted, the scan stops at the first entry not before now.
      while (j < deviceTimeline.Count && deviceTimeline[j].Date.CompareTo(DateTime.Now) < 0)
      {
        j++;
      }

      if (j != 0)
      {
        TimelineEntry[] entryArray = new TimelineEntry[j];

        deviceTimeline.CopyTo(0, entryArray, 0, j);

        return new Stack<TimelineEntry>(entryArray);
      }

      return new Stack<TimelineEntry>(0);
    }

    /// <summary>
    /// Each call pops the newest remaining past entry and then does one of three things. It lets
    /// that entry decide the state, recurses to the next older entry, or, once the stack is
    /// exhausted, falls back to Off or to the standalone rule-bound check. Recursion depth is at
    /// most the number of past entries.
    /// </summary>
    private static DeviceStateContainer? GetCurrentlyValidDeviceStateContainerByDeviceIdAndDate(ref Stack<TimelineEntry> entryStack, ref List<TimelineEntry> entriesPoppedFromStack, ref bool eventsInTimelineMayNeverBeTriggered, ref bool timelineContainsEntityRuleSets, DateTime reference)
    {
      if (entryStack.Count > 0)
      {
        TimelineEntry curEntry = entryStack.Pop();

        // Evaluated before curEntry joins the popped list, so it is compared only with the newer
        // entries already examined.
        bool timeLineEntryMightControlCurrentState = TimeLineEntryMightControlCurrentState(ref entriesPoppedFromStack, ref curEntry);

        entriesPoppedFromStack.Add(curEntry);

        // Rule sets are evaluated for every popped entry, even one already ruled out by the check
        // above.
        bool timeLineEntryContainsStateThatIsValid = TimeLineEntryContainsStateThatIsValid(curEntry, reference);

        if (VerboseLogging)
        {
          if (curEntry != null && curEntry.DimLevel != null && curEntry.DimLevel > 0 && curEntry.DimLevel < 100)
            LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Timeline entry with date {0}, state {1} and dim level {2} is considered valid.", curEntry.Date, curEntry.State.ID, curEntry.DimLevel.Value.ToString(CultureInfo.CurrentCulture)));
          else if (curEntry != null)
            LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Timeline entry with date {0} and state {1}.", curEntry.Date, curEntry.State));
          else
            LogHelper.Logger.LogDebug("BusinessAccess - Invocation", "CurEntry is null (1).");
        }

        // An entry decides the state only when it passes the generator check and is valid at the
        // reference time.
        if (timeLineEntryMightControlCurrentState && timeLineEntryContainsStateThatIsValid)
        {
          if (curEntry == null)
            throw new NullReferenceException("CurEntry is null");

          TimelineEntry overridingEntry = null;

          // A Forced entry is never overridden, and the search is skipped when no entry in the
          // device's list has rule sets.
          if (!curEntry.Forced && timelineContainsEntityRuleSets)
            overridingEntry = GetTimeLineEntryOverridingSpecifiedEntry(ref curEntry, ref entryStack, ref entriesPoppedFromStack, reference);

          if (overridingEntry == null)
          {
            if (VerboseLogging)
            {
              if (curEntry != null)
                LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Timeline entry with date {0} is signalizing that state should be set to {1}.", curEntry.Date, curEntry.State.ID));
              else
                LogHelper.Logger.LogDebug("BusinessAccess - Invocation", "CurEntry is null (2).");
            }

            if (curEntry == null) throw new NullReferenceException("CurEntry is null.");

            return new DeviceStateContainer { GeneratedBy = curEntry.Generators, State = curEntry.State, Forced = curEntry.Forced, DimLevel = curEntry.DimLevel, Metadata = ActionMetadata.Timeline };
          }
          else
          {
            if (VerboseLogging)
            {
              LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Timeline entry with date {0} is signalizing that state should be set to {1}.", overridingEntry.Date, overridingEntry.State.ID));
            }
            
            return new DeviceStateContainer { GeneratedBy = overridingEntry.Generators, State = overridingEntry.State, Forced = overridingEntry.Forced, DimLevel = overridingEntry.DimLevel, Metadata = ActionMetadata.Timeline };
          }
        }
        else if (entryStack.Count > 0)
        {
          // This entry does not decide, so the walk moves on to the next older one.
          return GetCurrentlyValidDeviceStateContainerByDeviceIdAndDate(ref entryStack, ref entriesPoppedFromStack, ref eventsInTimelineMayNeverBeTriggered, ref timelineContainsEntityRuleSets, reference);
        }
        else if (eventsInTimelineMayNeverBeTriggered)
        {
          if (VerboseLogging)
          {
            LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Events in timeline may never be triggered. Signalizing state to {0}.", "Off"));
          }
          
          // Every entry in the whole list is rule-bound and none decided, so the state falls back
          // to Off.
          return new DeviceStateContainer { GeneratedBy = new List<EntityMetadataContainer>(0), State = OffState, Forced = false, Metadata = ActionMetadata.Timeline };
        }
        else
        {
          // Reached when the oldest past entry did not decide and not every timeline entry is
          // rule-bound. If all examined entries are rule-bound, the rule-free ones lie in the
          // future and the state is Off.
          int entriesPoppedFromStackWithGeneratorsWithEntityRuleSetCount = entriesPoppedFromStack.Count(evt => evt.HasGeneratorsWithEntityRuleSets());

          if (entriesPoppedFromStack.Count == entriesPoppedFromStackWithGeneratorsWithEntityRuleSetCount)
          {
            if (VerboseLogging)
            {
              LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Events popped from stack equals entries popped with rules. Signalizing state to {0}.", "Off"));
            }

            return new DeviceStateContainer { GeneratedBy = new List<EntityMetadataContainer>(0), State = OffState, Forced = false, Metadata = ActionMetadata.Timeline };
          }
          else
          {
            // At least one examined entry is rule-free yet none decided, so the rule-bound On
            // entries are checked on their own.
            DeviceStateContainer? dep = GetStandaloneRuleBoundEvent(entriesPoppedFromStack, reference);
            
            if (dep.HasValue)
            {
              if (VerboseLogging)
              {
                LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("A standalone rule bound event is controlling the state, setting it to {0}.", dep.Value.State.ID));
              }

              return dep;
            }
            else
            {
              LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Failed to evaluate expected state when state depended on rule sets. End of timeline."));
              return null;
            }
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Among the examined rule-bound entries, returns On when a valid On entry has a generator that
    /// no valid Off entry also lists, and Off otherwise. Matching uses List.Contains, so it relies
    /// on EntityMetadataContainer's equality. Example: a valid On and a valid Off from generator G
    /// give Off; a valid On from G with no Off from G gives On. The result carries no dim level.
    /// </summary>
    private static DeviceStateContainer? GetStandaloneRuleBoundEvent(IEnumerable<TimelineEntry> entriesPoppedFromStack, DateTime reference)
    {
      List<TimelineEntry> entriesWithRules = entriesPoppedFromStack.Where(evt => evt.HasGeneratorsWithEntityRuleSets()).ToList();

      List<TimelineEntry> onEvents = entriesWithRules.Where(evt => evt.State.ID == OnState.ID && TimeLineEntryContainsStateThatIsValid(evt, reference)).ToList();

      // Without a valid rule-bound On entry the result is Off, and the Off entries are never
      // looked at.
      if (!onEvents.Any())
      {
        return new DeviceStateContainer { GeneratedBy = new List<EntityMetadataContainer>(0), State = OffState, Forced = false, Metadata = ActionMetadata.Timeline };
      }

      IEnumerator<TimelineEntry> onEventEnumerator = onEvents.GetEnumerator();
      List<TimelineEntry> offEvents = entriesWithRules.Where(evt => evt.State.ID == OffState.ID && TimeLineEntryContainsStateThatIsValid(evt, reference)).ToList();

      // Entries are tried in popped order, newest first, and the first that qualifies wins.
      while (onEventEnumerator.MoveNext())
      {
        if (onEventEnumerator.Current != null)
        {
          foreach (EntityMetadataContainer generators in onEventEnumerator.Current.Generators)
          {
            if (!offEvents.Any(evt => evt.Generators.Contains(generators))) // No off event from the same generator.
              return new DeviceStateContainer { GeneratedBy = onEventEnumerator.Current.Generators, State = OnState, Forced = false, Metadata = ActionMetadata.Timeline };
          }
        }
      }

      return new DeviceStateContainer { GeneratedBy = new List<EntityMetadataContainer>(0), State = OffState, Forced = false, Metadata = ActionMetadata.Timeline };
    }
    
    // Warning: Quite complex method.
    private static TimelineEntry GetTimeLineEntryOverridingSpecifiedEntry(ref TimelineEntry entryToFindOverrideFor, ref Stack<TimelineEntry> entryStack, ref List<TimelineEntry> entriesPoppedFromStack, DateTime reference)
    {
      // Searches the older entries still on the stack for one that takes precedence over the entry
      // chosen to decide the state; null keeps that entry. An empty stack leaves nothing older to
      // consider.
      if (entryStack.Count == 0)
        return null;

      // For a non-Off entry, the first phase runs only when no older On entry has an explicit dim
      // level different from this one, with a missing dim level read as 100. Otherwise control
      // falls through to the popping loop below.
      if (entryToFindOverrideFor.State.ID != OffState.ID)
      {
        int curEntryDimLevel = entryToFindOverrideFor.DimLevel ?? 100;
        
        // Condition:
        // - Entries on stack may not contain an "OnState"-entry with another dim level than entryToFindOverrideFor

        bool entryStackContainsOnEntryWithOtherDimLevel = entryStack.Any(searchingFor => searchingFor.State.ID == OnState.ID && searchingFor.DimLevel != null && searchingFor.DimLevel != curEntryDimLevel);

        if (!entryStackContainsOnEntryWithOtherDimLevel)
        {
          // Only a rule-free entry can be overridden in this phase; a rule-bound entry returns
          // null at once.
          if (!entryToFindOverrideFor.HasGeneratorsWithEntityRuleSets())
          {
            DateTime entryDate = entryToFindOverrideFor.Date;
            int stateId = entryToFindOverrideFor.State.ID;
            int? dimLvl = entryToFindOverrideFor.DimLevel;

            // Where reads the stack without popping. A candidate must have the exact same date and
            // state, a different dim level (null versus a value counts as different), a rule-bound
            // generator, and a rule set fulfilled now.
            List<TimelineEntry> filteredEntryStack = entryStack.Where(ruleEntry =>
           {
             return ruleEntry.Date.Equals(entryDate) && ruleEntry.DimLevel != dimLvl && ruleEntry.State.ID == stateId && ruleEntry.HasGeneratorsWithEntityRuleSets() && TimeLineEntryContainsStateThatIsValid(ruleEntry, reference);
           }).ToList();

            if (filteredEntryStack.Count > 0)
            {
              // A null-dim candidate is picked first; otherwise the highest dim level wins.
              // Example: candidates at 30, 80 and null give the null one; candidates at 30 and 80
              // give 80.
              IOrderedEnumerable<TimelineEntry> entriesSortedByDimLevel = filteredEntryStack.OrderByDescending(ruleEntry => ruleEntry.DimLevel);

              List<TimelineEntry> possibleOverridingEntries = entriesSortedByDimLevel.ToList();

              if (possibleOverridingEntries.Count > 0)
              {
                TimelineEntry newMatchingEntry = possibleOverridingEntries.Where(e => e.DimLevel == null).FirstOrDefault();

                if (newMatchingEntry != null)
                  return newMatchingEntry;

                return possibleOverridingEntries[0];
              }
            }

            return null;
          }

          return null;
        }
      }

      // Reached for an Off entry, and for an On entry when an older On entry has a different
      // explicit dim level. This loop pops from the caller's stack and adds each examined entry to
      // the shared popped list.
      bool isOffEvent = entryToFindOverrideFor.State.ID == OffState.ID;
      bool isNotOffEvent = !isOffEvent;

      while (entryStack.Count > 0)
      {
        TimelineEntry possibleOverridingEntry = entryStack.Pop();

        bool possibleOverridingEntryIsOff = possibleOverridingEntry.State.ID == OffState.ID;
        bool possibleOverridingEntryIsNotOff = !possibleOverridingEntryIsOff;

        // Both halves of the condition require the candidate to be non-Off, so an Off candidate
        // always takes the else branch, whatever the entry's own state.
        if (isOffEvent && possibleOverridingEntryIsNotOff || isNotOffEvent && possibleOverridingEntryIsNotOff)
        {
          // An older non-Off entry that shares a rule set with the entry ends the search, and the
          // entry stands.
          if (TimeLineEntriesAreGeneratedBySameEntityRuleSets(ref entryToFindOverrideFor, ref possibleOverridingEntry))
            return null;

          // A candidate without rule sets is never an override; it is recorded as popped and the
          // loop moves to the next older entry.
          if (possibleOverridingEntry.GetFlattenedEntityRuleSets().Count > 0)
          {
            // The candidate must not be blocked by a newer examined entry, and one of its rule
            // sets must be fulfilled at the reference time.
            if (MayOverrideEntriesPoppedFromStack(ref entriesPoppedFromStack, ref possibleOverridingEntry))
            {
              if (TimeLineEntryContainsStateThatIsValid(possibleOverridingEntry, reference))
              {
                return possibleOverridingEntry;
              }
            }
          }
        }
        else
        {
          // Edge-case: entries exist with same date and time, possibly generated by the same entity but by a diffrent rule.

          if (AlreadyPoppedEntriesForWithSameGeneratingEntity(ref entriesPoppedFromStack, ref possibleOverridingEntry))
          {
            // An older Off entry whose generating entity already appeared among the examined
            // entries stops the search and keeps the chosen entry.
            return null;
          }
        }

        // Because candidates that lost are also added here, every later candidate is checked
        // against them too.
        entriesPoppedFromStack.Add(possibleOverridingEntry);
      }

      return null;
    }

    /// <summary>
    /// Checks whether any entry popped from the stack was generated by the same entity as the "curEntry".
    /// </summary>
    private static bool AlreadyPoppedEntriesForWithSameGeneratingEntity(ref List<TimelineEntry> entriesPoppedFromStack, ref TimelineEntry curEntry)
    {
      // A match needs both EntityTypeName (case-sensitive string equality) and EntityId to agree;
      // one matching pair across the two generator lists is enough, and an empty list on either
      // side gives false.
      for (int i = 0; i < entriesPoppedFromStack.Count; i++)
      {
        TimelineEntry currentEntry = entriesPoppedFromStack[i];

        for (int g = 0; g < currentEntry.Generators.Count; g++)
        {
          string currentEntryGenType = currentEntry.Generators[g].EntityTypeName;
          int currentEntryGenId = currentEntry.Generators[g].EntityId;

          for (int j = 0; j < curEntry.Generators.Count; j++)
          {
            string curEntryGenType = curEntry.Generators[j].EntityTypeName;
            int curEntryGenId = curEntry.Generators[j].EntityId;

            if (curEntryGenType.Equals(currentEntryGenType) && curEntryGenId == currentEntryGenId)
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Checks whether the specified entry may override the entries already popped from the stack.
    /// </summary>
    private static bool MayOverrideEntriesPoppedFromStack(ref List<TimelineEntry> entriesPoppedFromStack, ref TimelineEntry curEntry)
    {
      bool mayOverride = true;

      // For each generator of each examined entry, counts how many of curEntry's generators match
      // it by type name and id, and how many do not.
      for (int i = 0; i < entriesPoppedFromStack.Count; i++)
      {
        TimelineEntry toCheck = entriesPoppedFromStack[i];

        for (int j = 0; j < toCheck.Generators.Count; j++)
        {
          int equalCount = 0;
          int uneqCount = 0;

          string generatedByTypeName = toCheck.Generators[j].EntityTypeName;
          int generatedById = toCheck.Generators[j].EntityId;

          for (int x = 0; x < curEntry.Generators.Count; x++)
          {
            string utypeName = curEntry.Generators[x].EntityTypeName;
            int uid = curEntry.Generators[x].EntityId;

            if (utypeName.Equals(generatedByTypeName) && uid == generatedById)
              equalCount++;
            else
              uneqCount++;
          }

          // When curEntry has any generator unlike this one, only the dim-level rule applies and
          // the equality count is skipped. The same-generator block below runs only when every
          // generator of curEntry matches. Example: curEntry [A, B] against A gives equal 1 and
          // uneq 1, so only the dim-level check runs. curEntry [A] against A gives uneq 0 and
          // returns false.
          if (uneqCount > 0 && mayOverride)
          {
            // A newer On entry blocks an older On candidate when its dim level is at least the
            // candidate's; Take(i) limits the same-entity check to entries examined before
            // toCheck.
            if (toCheck.State.ID == curEntry.State.ID && toCheck.State.ID == OnState.ID && OverrideInfoByDimLevel(toCheck, curEntry, entriesPoppedFromStack.Take(i)))
              return false;
            
            continue;
          }
            
          if (equalCount > 0)
          {
            return false;
          }
        }

      }

      return mayOverride;
    }

    /// <summary>
    /// True when the newer On entry keeps priority: its dim level, with null read as 100, is at
    /// least the other entry's, and no earlier examined entry shares a generating entity with it.
    /// Example: 80 against 50 gives true, null against 100 gives true, and 40 against null gives
    /// false. Both entries must be On or an ArgumentException is thrown.
    /// </summary>
    private static bool OverrideInfoByDimLevel(TimelineEntry overrideCandidate, TimelineEntry possibleOverridden, IEnumerable<TimelineEntry> poppedFromStack)
    {
      if (overrideCandidate.State.ID != OnState.ID)
        throw new ArgumentException(@"Override candidate must be of type ""OnState""");

      if (possibleOverridden.State.ID != OnState.ID)
        throw new ArgumentException(@"PossibleOverriden must be of type ""OnState""");

      int overrideCandidateDimLevel = overrideCandidate.DimLevel ?? 100;
      int overriddenDimLevel = possibleOverridden.DimLevel ?? 100;

      List<TimelineEntry> altered = poppedFromStack.ToList();

      // ToList supplies the list that the ref parameter needs; an even newer examined entry from
      // the same entity cancels this candidate's priority.
      if (AlreadyPoppedEntriesForWithSameGeneratingEntity(ref altered, ref overrideCandidate))
        return false;
      
      return overrideCandidateDimLevel >= overriddenDimLevel;
    }

    /// <summary>
    /// Returns a value indicating whether this entry and the specified entry are generated by *at least* one same ruleset.
    /// </summary>
    private static bool TimeLineEntriesAreGeneratedBySameEntityRuleSets(ref TimelineEntry entry1, ref TimelineEntry entry2)
    {
      // True when the two entries share at least one rule set ID; if either entry has no
      // generators, the result is false.
      int e1GenCnt = entry1.Generators.Count;
      int e2GenCnt = entry2.Generators.Count;

      if (e1GenCnt == 0 && e2GenCnt == 0 || e1GenCnt > 0 && e2GenCnt == 0 || e1GenCnt == 0 && e2GenCnt > 0)
      {
        return false;
      }

      // An Off entry that mixes rule-bound and rule-free generators is not tied to a purely
      // rule-bound On entry, even when they share a rule set ID.
      if (entry1.State.ID == OffState.ID && entry2.State.ID == OnState.ID)
      {
        bool entry1HasNoRules = entry1.Generators.Where(entry => entry.EntityRuleSets.Count == 0).Any();
        bool entry1HasRules = entry1.Generators.Where(entry => entry.EntityRuleSets.Count > 0).Any();
        bool entry2HasRules = entry2.Generators.Where(entry => entry.EntityRuleSets.Count > 0).Any();
        bool entry2HasNoRules = entry2.Generators.Where(entry => entry.EntityRuleSets.Count == 0).Any();

        if (entry1HasRules && entry1HasNoRules && (entry2HasRules && !entry2HasNoRules))
        {
          return false;
        }
      }

      List<EntityRuleSet> flattened1 = entry1.GetFlattenedEntityRuleSets();
      List<EntityRuleSet> flattened2 = entry2.GetFlattenedEntityRuleSets();

      // Rule sets are matched by ID, so distinct objects with the same ID count as one rule set.
      for (int ersIdx = 0; ersIdx < flattened1.Count; ersIdx++)
      {
        EntityRuleSet matchingRuleSet = flattened2.Where(entry => entry.ID == flattened1[ersIdx].ID).FirstOrDefault();

        if (matchingRuleSet != null)
          return true;
      }

      return false;
    }

    private static bool TimeLineEntryMightControlCurrentState(ref List<TimelineEntry> entriesPoppedFromStack, ref TimelineEntry entry)
    {
      // The newest entry may always decide; after that, an entry whose generating entity already
      // appeared in a newer examined entry may not.
      int withoutRuleSetsCounter = 0;
      int withRuleSetsCounter = 0;
      int curEntryState = entry.State.ID;

      if (entriesPoppedFromStack.Count == 0)
        return true;

      bool alreadyPoppedEntryForWithSameGenEntity = AlreadyPoppedEntriesForWithSameGeneratingEntity(ref entriesPoppedFromStack, ref entry);

      if (alreadyPoppedEntryForWithSameGenEntity)
      {
        return false;
      }

      for (int j = 0; j < entry.Generators.Count; j++)
      {
        if (entry.Generators[j].EntityRuleSets.Count > 0)
          withRuleSetsCounter++;
        else
          withoutRuleSetsCounter++;
      }

      // An entry with no rule-bound generators returns true, and so does a non-Off entry with any
      // rule-bound one. An Off entry returns true only if it also has a rule-free generator. So
      // only an Off entry whose generators are all rule-bound gets false, and an entry with no
      // generators counts as rule-free.
      if (withRuleSetsCounter == 0)
        return true;

      // DeviceStateOffId is the id of OffState. Off entries, and On entries that have at least one
      // rule-free generator, may control the state. An On entry whose generators are all
      // rule-bound may not.
      if (curEntryState != IdConstants.DeviceStateOffId && withRuleSetsCounter > 0)
        return true;

      if (curEntryState == IdConstants.DeviceStateOffId && (withRuleSetsCounter == 0 || withoutRuleSetsCounter > 0))
      {
        return true;
      }

      return false;
    }

    private static bool TimeLineEntryContainsStateThatIsValid(TimelineEntry entry, DateTime reference)
    {
      // An entry is valid when any generator is rule-free, when it has no rule sets at all, or
      // when any of its rule sets is fulfilled at reference. Only an entry whose generators are
      // all rule-bound, with none fulfilled, is invalid; an entry with zero generators is valid.
      int numWithoutRuleSets = 0;
      bool anyEntityRuleSets = false;
      bool ruleSetEvaluationResult = false;

      for (int count = 0; count < entry.Generators.Count; count++)
      {
        int entRule = entry.Generators[count].EntityRuleSets.Count;

        if (entRule == 0)
        {
          numWithoutRuleSets++;
        }
        else
        {
          for (int index = 0; index < entRule; index++)
          {
            anyEntityRuleSets = true;

            EntityRuleSet rSet = entry.Generators[count].EntityRuleSets[index];

            // An ArgumentException from evaluation is logged and counts as not fulfilled; any
            // other exception propagates.
            try
            {
              bool evalRes = DataCollection.BusinessInstances.RuleSetEvaluation.Evaluate(rSet, reference).Fulfilled;

              if (VerboseLogging)
              {
                if (rSet != null)
                  LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("Evaluated ruleset with id {0} to {1}.", rSet.ID, evalRes));
                else
                  LogHelper.Logger.LogDebug("BusinessAccess - Invocation", string.Format("RuleSet is null."));
              }

              ruleSetEvaluationResult = ruleSetEvaluationResult || evalRes;
            }
            catch (ArgumentException e)
            {
              LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Evaluation of rule failed. Maybe due to a deleted datasource and that the timeline hasn't yet been updated. Error: {0}{1}", e.Message, LogHelper.BuildExceptionString(e)));
            }

            // These breaks stop all evaluation at the first fulfilled set; generators after it go
            // uncounted, which cannot change the already true result.
            if (ruleSetEvaluationResult)
              break;
          }

          if (ruleSetEvaluationResult)
            break;
        }

        if (ruleSetEvaluationResult)
          break;
      }

      if (!anyEntityRuleSets)
        return true;

      if (numWithoutRuleSets > 0)
        return true;

      return ruleSetEvaluationResult;
    }

    private static void InsertAtRightPositionInTimeline(ref List<TimelineEntry> list, DateTime evtDate, DeviceState evtState, int? evtDimLvl, bool evtForced, List<EntityMetadataContainer> evtGenerators)
    {
      // Keeps the list ascending by inserting before the first strictly later entry, so a date
      // already present is placed after the existing ones. Example: dates 9, 10, 10, 11 plus a new
      // 10 put it at index 3. The search is linear in the list length.
      bool matched = false;

      // The generator list is stored as passed, so the entry shares it with the event or container
      // it came from.
      TimelineEntry entry = new TimelineEntry(evtDate, evtState, evtDimLvl, evtForced, evtGenerators);

      if (list.Count == 0)
      {
        list.Add(entry);
      }
      else
      {
        for (int i = 0; i < list.Count; i++)
        {
          if (list[i].Date.CompareTo(entry.Date) > 0)
          {
            list.Insert(i, entry);
            matched = true;

            break;
          }
        }

        if (!matched)
          list.Add(entry);
      }
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// Non-generic table keyed by boxed device id, with a List&lt;TimelineEntry&gt; as each value;
    /// readers cast the value, and the indexer gives null for unknown ids.
    /// </summary>
    private static readonly Hashtable Timeline = new Hashtable();
    /// <summary>
    /// Comparisons against these states go by ID, and the fallback Off and On results hand out
    /// these same instances.
    /// </summary>
    private static readonly DeviceState OffState = new DeviceState { ID = IdConstants.DeviceStateOffId, Name = "Off" };
    private static readonly DeviceState OnState = new DeviceState { ID = IdConstants.DeviceStateOnId, Name = "On" };

    #endregion

    #region Nested Type: TimelineEntry

    /// <summary>
    /// One scheduled state change for a device; its fields are readonly, but the Generators list
    /// can still be changed through its reference.
    /// </summary>
    public sealed class TimelineEntry
    {
      #region Public Fields

      public readonly DateTime Date;
      public readonly int? DimLevel;
      public readonly List<EntityMetadataContainer> Generators;
      public readonly bool Forced;
      public readonly DeviceState State;

      #endregion

      #region Internal Constructors

      internal TimelineEntry(DateTime date, DeviceState state, int? dimLvl, bool forced, List<EntityMetadataContainer> generators)
      {
        State = state;
        Date = date;
        Generators = generators;
        Forced = forced;
        DimLevel = dimLvl;
      }

      #endregion

      #region Public Methods

      public List<EntityRuleSet> GetFlattenedEntityRuleSets()
      {
        // Concatenates every generator's rule sets in order, keeping duplicates, into a new list
        // on each call.
        List<EntityRuleSet> flattened = new List<EntityRuleSet>(2);

        for (int i = 0; i < Generators.Count; i++)
        {
          flattened.AddRange(Generators[i].EntityRuleSets);
        }

        return flattened;
      }

      public bool HasGeneratorsWithEntityRuleSets()
      {
        // Gives the same answer as GetFlattenedEntityRuleSets().Count > 0, but stops at the first
        // rule-bound generator without building a list.
        for (int g = 0; g < Generators.Count; g++)
        {
          if (Generators[g].EntityRuleSets.Count > 0)
            return true;
        }

        return false;
      }

      public static bool AreEqualByState(TimelineEntry entry1, TimelineEntry entry2)
      {
        // Entries are equal when state IDs and dim levels match; two null dim levels are equal,
        // while null and a value are not, and dates and generators are ignored.
        if (entry1.State.ID != entry2.State.ID)
          return false;

        var dimLvl1 = entry1.DimLevel;
        var dimLvl2 = entry2.DimLevel;

        if (dimLvl1 != dimLvl2 || dimLvl1.HasValue != dimLvl2.HasValue)
          return false;

        return true;
      }
      #endregion
    }

    #endregion
  }
}
