/*
 * Integer ids for device modes, states, actions and scenarios, plus a generic device type id,
 * shared as compile-time constants.
 */
namespace WelreRel.Common.Server
{
    public static class IdConstants
    {
        public const int DeviceModeSemiAutoId  = 3;
        public const int DeviceModeAutoId = 2;
        public const int DeviceModeManualId = 1;

        /// <summary>
        /// The negative sentinel stays clear of the positive state ids.
        /// </summary>
        public const int DeviceStateNotDefined = -1;
        public const int DeviceStateOffId = 1;
        public const int DeviceStateOnId = 2;

        public const int DeviceActionTurnOnId = 2;
        public const int DeviceActionTurnOffId = 1;

        public const int ScenarioAllAutoId = 1;
        public const int ScenarioAllStoppedId = 2;
        public const int TelldusGenericDeviceTypeId = 100000;
    }
}
