/*
 * String keys, string values and a log category name for the plugin interfaces, grouped into
 * nested classes by action kind, plus an enum for the kind of action a requestor asks for.
 * PluginLoader uses the plugin-loading category for every warning and status message it logs.
 */
using System;

namespace WelreRel.Server.Plugins
{
    /// <summary>
    /// A collection of constants (and a couple of enums) used for the plugins.
    /// </summary>
    public static class Constants
    {
        public const string INTERCEPTOR_PLUGIN__NO_INTERCEPTION = "No interception";
        public const string LOG_CATEGORY__PLUGIN_LOADING = "Plugin Loading";
        public const string PARAM_KEY__DEVICE_ID = "DeviceID";
        public const string PARAM_KEY__DEVICE_NAME = "DeviceName";
        public const string PARAM_KEY__SCENARIO_ID = "ScenarioID";
        public const string PARAM_KEY__SCENARIO_NAME = "ScenarioName";
        public const string PARAM_KEY__DATA_SOURCE_ID = "DataSourceId";
        public const string PARAM_KEY__DATA_SOURCE_NAME = "DataSourceName";
        public const string PARAM_KEY__ACTION_TYPE = "Action";
        /// <summary>
        /// Booleans written as text; this casing matches what bool.ToString() produces, and
        /// bool.Parse accepts it.
        /// </summary>
        public const string PARAM_VALUE__TRUE = "True";
        public const string PARAM_VALUE__FALSE = "False";

        /// <summary>
        /// Each nested class groups the values and extra keys for one action kind; the names match
        /// RequestedActionType members, apart from DeviceAction.
        /// </summary>
        public static class ScenarioAction
        {
            public const string PARAM_VALUE__SCENARIO_ACTION_TYPE__START = "Start";
            public const string PARAM_VALUE__SCENARIO_ACTION_TYPE__END = "End";
        }

        public static class DataSourceAction
        {
            public const string PARAM_VALUE__DATA_SOURCE_ACTION_TYPE__COLLECT = "Collect";
        }

        public static class DataSourceValueAction
        {
            public const string PARAM_VALUE__DATA_SOURCE_VALUE_ACTION_TYPE__SAVE = "Save";
            /// <summary>
            /// Besides the Save value, this group holds the keys for a saved value's expiry, its
            /// text and its timestamp.
            /// </summary>
            public const string PARAM_KEY__DATA_SOURCE_VALUE_EXPIRES = "Expires";
            public const string PARAM_KEY__DATA_SOURCE_VALUE_VALUE = "Value";
            public const string PARAM_KEY__DATA_SOURCE_VALUE_TIMESTAMP = "Timestamp";
        }

        public static class DeviceAction
        {
            /// <summary>
            /// The first two entries are keys and the rest are values, as their PARAM_KEY and
            /// PARAM_VALUE prefixes mark.
            /// </summary>
            public const string PARAM_KEY__DEVICE_ACTION_TYPE__DIM_LEVEL = "DimLevel";
            public const string PARAM_KEY__DEVICE_ACTION_TYPE__DIM_LEVEL_VALUE_TYPE = "DimLevelValueType";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__TURN_ON = "TurnOn";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__TURN_OFF = "TurnOff";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__DIM_PERCENT = "DimPercent";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__BELL = "Bell";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__LEARN = "Learn";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__DIM_VALUE_TYPE_NONE = "None";
            public const string PARAM_VALUE__DEVICE_ACTION_TYPE__DIM_VALUE_TYPE_PERCENT = "Percent";
        }
    }

    /// <summary>
    /// None is the first member, so it is the default (0) for any field of this type left
    /// unassigned.
    /// </summary>
    public enum RequestedActionType
    {
        None,
        TelldusAction,
        ScenarioAction,
        DataSourceAction,
        DataSourceValueAction
    }
}
