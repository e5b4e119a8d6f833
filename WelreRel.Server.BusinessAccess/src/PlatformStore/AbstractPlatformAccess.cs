using System;
using System.Globalization;
using System.Linq;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
    /// <summary>
    /// Access to the platform's own device store, where devices are addressed by native ID. A
    /// platform gives its version and may override the store operations; comparing the store
    /// with the stored devices is shared.
    /// </summary>
    public abstract class AbstractPlatformAccess
    {
        #region Platform operations

        public abstract string GetTelldusVersion();

        /// <summary>
        /// The device store operations go to telldus-core through the TellStick wrapper unless a
        /// platform overrides them.
        /// </summary>
        public virtual Device CreateDeviceFromPlatformStore(int nativeId)
        {
            return new TelldusCoreAccess().CreateDeviceFromPlatformStore(nativeId);
        }

        internal virtual void DeleteDeviceFromPlatformStore(int nativeId)
        {
            new TelldusCoreAccess().DeleteDeviceFromPlatformStore(nativeId);
        }

        internal virtual void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
        {
            new TelldusCoreAccess().ModifyDeviceInPlatformStore(name, nativeId, deviceCode, type);
        }

        internal virtual int[] GetNativeIdsFromPlatformStore()
        {
            return new TelldusCoreAccess().GetNativeIdsFromPlatformStore();
        }

        internal virtual int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
        {
            return new TelldusCoreAccess().AddDeviceToPlatformStore(name, deviceCode, type);
        }

        /// <summary>
        /// Where the platform keeps its devices. A platform without a registry has none.
        /// </summary>
        public virtual RegistryMode GetRegistryMode()
        {
            return RegistryMode.RegistryKeyNotFound;
        }

        /// <summary>
        /// Moving the devices between registry stores is not supported.
        /// </summary>
        public virtual void SetRegistryMode(RegistryMode newMode)
        {
            throw new NotSupportedException(string.Format("Registry mode {0} cannot be set on this platform.", newMode));
        }

        #endregion

        #region Comparison with the stored devices

        /// <summary>
        /// Marks every stored device with whether its native ID is in the platform store. Only
        /// devices whose mark changes are saved.
        /// </summary>
        public void SetExistsInRegistryParameterForAllDevices()
        {
            var nativeIds = GetNativeIdsFromPlatformStore();
            foreach (var device in BusinessInstances.Device.GetDevices())
            {
                bool exists = IsInPlatformStore(device, nativeIds);
                if (device.ExistsInRegistry == exists)
                    continue;
                device.ExistsInRegistry = exists;
                BusinessInstances.Device.SaveDevice(device, false);
            }
        }

        /// <summary>
        /// Gets the stored devices whose native ID is not in the platform store.
        /// </summary>
        public Device[] GetDevicesNotFoundInPlatformStore()
        {
            var nativeIds = GetNativeIdsFromPlatformStore();
            return BusinessInstances.Device.GetDevices().Where(device => !IsInPlatformStore(device, nativeIds)).ToArray();
        }

        /// <summary>
        /// Gets a device for every entry of the platform store, not saved on the server.
        /// </summary>
        public Device[] GetDevicesFromPlatformStore()
        {
            return GetNativeIdsFromPlatformStore().Select(CreateDeviceFromPlatformStore).ToArray();
        }

        /// <summary>
        /// Saves on the server the platform store's devices that no stored device refers to,
        /// leaving out those of an unsupported type or a group. Returns how many were saved.
        /// </summary>
        public int SynchronizeStoredDevicesWithPlatformStore()
        {
            var storedDevices = BusinessInstances.Device.GetDevices();
            int saved = 0;
            foreach (int nativeId in GetNativeIdsFromPlatformStore().Where(id => !storedDevices.Any(device => IsNativeId(device, id))))
            {
                var device = CreateDeviceFromPlatformStore(nativeId);
                if (device.Type == null || device.Type.ID == -1)
                    continue;
                BusinessInstances.Device.SaveDevice(device, false);
                saved++;
            }
            return saved;
        }

        /// <summary>
        /// Writes name, device code and type of every stored device that is in the platform store
        /// to its store entry, so the store follows the server.
        /// </summary>
        public void SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithPlatformStore()
        {
            var nativeIds = GetNativeIdsFromPlatformStore();
            foreach (var device in BusinessInstances.Device.GetDevices().Where(device => IsInPlatformStore(device, nativeIds)))
            {
                var type = device.Type.IsLightweight ? BusinessInstances.DeviceType.GetDeviceTypeById(device.Type.ID) : device.Type;
                ModifyDeviceInPlatformStore(device.Name, int.Parse(device.NativeID, CultureInfo.InvariantCulture), device.DeviceCode, type);
            }
        }

        private static bool IsInPlatformStore(Device device, int[] nativeIds)
        {
            return nativeIds.Any(id => IsNativeId(device, id));
        }

        private static bool IsNativeId(Device device, int nativeId)
        {
            return nativeId.ToString(CultureInfo.InvariantCulture).Equals(device.NativeID);
        }

        #endregion
    }
}
