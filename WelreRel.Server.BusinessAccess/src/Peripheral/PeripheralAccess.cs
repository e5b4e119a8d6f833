using System.Collections.Generic;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Peripheral
{
    /// <summary>
    /// The peripheral devices the server works with, as its settings enable them: the TellStick
    /// (TelldusWrapperEnabled, on unless set to false) and the RFXCom transceiver
    /// (RFXComWrapperEnabled, off unless set to true; on USB in RFXComMode COM, else over TCP).
    /// </summary>
    public static class PeripheralAccess
    {
        public static List<PeripheralDevice> GetPeripheralDevices()
        {
            var devices = new List<PeripheralDevice>();
            if (IsSettingTrue(Constants.SYSTEM_SETTING_NAME__TELLDUS__WRAPPER_ENABLED, true))
                devices.Add(new PeripheralDevice { ID = 1, Name = "TellStick", InterfaceType = PeripheralInterfaceType.USB });
            if (IsSettingTrue(Constants.SYSTEM_SETTING_NAME__RFXCOM__WRAPPER_ENABLED, false))
            {
                var mode = BusinessInstances.SystemSetting.GetSystemSettingByName(Constants.SYSTEM_SETTING_NAME__RFXCOM__MODE);
                devices.Add(new PeripheralDevice { ID = 2, Name = "RFXCom", InterfaceType = mode != null && "COM".Equals(mode.Value) ? PeripheralInterfaceType.USB : PeripheralInterfaceType.Unknown });
            }
            return devices;
        }

        private static bool IsSettingTrue(string name, bool defaultValue)
        {
            var setting = BusinessInstances.SystemSetting.GetSystemSettingByName(name);
            bool value;
            return setting != null && setting.Value != null && bool.TryParse(setting.Value.ToString(), out value) ? value : defaultValue;
        }
    }
}
