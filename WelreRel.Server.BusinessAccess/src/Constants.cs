/*
 * Shared constants for the business layer: log category labels, log operation names, the key names
 * for system states and system settings, a service name, and two sentinel schedule-mode numbers.
 * For the keys, the text of the string is what identifies the entry, not the constant's name, and
 * the two often differ. When renaming, keep the string value unchanged unless every place that
 * uses that text changes with it.
 */
namespace WelreRel.Server.BusinessAccess
{
	public static class Constants
	{
		// LOG_CATEGORY

		public const string LOG_CATEGORY__LICENSING = "BusinessAccess - Licensing";
		/// <summary>
		/// Every log category here is the "BusinessAccess - " prefix followed by the area name, so
		/// entries from this layer can be told apart from those of other layers.
		/// </summary>
		public const string LOG_CATEGORY__CONSUMPTION = "BusinessAccess - Power Consumption";
		public const string LOG_CATEGORY__POOLING = "BusinessAccess - Pooling";
		public const string LOG_CATEGORY__SYSTEM_STATES = "BusinessAccess - System States";
		public const string LOG_CATEGORY__SCHEDULES = "BusinessAccess - Schedules";
		public const string LOG_CATEGORY__SCENARIOS = "BusinessAccess - Scenarios";
		public const string LOG_CATEGORY__SCHEDULE_MODES = "BusinessAccess - Schedule Modes";
		public const string LOG_CATEGORY__PLUGINS = "BusinessAccess - Plugins";
		public const string LOG_CATEGORY__SETTINGS = "BusinessAccess - System Settings";
		public const string LOG_CATEGORY__DEVICES = "BusinessAccess - Devices";
		public const string LOG_CATEGORY__CALCULATIONS = "BusinessAccess - Calculations";
		public const string LOG_CATEGORY__POSTPONE = "BusinessAccess - Postpone";
		public const string LOG_CATEGORY__AUTHENTICATION = "BusinessAccess - Authentication";

		// Standardized keys for SystemState
		public const string SYSTEM_STATE_NAME__NEXT_EVAL = "NextEval_DateTime";
		/// <summary>
		/// Like NEXT_EVAL above, these name system-state entries; three of the four key texts end
		/// in DateTime, while LastEval does not.
		/// </summary>
		public const string SYSTEM_STATE_NAME__NEXT_SCHEDULE_AUTOSYNC_DATE = "NextAutoSync_DateTime";
		public const string SYSTEM_STATE_NAME__LAST_EVAL = "LastEval";
		public const string SYSTEM_STATE_NAME__NEXT_SCHEDULE_CALC_DATE = "Calc_NextScheduleCalc_DateTime";
		
		/// <summary>
		/// Operation names paired with a log category to label what happened; the first four are
		/// plain verbs, and the rest name state, mode, mode type, scenario and schedule-mode
		/// changes.
		/// </summary>
		public const string LOG_OPERATION__ACTION_ADD = "Add";
		public const string LOG_OPERATION__ACTION_UPDATE = "Update";
		public const string LOG_OPERATION__ACTION_UPDATE_PARTLY = "UpdatePartly";
		public const string LOG_OPERATION__ACTION_DELETE = "Delete";
		public const string LOG_OPERATION__ACTION_STATE_CHANGED = "StateChanged";
		public const string LOG_OPERATION__ACTION_MODE_CHANGED = "ModeChanged";
		public const string LOG_OPERATION__ACTION_MODE_TYPE_CHANGED = "ModeTypeChanged";
		public const string LOG_OPERATION__ACTION_ACTIVE_SCENARIO_CHANGED = "ActiveScenarioChanged";
		public const string LOG_OPERATION__ACTION_ACTIVE_SCHEDULE_MODE_CHANGED = "ActiveScheduleModeChanged";
		/// <summary>
		/// The stored text is "DeviceEventThrown", shorter than the constant name, so search for
		/// that text when tracing log entries.
		/// </summary>
		public const string LOG_OPERATION__ACTION_DEVICE_EVENT_THROWN_AWAY = "DeviceEventThrown";

		/// <summary>
		/// A system-state value rather than a key name; it holds the same text as
		/// LOG_OPERATION__ACTION_DELETE, but the two are separate constants and can change
		/// independently.
		/// </summary>
		public const string SYSTEM_STATE_VALUE__ACTION_DELETE = "Delete";

