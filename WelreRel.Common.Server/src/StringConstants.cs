/*
 * Holds the server version string and the display names of device actions as constants.
 */
namespace WelreRel.Common.Server
{
    public static class StringConstants
    {
        public const string ServerVersion  = "2.0.2.4";

        public const string DeviceActionTurnOnName = "Turn On";
        public const string DeviceActionTurnOffName = "Turn Off";
        public const string DeviceActionDimName = "Dim";

    }
}
