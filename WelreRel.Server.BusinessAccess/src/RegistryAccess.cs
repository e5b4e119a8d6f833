/*
 * Chooses a platform-specific device store accessor once, at construction: Windows or Unix, and
 * any other platform throws NotSupportedException. Every method simply forwards to that accessor,
 * so the behaviour depends entirely on the chosen platform class. The public methods cover version
 * lookup, device listing, synchronisation and registry mode. The internal methods add, modify and
 * delete devices in the store. SynchronizeStoredDevicesWithRegistry forwards to the accessor's
 * SynchronizeStoredDevicesWithPlatformStore.
 */
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.PlatformStore;
using WelreRel.Server.BusinessAccess.PlatformStore.Linux;
using WelreRel.Server.BusinessAccess.PlatformStore.Windows;

namespace WelreRel.Server.BusinessAccess
{
    public sealed class RegistryAccess
    {
        /// <summary>
        /// Assigned only in the constructor, so it is set for the whole life of the instance.
        /// </summary>
        private AbstractPlatformAccess _access;

        public RegistryAccess()
        {
            // Windows is checked first, so it takes precedence over the Unix check.
            if (EnvironmentHelper.IsWindowsPlatform) _access = new WindowsPlatformAccess();
            else if (EnvironmentHelper.IsUnixPlatform) _access = new LinuxPlatformAccess();
            else throw new NotSupportedException("Not supported platform");
        }

        private AbstractPlatformAccess Access => _access;

        public string GetTelldusVersion()
        {
            return Access.GetTelldusVersion();
        }

        public void SetExistsInRegistryParameterForAllDevices()
        {
            Access.SetExistsInRegistryParameterForAllDevices();
        }

        public Device[] GetDevicesNotFoundInPlatformStore()
        {
            return Access.GetDevicesNotFoundInPlatformStore();
        }

        public Device[] GetDevicesFromPlatformStore()
        {
            return Access.GetDevicesFromPlatformStore();
        }

        public Device CreateDeviceFromPlatformStore(int nativeId)
        {
            return Access.CreateDeviceFromPlatformStore(nativeId);
        }

        public int SynchronizeStoredDevicesWithRegistry()
        {
            return Access.SynchronizeStoredDevicesWithPlatformStore();
        }

        public void SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithPlatformStore()
        {
            Access.SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithPlatformStore();
        }

        public RegistryMode GetRegistryMode()
        {
            return Access.GetRegistryMode();
        }

        public void SetRegistryMode(RegistryMode newMode)
        {
            Access.SetRegistryMode(newMode);
        }

        #region Internal methods

        internal int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
        {
            return Access.AddDeviceToPlatformStore(name, deviceCode, type);
        }

        internal void DeleteDeviceFromPlatformStore(string nativeId)
        {
            // A nativeId that does not parse as an int, such as "abc", is silently ignored: no
            // delete happens and no error is raised.
            if (Int32.TryParse(nativeId, out var idAsInt))
                Access.DeleteDeviceFromPlatformStore(idAsInt);
        }

        internal void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
        {
            Access.ModifyDeviceInPlatformStore(name, nativeId, deviceCode, type);
        }

        #endregion
    }
}