		// Standardized keys for SystemSetting
		public const string SYSTEM_SETTING_NAME__EVENT_ADDITION_METHOD = "EventAdditionMethod";
		/// <summary>
		/// System setting keys follow; as with the state keys, the string is the key and often
		/// differs from the constant name, for example CURRENT_LOCATION is "CurrentLocationCoord".
		/// </summary>
		public const string SYSTEM_SETTING_NAME__CURRENT_LOCATION = "CurrentLocationCoord";
		public const string SYSTEM_SETTING_NAME__MIN_REQUIRED_CLIENT_VERSION = "MinReqClientVersion";
		public const string SYSTEM_SETTING_NAME__MIN_REQUIRED_TELLDUSDRIVER_VERSION = "MinReqTelldusDriverVersion";
		public const string SYSTEM_SETTING_NAME__MAX_ALLOWED_TELLDUSDRIVER_VERSION = "MaxAllowedTelldusDriverVersion";
		/// <summary>
		/// The sunrise and sunset offset keys carry the unit Minutes in their text.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__GENERIC_SUNRISE_OFFSET = "SunriseOffsetMinutes";
		public const string SYSTEM_SETTING_NAME__SINGLE_ON_EQUALS_ALWAYS_ON = "SingleOnEqualsAlwaysOn";
		public const string SYSTEM_SETTING_NAME__GENERIC_SUNSET_OFFSET = "SunsetOffsetMinutes";
		public const string SYSTEM_SETTING_NAME__GENERIC_SEND_COUNT = "GenericSendCount";
		public const string SYSTEM_SETTING_NAME__GENERIC_DATA_SOURCE_VALUE_HISTORY_MINUTES = "GenericDataSourceValueHistoryMinutes";
		public const string SYSTEM_SETTING_NAME__SERVER_VERSION = "ServerVersion";
		public const string SYSTEM_SETTING_NAME__SUPPORT_SERVICES_BASE_ADDRESS = "SupportServicesBaseAddress";
		public const string SYSTEM_SETTING_NAME__SERVER_BUILD_DATE_TIME = "ServerBuildDateTime";
		/// <summary>
		/// The key texts for the database version and upgrade script are abbreviated
		/// ("CurDbVersion", "ExecutedUpgrScr") and must be used exactly as written.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__DB_VERSION = "CurDbVersion";
		public const string SYSTEM_SETTING_NAME__UPGRADE_SCRIPT_EXECUTED = "ExecutedUpgrScr";
		public const string SYSTEM_SETTING_NAME__TEMPERATUR_NU_MAIN_RSS_FEED = "TemperaturNuMainRSSFeed";
		public const string SYSTEM_SETTING_NAME__GENERIC_STATE_LOCK_PERIOD = "GenericStateLockPeriod";
		public const string SYSTEM_SETTING_NAME__LICENSE_KEY = "LicenseKey";
		public const string SYSTEM_SETTING_NAME__AUTO_SYNC_ENABLED = "AutoSyncEnabled";
		public const string SYSTEM_SETTING_NAME__AUTO_SYNC_INTERVAL_MINUTES = "AutoSyncIntervalMinutes";
		public const string SYSTEM_SETTING_NAME__AUTO_SYNC_AT_STARTUP = "AutoSyncAtServerStartup";
		public const string SYSTEM_SETTING_NAME__SERVER_IDENTITY = "ServerIdentity";
		public const string SYSTEM_SETTING_NAME__CENTRAL_HUB_COMMUNICATION_ALLOWED = "CentralHubCommunicationAllowed";
		public const string SYSTEM_SETTING_NAME__CENTRAL_HUB_ADDRESS = "CentralHubAddress";
		public const string SYSTEM_SETTING_NAME__CENTRAL_HUB_HEARTBEAT_ENABLED = "CentralHubHeartbeatEnabled";
		public const string SYSTEM_SETTING_NAME__CENTRAL_HUB_HEARTBEAT_INTERVAL = "CentralHubHeartbeatInterval";
		public const string SYSTEM_SETTING_NAME__LICENSE_NAME = "LicenseName";
		/// <summary>
		/// This is the key name; a numeric value with a similar name is declared separately below.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__MAX_FREE_DEVICES = "MaxFreeDevices";
		public const string SYSTEM_SETTING_NAME__REST_USER = "RESTUser";
		public const string SYSTEM_SETTING_NAME__REST_PASS = "RESTPass";
		public const string SYSTEM_SETTING_NAME__DATA_SOURCE_VALUE_REINIT_SCHEDULE = "DataSourceValueReinitSchedule";
		public const string SYSTEM_SETTING_NAME__DATA_SOURCE_VALUE_MAX_COUNT = "DataSourceValueStoreMaxCount";
		public const string SYSTEM_SETTING_NAME__REST_SERVICE_PORT = "RESTServicePort";
		public const string SYSTEM_SETTING_NAME__POST_TRANSMISSION_DELAY = "PostTransmissionDelay";
		public const string SYSTEM_SETTING_NAME__MIN_MONITOR_QUEUE_PROCESSING_DELAY = "MinMonitorQueueProcessingDelay";
		public const string SYSTEM_SETTING_NAME__IDENTICAL_EVENTS_TIME_PERIOD_THRESHOLD = "IdenticalEventsTimePeriodThreshold";

