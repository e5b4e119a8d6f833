/*
 * Hands out one shared instance per business-access class through static properties. Each instance
 * is created on the first read of its property and kept in a private static field. Every getter
 * follows the same pattern: when the backing field is null, the assignment inside the
 * null-coalescing expression stores a new instance and yields it, and later reads return that
 * stored object. Nothing here clears a field, so every caller gets the same object. The one cache
 * property is built from the accessors of the separate class of the same name in the
 * DataCollection namespace, which are read when that property is first used.
 */
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Server.BusinessAccess
{
    public sealed class BusinessInstances
    {
        /// <summary>
        /// Exposes the shared data-source value cache. It is not built when the class loads, only
        /// when this getter is first read, so the DataCollection accessors it depends on are read
        /// at that moment.
        /// </summary>
        public static DataSourceValueCache DataSourceValueCacheAccess
        {
            get
            {
                // DataCollection.BusinessInstances here resolves to the class of that name in the
                // DataCollection namespace, not to this class. Its two accessors are read only on
                // the first call; later calls return the cache already built from them without
                // reading them again.
                return _dataSourceValueCache ?? (_dataSourceValueCache = new DataSourceValueCache(DataCollection.BusinessInstances.DataSource, DataCollection.BusinessInstances.DataSourceValue));
            }
        }
        #region Singletons
        // Structural
        private static DeviceAccess.DeviceEntity _deviceSingleton = null;
        /// <summary>
        /// Each backing field starts null and is assigned only inside the getter of its matching
        /// property. Code that reads a field directly instead of through the property can therefore
        /// see null until that property has been read once.
        /// </summary>
        private static DeviceAccess.DeviceGroupEntity _deviceGroupSingleton = null;
        private static DeviceAccess.DeviceActionEntity _deviceActionSingleton = null;
        private static DeviceAccess.DeviceTypeEntity _deviceTypeSingleton = null;
        private static DeviceAccess.DeviceStateEntity _deviceStateSingleton = null;
        private static DeviceAccess.DeviceModeEntity _deviceModeSingleton = null;
        private static StatesAccess.SystemStateEntity _systemStateSingleton = null;
        private static SettingsAccess.SystemSettingEntity _systemSettingSingleton = null;
        private static ScheduleAccess.ScheduleEntryEntity _scheduleEntrySingleton = null;
        private static ScheduleAccess.ScheduleDeviceEntity _scheduleDeviceSingleton = null;
        private static SettingsAccess.CalendarDateDefinitionEntity _calendarDateSingleton = null;
        private static RuleAccess.EntityRuleSetEntity _ruleSingleton = null;
        private static ScheduleAccess.GroupScheduleEntity _groupScheduleSingleton = null;
        private static ScheduleAccess.ScheduleEntity _scheduleSingleton = null;
        private static ScenarioAccess.ScenariosDevicesEntity _scenariosDevicesSingleton = null;
        private static ScenarioAccess.ScheduledScenarioEntity _scheduledScenarioSingleton = null;
        private static LogAccess.EntityLogEntryEntity _entityLogSingleton = null;
        private static ScenarioAccess.ScenarioEntity _scenarioSingleton = null;
        /// <summary>
        /// Not the same type as _scheduleSingleton. This one comes from CalcAccess and the other
        /// from ScheduleAccess, so the two properties hand out separate objects despite the shared
        /// type name.
        /// </summary>
        private static CalcAccess.ScheduleEntity _calcAccessScheduleSingleton = null;
        private static RegistryAccess _registryAccessSingleton = null;

        // Areas
        private static ModeAccess.ScheduleModeEntity _scheduleModeSingleton = null;
        /// <summary>
        /// Like _scheduleModeSingleton, this is a ModeAccess type. It is kept apart from the
        /// ScheduleAccess fields above even though the names overlap.
        /// </summary>
        private static ModeAccess.ScheduleModeScheduleEntity _scheduleModeScheduleSingleton = null;
        
        /// <summary>
        /// Backs DataSourceValueCacheAccess. That property is declared above the region, yet it
        /// follows the same null-then-create rule as the other fields.
        /// </summary>
        private static DataSourceValueCache _dataSourceValueCache = null;

        /// <summary>
        /// Returns the CalcAccess variant of ScheduleEntity. Code that needs the ScheduleAccess
        /// variant must use Schedule instead, because the two types share only their name.
        /// </summary>
        public static CalcAccess.ScheduleEntity ScheduleCalcAccess
        {
            get
            {
                // The assignment expression evaluates to the value it stores, so the first caller
                // receives exactly the object that every later caller will get.
                return _calcAccessScheduleSingleton ?? (_calcAccessScheduleSingleton = new CalcAccess.ScheduleEntity());
            }
        }

        public static ScenarioAccess.ScenarioEntity Scenario
        {
            get
            {
                return _scenarioSingleton ?? (_scenarioSingleton = new ScenarioAccess.ScenarioEntity());
            }
        }

        public static ScenarioAccess.ScheduledScenarioEntity ScheduledScenario
        {
            get
            {
                return _scheduledScenarioSingleton ?? (_scheduledScenarioSingleton = new ScenarioAccess.ScheduledScenarioEntity());
            }
        }

        public static LogAccess.EntityLogEntryEntity EntityLogEntry
        {
            get
            {
                return _entityLogSingleton ?? (_entityLogSingleton = new LogAccess.EntityLogEntryEntity());
            }
        }

        public static ScenarioAccess.ScenariosDevicesEntity ScenariosDevices
        {
            get
            {
                return _scenariosDevicesSingleton ?? (_scenariosDevicesSingleton = new ScenarioAccess.ScenariosDevicesEntity());
            }
        }


        /// <summary>
        /// Provides access to schedule entity
        /// </summary>
        public static ScheduleAccess.ScheduleEntity Schedule
        {
            get
            {
                // Same lazy pattern, but this instance is distinct from the one behind
                // ScheduleCalcAccess.
                return _scheduleSingleton ?? (_scheduleSingleton = new ScheduleAccess.ScheduleEntity());
            }
        }

        /// <summary>
        /// Provides access to schedule device entity
        /// </summary>
        public static ScheduleAccess.ScheduleDeviceEntity ScheduleDevice
        {
            get
            {
                return _scheduleDeviceSingleton ?? (_scheduleDeviceSingleton = new ScheduleAccess.ScheduleDeviceEntity());
            }
        }

        public static ScheduleAccess.GroupScheduleEntity GroupSchedule
        {
            get
            {
                return _groupScheduleSingleton ?? (_groupScheduleSingleton = new ScheduleAccess.GroupScheduleEntity());
            }
        }

        /// <summary>
        /// Provides access to calendar date entity
        /// </summary>
        public static SettingsAccess.CalendarDateDefinitionEntity CalendarDate
        {
            get
            {
                return _calendarDateSingleton ?? (_calendarDateSingleton = new SettingsAccess.CalendarDateDefinitionEntity());
            }
        }

        /// <summary>
        /// Provides access to schedule entry entity
        /// </summary>
        public static ScheduleAccess.ScheduleEntryEntity ScheduleEntry
        {
            get
            {
                return _scheduleEntrySingleton ?? (_scheduleEntrySingleton = new ScheduleAccess.ScheduleEntryEntity());
            }
        }

        /// <summary>
        /// Provides access to entity rule set entity
        /// </summary>
        public static RuleAccess.EntityRuleSetEntity EntityRuleSet
        {
            get
            {
                // The rule trigger helper calls this accessor to look up the rule sets tied to a
                // scenario by its ID and type name.
                return _ruleSingleton ?? (_ruleSingleton = new RuleAccess.EntityRuleSetEntity());
            }
        }

        /// <summary>
        /// Provides access to device entity
        /// </summary>
        public static DeviceAccess.DeviceEntity Device
        {
            get
            {
                // The device event handlers read this accessor, together with DeviceType, while
                // they hold the global lock, so the first creation may happen inside that lock.
                return _deviceSingleton ?? (_deviceSingleton = new DeviceAccess.DeviceEntity());
            }
        }

        /// <summary>
        /// Provides access to device group entity
        /// </summary>
        public static DeviceAccess.DeviceGroupEntity DeviceGroup
        {
            get
            {
                return _deviceGroupSingleton ?? (_deviceGroupSingleton = new DeviceAccess.DeviceGroupEntity());
            }
        }

        /// <summary>
        /// Provides access to device action entity
        /// </summary>
        public static DeviceAccess.DeviceActionEntity DeviceAction
        {
            get
            {
                return _deviceActionSingleton ?? (_deviceActionSingleton = new DeviceAccess.DeviceActionEntity());
            }
        }

        /// <summary>
        /// Provides access to device type entity
        /// </summary>
        public static DeviceAccess.DeviceTypeEntity DeviceType
        {
            get
            {
                return _deviceTypeSingleton ?? (_deviceTypeSingleton = new DeviceAccess.DeviceTypeEntity());
            }
        }

        /// <summary>
        /// Provides access to device state entity
        /// </summary>
        public static DeviceAccess.DeviceStateEntity DeviceState
        {
            get
            {
                return _deviceStateSingleton ?? (_deviceStateSingleton = new DeviceAccess.DeviceStateEntity());
            }
        }


        /// <summary>
        /// Provides access to device mode entity
        /// </summary>
        public static DeviceAccess.DeviceModeEntity DeviceMode
        {
            get
            {
                return _deviceModeSingleton ?? (_deviceModeSingleton = new DeviceAccess.DeviceModeEntity());
            }
        }

        /// <summary>
        /// Provides access to system state entity
        /// </summary>
        public static StatesAccess.SystemStateEntity SystemState
        {
            get
            {
                return _systemStateSingleton ?? (_systemStateSingleton = new StatesAccess.SystemStateEntity());
            }
        }

        /// <summary>
        /// Provides access to system setting entity
        /// </summary>
        public static SettingsAccess.SystemSettingEntity SystemSetting
        {
            get
            {
                return _systemSettingSingleton ?? (_systemSettingSingleton = new SettingsAccess.SystemSettingEntity());
            }
        }

        /// <summary>
        /// Unlike the other accessors, this one is constructed without a namespace prefix; the same
        /// null-then-create rule applies.
        /// </summary>
        public static RegistryAccess Registry
        {
            get
            {
                return _registryAccessSingleton ?? (_registryAccessSingleton = new RegistryAccess());
            }
        }


        public static ModeAccess.ScheduleModeEntity ScheduleMode
        {
            get
            {
                return _scheduleModeSingleton ?? (_scheduleModeSingleton = new ModeAccess.ScheduleModeEntity());
            }
        }

        public static ModeAccess.ScheduleModeScheduleEntity ScheduleModeSchedule
        {
            get
            {
                return _scheduleModeScheduleSingleton ?? (_scheduleModeScheduleSingleton = new ModeAccess.ScheduleModeScheduleEntity());
            }
        }
        #endregion
    }
}
