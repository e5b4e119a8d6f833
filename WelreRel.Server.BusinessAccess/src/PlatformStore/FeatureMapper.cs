/*
 * Turns the method bitmask that the Telldus wrapper reports for a native device id into an array
 * of device features. Each flag is tested on its own in a fixed order, and each set flag adds one
 * feature, so a zero mask gives an empty array.
 */
using System.Collections.Generic;
using WelreRel.Common.Entities;
using WelreRel.Wrappers.Telldus;
// tellstick

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
    internal sealed class FeatureMapper
    {
        public static DeviceFeature[] Map(int nativeId)
        {
            // Passed to tdMethods as the set of methods this caller supports; the returned mask is
            // then tested flag by flag.
            const int SUPPORTED_METHODS = 1023;


            var methods = TellStickWrapper_V30.Instance.tdMethods(nativeId, SUPPORTED_METHODS);

            // Six is only the starting capacity; nine flags are tested, and the list grows if more
            // of them match.
            var featureList = new List<DeviceFeature>(6);
            if ((methods & TelldusNativeClass.TELLSTICK_BELL) > 0)
                featureList.Add(DeviceFeature.Bell);

            if ((methods & TelldusNativeClass.TELLSTICK_TURNON) > 0)
                featureList.Add(DeviceFeature.TurnOn);

            if ((methods & TelldusNativeClass.TELLSTICK_TURNOFF) > 0)
                featureList.Add(DeviceFeature.TurnOff);

            if ((methods & TelldusNativeClass.TELLSTICK_TOGGLE) > 0)
                featureList.Add(DeviceFeature.Toggle);

            if ((methods & TelldusNativeClass.TELLSTICK_DIM) > 0)
                featureList.Add(DeviceFeature.Dim);

            if ((methods & TelldusNativeClass.TELLSTICK_LEARN) > 0)
                featureList.Add(DeviceFeature.Learn);

            if ((methods & TelldusNativeClass.TELLSTICK_UP) > 0)
                featureList.Add(DeviceFeature.Up);

            if ((methods & TelldusNativeClass.TELLSTICK_DOWN) > 0)
                featureList.Add(DeviceFeature.Down);

            if ((methods & TelldusNativeClass.TELLSTICK_STOP) > 0)
                featureList.Add(DeviceFeature.Stop);


            return featureList.ToArray();
        }
    }
}