		/// <summary>
		/// Internal, so it is visible only inside this assembly; unlike the string keys around it,
		/// it is an int, and its value is 5.
		/// </summary>
		internal const int SYSTEM_SETTING_VALUE__MAX_FREE_DEVICES = 5;

		public const string SYSTEM_SETTING_NAME__PLATFORM = "Platform";

		/// <summary>
		/// Telldus settings: four switches for raw, device event, device change and sensor
		/// callbacks, plus one for the wrapper as a whole.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__TELLDUS__ENABLE_RAW_CALLBACK = "TelldusCallbackRawEnabled";
		public const string SYSTEM_SETTING_NAME__TELLDUS__ENABLE_DEVICE_EVENT_CALLBACK = "TelldusCallbackDeviceEventEnabled";
		public const string SYSTEM_SETTING_NAME__TELLDUS__ENABLE_DEVICE_CHANGE_EVENT_CALLBACK = "TelldusCallbackDeviceChangeEnabled";
		public const string SYSTEM_SETTING_NAME__TELLDUS__ENABLE_SENSOR_EVENT_CALLBACK = "TelldusCallbackSensorEventEnabled";
		public const string SYSTEM_SETTING_NAME__TELLDUS__WRAPPER_ENABLED = "TelldusWrapperEnabled";

		/// <summary>
		/// RFXCom settings: a raw callback switch, a wrapper switch, a mode, and connection details
		/// given as an IP address, a COM port name and a TCP port.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__RFXCOM__ENABLE_RAW_CALLBACK = "RFXComCallbackRawEnabled";
		public const string SYSTEM_SETTING_NAME__RFXCOM__WRAPPER_ENABLED = "RFXComWrapperEnabled";
		public const string SYSTEM_SETTING_NAME__RFXCOM__MODE = "RFXComMode";
		public const string SYSTEM_SETTING_NAME__RFXCOM__IP = "RFXComIPAddress";
		public const string SYSTEM_SETTING_NAME__RFXCOM__COM_PORT = "RFXComComPortName";
		public const string SYSTEM_SETTING_NAME__RFXCOM__TCP_PORT = "RFXComTCPPort";

		/// <summary>
		/// The key text ends in Ms, which marks the stored period as milliseconds.
		/// </summary>
		public const string SYSTEM_SETTING_NAME__POSTPONE_ON_ERROR_PERIOD = "PostponeOnErrorMs";

		// Service Names

		public const string SERVICE_NAME__REST_SERVICE = "WelreRel.Server.RESTServices.RESTData";

		// Values

		public const int CURRENT_SCHEDULE_MODE = int.MinValue;
		/// <summary>
		/// Two sentinel schedule-mode numbers: int.MinValue above and -1 here. Both are negative
		/// and distinct from each other, so neither equals any non-negative value.
		/// </summary>
		public const int NO_SCHEDULE_MODE_DEFINED = -1;

		/// <summary>
		/// One more log category, declared after the values section but using the same
		/// "BusinessAccess - " prefix as those at the top.
		/// </summary>
		public const string LOG_CATEGORY__SCRIPT_UPDATE = "BusinessAccess - Entity Script Update";
	}
}
