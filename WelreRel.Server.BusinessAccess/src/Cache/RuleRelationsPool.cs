/*
 * Keeps an in-memory index, rebuilt from all entity rule sets, of three things: which devices
 * belong to enabled schedules or group schedules that have rule sets, which scenarios have rule
 * sets, and which data sources any rule set reads. UpdateRelations clears and refills the three
 * collections in one locked pass. The query methods take the same lock only to fetch an entry,
 * then work on the fetched list outside it. Every query answers false until the first rebuild,
 * because the collections start empty. DeviceIsRelatedToSpecifiedDataSource also goes back to the
 * data layer to load the rule sets of each linked group schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using static WelreRel.Server.BusinessAccess.RuleAccess;
using static WelreRel.Server.BusinessAccess.ScheduleAccess;

namespace WelreRel.Server.BusinessAccess.Cache
{
    /// <summary>
    /// Static cache of which devices, scenarios and data sources are tied to rule sets. A rebuild
    /// and the lookups take SyncRoot, so no reader sees the collections half rebuilt.
    /// </summary>
    public static class RuleRelationsPool
    {
        /// <summary>
        /// Maps a device ID to one entry per rule set of each enabled schedule or group schedule
        /// the device belongs to; a device in group schedule 3, which has two rule sets, gets two
        /// identical (GroupSchedule, 3) entries. The constructor argument is only an initial
        /// capacity.
        /// </summary>
        private static readonly SortedList<int, List<EntityData>> DevicesTiedToSchedulesDrivenByRules = new SortedList<int, List<EntityData>>(20);
        /// <summary>
        /// Maps a scenario ID to a one-entry list naming the scenario itself; the constructor
        /// argument is only an initial capacity.
        /// </summary>
        private static readonly SortedList<int, List<EntityData>> ScenariosDrivenByRules = new SortedList<int, List<EntityData>>(3);
        /// <summary>
        /// Distinct IDs of data sources read by any rule set that has an EntityId; a linear
        /// Contains check on insert keeps them unique.
        /// </summary>
        private static readonly List<int> DataSourcesConnectedToRules = new List<int>();
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The schedule types checked by the device queries that take no type list; they are
        /// matched by Type.FullName against the stored type names.
        /// </summary>
        public static readonly Type[] DefinedScheduleTypes = new Type[] { typeof(Schedule), typeof(GroupSchedule) };

        /// <summary>
        /// Identifies the entity a rule set is attached to, by full type name and ID, both copied
        /// from the rule set.
        /// </summary>
        private struct EntityData
        {
            public string EntityTypeName;
            public int EntityId;
        }

        /// <summary>
        /// Loads every entity rule set through the shared EntityRuleSet accessor and rebuilds the
        /// index from them.
        /// </summary>
        public static void UpdateRelations()
        {
            EntityRuleSetEntity ere = BusinessInstances.EntityRuleSet;
            EntityRuleSet[] ruleSets = ere.GetEntityRuleSets();
            UpdateRelations(ref ruleSets);
        }

        public static void UpdateRelations(ref EntityRuleSet[] ruleSets)
        {
            // All three rebuilds run under one lock, so a query sees either the old index or the
            // new one. Each rebuild clears its collection first, so a null or empty array leaves
            // all three empty.
            lock (SyncRoot)
            {
                // Update rule driven devices relations
                UpdateRuleDrivenDevicesRelations(ref ruleSets);
                UpdateRuleDrivenScenariosRelations(ref ruleSets);
                UpdateRuleDrivenDataSourceRelations(ref ruleSets);
            }
        }

        public static bool DeviceIsRelatedToAnEnabledScheduleBoundToRules(Device dev)
        {
            return DeviceIsRelatedToAnEnabledScheduleBoundToRules(dev.ID);
        }

        public static bool DeviceIsRelatedToAnEnabledScheduleBoundToRules(int deviceId)
        {
            return DeviceIsRelatedToAnEnabledScheduleOfSpecificTypeBoundToRules(deviceId, DefinedScheduleTypes);
        }

        public static bool DeviceIsRelatedToAnEnabledScheduleOfSpecificTypeBoundToRules(Device dev, Type[] entityTypes)
        {
            return DeviceIsRelatedToAnEnabledScheduleOfSpecificTypeBoundToRules(dev.ID, entityTypes);
        }

        /// <summary>
        /// Returns true when any stored entry for the device has a type name equal to the FullName
        /// of one of entityTypes; an unknown device or an empty type array gives false.
        /// </summary>
        public static bool DeviceIsRelatedToAnEnabledScheduleOfSpecificTypeBoundToRules(int deviceId, Type[] entityTypes)
        {
            List<EntityData> linkedEntities;
            lock (SyncRoot)
            {
                if (!DevicesTiedToSchedulesDrivenByRules.ContainsKey(deviceId))
                    return false;
                // The list is scanned after the lock is released; a rebuild clears the map and
                // fills new lists instead of changing this one.
                linkedEntities = DevicesTiedToSchedulesDrivenByRules[deviceId];
            }

            if (linkedEntities == null)
                return false;

            for (int j = 0; j < entityTypes.Length; j++)
            {
                for (int i = 0; i < linkedEntities.Count; i++)
                {
                    if (linkedEntities[i].EntityTypeName.Equals(entityTypes[j].FullName))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// List.Contains is a linear search over the distinct IDs.
        /// </summary>
        public static bool DataSourceIsBoundToRules(int dataSourceId)
        {
            lock (SyncRoot)
                return DataSourcesConnectedToRules.Contains(dataSourceId);
        }

        /// <summary>
        /// Goes through each group schedule the device is linked to through rules, loads that
        /// schedule's rule sets from the data layer, and returns true as soon as one of them
        /// includes dataSourceId; a device that is not in the index gives false.
        /// </summary>
        public static bool DeviceIsRelatedToSpecifiedDataSource(int deviceId, int dataSourceId)
        {
            List<EntityData> linkedEntities;
            lock (SyncRoot)
            {
                if (!DevicesTiedToSchedulesDrivenByRules.ContainsKey(deviceId))
                    return false;

                linkedEntities = DevicesTiedToSchedulesDrivenByRules[deviceId];
            }
            if (linkedEntities == null)
                return false;

            // Type names are compared as exact strings, in the same FullName form that the rebuild
            // stores.
            string gsType = typeof(GroupSchedule).FullName;
            string scType = typeof(Schedule).FullName;
            GroupScheduleEntity gse = null;
            EntityRuleSetEntity ere = null;

            for (int i = 0; i < linkedEntities.Count; i++)
            {
                if (linkedEntities[i].EntityTypeName.Equals(scType))
                {
                    throw new NotImplementedException("Not implemented rules tied to device schedules. DeviceIsRelatedToSpecifiedDataSource fails.");
                }
                else if (linkedEntities[i].EntityTypeName.Equals(gsType))
                {
                    int scheduleId = linkedEntities[i].EntityId;
                    if (gse == null) 
                        gse = BusinessInstances.GroupSchedule;
                    GroupSchedule gs = gse.GetScheduleById(scheduleId);
                    if (ere == null)
                        ere = new EntityRuleSetEntity();
                    // Rule sets are fetched fresh for each linked group schedule ID rather than
                    // taken from the index, so a group schedule listed twice for the device is
                    // queried twice.
                    List<EntityRuleSet> ruleSetsForGroupSchedCase = ere.GetEntityRuleSetsByEntityIdAndEntityTypeName(scheduleId, gsType);
                    // Keeps checking later group-schedule links for the same device.
                    if (ruleSetsForGroupSchedCase.ContainsDataSource(dataSourceId))
                        return true;
                }
            }

            return false;
        }

        public static bool IsBoundToRules(Scenario s)
        {
            return IsScenarioBoundToRules(s.ID);
        }

        /// <summary>
        /// True only when the scenario has an entry with at least one item; the rebuild always
        /// stores exactly one item, so this means some attached rule set names the scenario.
        /// </summary>
        public static bool IsScenarioBoundToRules(int scenarioId)
        {
            List<EntityData> linkedEntities;
            lock (SyncRoot)
            {
                if (!ScenariosDrivenByRules.ContainsKey(scenarioId))
                    return false;
                linkedEntities = ScenariosDrivenByRules[scenarioId];
            }
            if (linkedEntities == null)
                return false;

            if (linkedEntities.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Collects data source IDs only from rule sets attached to an entity (EntityId has a
        /// value); rule sets without an entity add nothing.
        /// </summary>
        private static void UpdateRuleDrivenDataSourceRelations(ref EntityRuleSet[] ruleSets)
        {
            DataSourcesConnectedToRules.Clear();

            if (ruleSets == null || ruleSets.Length == 0)
                return;

            for (int i = 0; i < ruleSets.Length; i++)
            {
                if (ruleSets[i].EntityId.HasValue)
                {
                    int [] dataSources = ruleSets[i].GetDataSourceIds();
                    foreach (int d in dataSources)
                    {
                        if (!DataSourcesConnectedToRules.Contains(d))
                        {
                            DataSourcesConnectedToRules.Add(d);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records each scenario named by type in at least one attached rule set, keyed by scenario
        /// ID; other entity types are skipped.
        /// </summary>
        private static void UpdateRuleDrivenScenariosRelations(ref EntityRuleSet[] ruleSets)
        {
            ScenariosDrivenByRules.Clear();

            if (ruleSets == null || ruleSets.Length == 0)
                return;

            for (int i = 0; i < ruleSets.Length; i++)
            {
                if (ruleSets[i].EntityId.HasValue)
                {
                    if (typeof(Scenario).FullName.Equals(ruleSets[i].EntityTypeName))
                    {
                        // A scenario with several rule sets is recorded once.
                        if (!ScenariosDrivenByRules.ContainsKey(ruleSets[i].EntityId.Value))
                            ScenariosDrivenByRules.Add(ruleSets[i].EntityId.Value, new List<EntityData>{new EntityData{EntityId = ruleSets[i].EntityId.Value, EntityTypeName = ruleSets[i].EntityTypeName}});
                    }
                }
            }
        }


        /// <summary>
        /// For each attached rule set on a Schedule or GroupSchedule, loads the schedule and, only
        /// if it is enabled, adds an entry for the rule set to every device of that schedule; other
        /// entity types are ignored here.
        /// </summary>
        private static void UpdateRuleDrivenDevicesRelations(ref EntityRuleSet[] ruleSets)
        {
            DevicesTiedToSchedulesDrivenByRules.Clear();

            if (ruleSets == null || ruleSets.Length == 0)
                return;

            // The schedule and group schedule accessors are taken from BusinessInstances once, on
            // first need, and reused across the loop.
            ScheduleEntity se = null;
            GroupScheduleEntity gse = null;
            for (int i = 0; i < ruleSets.Length; i++)
            {
                if (ruleSets[i].EntityId.HasValue)
                {
                    if (typeof(Common.Entities.Schedule).FullName.Equals(ruleSets[i].EntityTypeName)) // Only active schedule has tied rules
                    {
                        if (se == null) 
                            se = BusinessInstances.Schedule;
                        Common.Entities.Schedule sc = se.GetScheduleById(ruleSets[i].EntityId.Value);

                        // A disabled schedule contributes nothing, so its devices are not reported
                        // as rule driven through it.
                        if (sc.Enabled)
                        {
                            // Get devices for this schedule
                            Common.Entities.Device[] devices = se.GetDevicesByScheduleId(ruleSets[i].EntityId.Value);
                            MarkAsRelatedToRule(ref devices, ref ruleSets[i]);
                        }
                    }
                    else if (typeof(Common.Entities.GroupSchedule).FullName.Equals(ruleSets[i].EntityTypeName)) // Only active groupschedule has tied rules
                    {
                        if (gse == null)
                            gse = BusinessInstances.GroupSchedule;
                        Common.Entities.GroupSchedule gs = gse.GetScheduleById(ruleSets[i].EntityId.Value);

                        if (gs.Enabled)
                        {
                            // Get devices for this schedule
                            Common.Entities.Device[] devices = gse.GetDevicesByGroupScheduleId(ruleSets[i].EntityId.Value);
                            MarkAsRelatedToRule(ref devices, ref ruleSets[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the same rule set entry to each device in turn; an empty device array adds nothing.
        /// </summary>
        private static void MarkAsRelatedToRule(ref Common.Entities.Device [] devices, ref Common.Entities.EntityRuleSet ers)
        {
            for (int i = 0; i < devices.Length; i++)
            {
                MarkAsRelatedToRule(ref devices[i], ref ers);
            }
        }

        /// <summary>
        /// Creates the device's list the first time the device is seen, then appends the entry, so
        /// repeated calls accumulate entries rather than replacing them.
        /// </summary>
        private static void MarkAsRelatedToRule(ref Common.Entities.Device device, ref Common.Entities.EntityRuleSet ers)
        {
            if (!DevicesTiedToSchedulesDrivenByRules.ContainsKey(device.ID))
            {
                DevicesTiedToSchedulesDrivenByRules.Add(device.ID, new List<EntityData>());
            }

            // The rebuild passes only rule sets whose EntityId has a value, so this branch is not
            // reached from it.
            if (!ers.EntityId.HasValue)
                throw new NullReferenceException("EntityRuleSet.EntityId is null.");

            EntityData ed = new EntityData { EntityId = ers.EntityId.Value, EntityTypeName = ers.EntityTypeName };

            DevicesTiedToSchedulesDrivenByRules[device.ID].Add(ed);
        }

    }
}
