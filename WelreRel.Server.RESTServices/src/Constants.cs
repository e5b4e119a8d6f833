/*
 * Defines the string and integer constants for the REST service layer: log category names, command
 * status values, command operation names and a cap on returned items.
 */
namespace WelreRel.Server.RESTServices
{
    public static class Constants
    {
        /// <summary>
        /// All three log category values begin with the same "RESTServices - " prefix.
        /// </summary>
        public const string LOG_CATEGORY__REST_SVC_REQUEST = "RESTServices - Service Request";
		public const string LOG_CATEGORY__REST_SVC_START = "RESTServices - Service Startup";
		public const string LOG_CATEGORY__REST_SVC_TIME = "RESTServices - Service Request Exec Time";

        public const string COMMAND_STATUS__ERROR = "Error";
        public const string COMMAND_STATUS__OK = "OK";
		/// <summary>
		/// Each operation value is one lowercase word with no separators;
		/// COMMAND_OPERATION__CHANGE_SCHEDULE_MODE holds "changesystemmode", which differs from its
		/// name.
		/// </summary>
		public const string COMMAND_OPERATION__PERFORM_ACTION = "performaction";
		public const string COMMAND_OPERATION__PERFORM_GROUP_ACTION = "performgroupaction";
		public const string COMMAND_OPERATION__CANCEL_SEMI_AUTO = "cancelsemiauto";
		public const string COMMAND_OPERATION__CANCEL_GROUP_SEMI_AUTO = "cancelgroupsemiauto";
		public const string COMMAND_OPERATION__SYNCH_DEVICE = "synchdevice";
		public const string COMMAND_OPERATION__SYNCH_DEVICE_GROUP = "synchdevicegroup";
        public const string COMMAND_OPERATION__SYNCH_DEVICES = "synchdevices";
        public const string COMMAND_OPERATION__CHANGE_SCENARIO = "changescenario";
        public const string COMMAND_OPERATION__CHANGE_SCHEDULE_MODE = "changesystemmode";
        public const string COMMAND_OPERATION__LEARN = "sendlearn";

        public const int MAX_REST_ITEMS_RETURNED = 10000;
    }
}
