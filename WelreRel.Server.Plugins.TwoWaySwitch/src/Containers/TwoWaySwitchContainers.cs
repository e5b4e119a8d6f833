/*
 * Plain value types that hold a target code and its listener codes, one also with a command
 * threshold. Copying a struct copies the List reference, so copies share one list.
 */
using System;
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Containers
{
    public struct TwoWaySwitchConfigurationItem
    {
        public string TwoWaySwitchTargetCode;
        public List<string> TwoWaySwitchListenerCodes;
        public TimeSpan CommandThreshold;
    }

    public struct TwoWaySwitchData
    {
        public string TwoWaySwitchTargetCode;
        public List<string> TwoWaySwitchListenerCodes;
    }
}
