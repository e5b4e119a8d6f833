/*
 * String keys shared as compile-time constants on one sealed class, naming the license, count,
 * platform, server version, peripheral and uptime entries in string-keyed dictionaries.
 */
namespace WelreRel.Common.Contracts.CentralHub
{
    public sealed class Constants
    {
        public const string DICT_ENTRY_NAME__LICENSE_KEY = "LicenseKey";

        public const string DICT_ENTRY_NAME__LICENSE_NAME = "LicenseName";

        public const string DICT_ENTRY_NAME__DEVICE_COUNT = "DeviceCount";

        public const string DICT_ENTRY_NAME__SCHEDULE_COUNT = "ScheduleCount";

        public const string DICT_ENTRY_NAME__DATA_SOURCE_COUNT = "DataSourceCount";

        public const string DICT_ENTRY_NAME__GROUP_SCHEDULE_COUNT = "GroupScheduleCount";

        public const string DICT_ENTRY_NAME__PLATFORM = "Platform";

        public const string DICT_ENTRY_NAME__SERVER_VERSION = "ServerVersion";

		/// <summary>
		/// The stored key text is "Peripherals", not the longer wording in the constant's name.
		/// </summary>
		public const string DICT_ENTRY_NAME__PERIPHERAL_DEVICES = "Peripherals";

        public const string DICT_ENTRY_NAME__UPTIME = "Uptime";
    }
}
