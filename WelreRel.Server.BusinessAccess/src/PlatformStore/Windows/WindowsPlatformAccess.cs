/*
 * Gives the BusinessAccess layer its Windows entry points for the Telldus device store. Most store
 * operations go to a new TelldusCoreAccess instance on each call. The version lookup and the
 * registry-mode check read the Windows registry instead. The nested registry class picks its key
 * paths through GetTypeOfOS. That method tests for the Wow6432Node Telldus key under HKLM and
 * caches the answer in a static field, so every instance and later call sees the same type.
 */
using System;
using System.Linq;

using WelreRel.Common;
using WelreRel.Common.Entities;

using Microsoft.Win32;
using WelreRel.Common.Helpers;
using System.Globalization;

namespace WelreRel.Server.BusinessAccess.PlatformStore.Windows
{
    /// <summary>
    /// Windows access level down towards native Windows API. Serves as native access point for 
    /// the BusinessAccess layer.
    /// </summary>
    public sealed class WindowsPlatformAccess : AbstractPlatformAccess
    {
        /// <summary>
        /// Registry-backed INativeAccess. Apart from the TelldusCoreAccess calls, each of its
        /// members picks key paths through GetTypeOfOS, so they depend on its cached result.
        /// </summary>
        private class WindowsRegistryAccess : INativeAccess
        {
            /// <summary>
            /// Opens the Telldus key read-only for the detected type and returns its Version value
            /// as text. Any exception is logged and turned into the string "Error", so callers
            /// never see a throw.
            /// </summary>
            public string GetTelldusVersion()
            {
                try
                {
                    RegistryKey telldusKey;
                    switch (GetTypeOfOS())
                    {
                        case OSType.X32:
                            telldusKey = Registry.LocalMachine.OpenSubKey(WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_TELLDUS_X32, false);
                            break;

                        case OSType.X64:
                            telldusKey = Registry.LocalMachine.OpenSubKey(WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_TELLDUS_X64, false);
                            break;

                        default:
                            throw new NotSupportedException("Invalid type of OS detected.");
                    }

                    if (telldusKey == null)
                    {
                        LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__SETTINGS,
                            "Failed to open Device Key. Telldus Version cannot be determined.");
                    }
                    
                    // A missing Version value gives the supplied default of "", so the method
                    // returns "".
                    object result = telldusKey.GetValue("Version", "");

                    telldusKey.Close();

                    return result.ToString();
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__SETTINGS,
                            string.Format("Failed to get Telldus Version. Error: {0}",
                                          LogHelper.BuildExceptionString(ex)
                ));

                    return "Error";
                }
            }

            /// <summary>
            /// Runs detection only on the first call; after that the cached value is returned, even
            /// if the registry changes.
            /// </summary>
            public OSType GetTypeOfOS()
            {
                if (WindowsPlatformAccess._osType == null)
                {
                    // X64 is chosen only when the Wow6432Node Telldus key exists under HKLM; in
                    // every other case, including when Telldus is not installed at all, X32 is
                    // chosen.
                    RegistryKey machineKey64 = Registry.LocalMachine.OpenSubKey(WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_TELLDUS_X64, false);

                    if (machineKey64 != null)
                    {
                        WindowsPlatformAccess._osType = OSType.X64;

                        machineKey64.Close();
                    }
                    else
                        WindowsPlatformAccess._osType = OSType.X32;
                }
                return WindowsPlatformAccess._osType.Value;
            }

            /// <summary>
            /// Write-only property: assigning it opens the devices key for writing and stores the
            /// value as LastUsedId. If the key is missing, it logs a critical message and throws
            /// InvalidOperationException.
            /// </summary>
            private int LastID
            {
                set
                {
                    OSType type = GetTypeOfOS();
                    RegistryKey deviceKey;
                    switch (type)
                    {
                        case OSType.X32:
                            deviceKey = Registry.LocalMachine.OpenSubKey(WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X32, true);
                            break;

                        case OSType.X64:
                            deviceKey = Registry.LocalMachine.OpenSubKey(WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X64, true);
                            break;

                        default:
                            throw new ArgumentException(string.Format("Unknown OS type: {0}", type));
                    }

                    if (deviceKey == null)
                    {
                        string message = string.Format("Could not find Telldus registry key for last id. " +
                                                       "Is Tellstick drivers installed?");

                        LogHelper.Logger.LogCritical(Constants.LOG_CATEGORY__SETTINGS, message);
                        throw new InvalidOperationException(message);
                    }

                    deviceKey.SetValue("LastUsedId", value.ToString(CultureInfo.InvariantCulture), RegistryValueKind.DWord);

                    deviceKey.Close();
                }
            }

            public Device CreateDeviceFromPlatformStore(int nativeId)
            {
                return new TelldusCoreAccess().CreateDeviceFromPlatformStore(nativeId);
            }

            /// <summary>
            /// Both type cases open the same path from GetTelldusDeviceKeyName, writable. The
            /// result is null when the key does not exist, so callers must check it.
            /// </summary>
            internal RegistryKey GetTelldusDeviceKey()
            {
                RegistryKey deviceKey;
                OSType type = GetTypeOfOS();

                switch (type)
                {
                    case OSType.X32:
                        deviceKey = Registry.LocalMachine.OpenSubKey(this.GetTelldusDeviceKeyName(), true);
                        break;

                    case OSType.X64:
                        deviceKey = Registry.LocalMachine.OpenSubKey(this.GetTelldusDeviceKeyName(), true);
                        break;

                    default:
                        throw new ArgumentException(string.Format("Unknown OS type: {0}", type));
                }
                return deviceKey;
            }

            /// <summary>
            /// Maps the cached OS type to the HKLM devices path, with or without Wow6432Node.
            /// </summary>
            internal string GetTelldusDeviceKeyName()
            {
                OSType type = GetTypeOfOS();
                switch (type)
                {
                    case OSType.X32:
                        return WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X32;

                    case OSType.X64:
                        return WindowsPlatformAccess.REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X64;

                    default:
                        throw new ArgumentException(string.Format("Unknown OS type: {0}", type));
                }
            }

            public int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
            {
                return new TelldusCoreAccess().AddDeviceToPlatformStore(name, deviceCode, type);
            }

            public void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
            {
                new TelldusCoreAccess().ModifyDeviceInPlatformStore(name, nativeId, deviceCode, type);
            }

            /// <summary>
            /// Removes the device's subkey, then resets LastUsedId to the highest remaining numeric
            /// id.
            /// </summary>
            public void DeleteDeviceFromPlatformStore(int nativeId, Device[] devicesInStore)
            {
                RegistryKey deviceKey = GetTelldusDeviceKey();

                var subkeys = deviceKey.GetSubKeyNames();
                // Subkey names are compared as invariant-culture strings, so id 12 matches only a
                // subkey named "12".
                if (subkeys.Contains(nativeId.ToString(CultureInfo.InvariantCulture)))
                    deviceKey.DeleteSubKeyTree(nativeId.ToString(CultureInfo.InvariantCulture));

                deviceKey.Close();

                // Last ID must also be set
                var existingIds = this.GetNativeIdsFromPlatformStore();
                // Starting below any valid id means an empty store leaves lastId at -1.
                int lastId = -1;
                for (int i = 0; i < existingIds.Length; i++)
                    if (existingIds[i] > lastId)
                        lastId = existingIds[i];
                // For example, remaining ids {3, 7} set 7; no ids (-1) or only id 0 give 1,
                // because values that are not positive are replaced by 1.
                LastID = lastId > 0 ? lastId : 1;
            }

            /// <summary>
            /// Lists the subkeys of the devices key. If the key is missing, it logs the OS type and
            /// expected path, then throws InvalidOperationException.
            /// </summary>
            public int[] GetNativeIdsFromPlatformStore()
            {
                RegistryKey deviceKey = GetTelldusDeviceKey();
                if (deviceKey == null)
                {
                    string message = string.Format("Could not enumerate devices from registry. " +
                                                   "Are there any devices in registry?\n" +
                                                   "Type of OS is {0}\n" +
                                                   "Expected Telldus key is {1}.",
                                                   GetTypeOfOS().ToString(),
                                                   GetTelldusDeviceKeyName());

                    LogHelper.Logger.LogCritical(Constants.LOG_CATEGORY__SETTINGS, message);
                    throw new InvalidOperationException(message);
                }
                var subkeys = deviceKey.GetSubKeyNames();

                deviceKey.Close();

                int parsed;
                // Non-numeric subkey names are skipped: names {"1", "5", "abc"} yield [1, 5].
                return (from str in subkeys where int.TryParse(str, out parsed) select int.Parse(str)).ToArray();
            }
        }

        private const string REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X32 = @"Software\Telldus\Devices";
        private const string REGISTRY_KEY__HKLM__SUBKEY_TELLDUS_X32 = @"Software\Telldus";
        /// <summary>
        /// The HKCU paths are the same for both types; only the HKLM paths add Wow6432Node for X64.
        /// </summary>
        private const string REGISTRY_KEY__HKCU__SUBKEY_DEVICES_X32 = @"Software\Telldus\Devices";
        private const string REGISTRY_KEY__HKCU__SUBKEY_TELLDUS_X32 = @"Software\Telldus";

        private const string REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X64 = @"Software\Wow6432Node\Telldus\Devices";
        private const string REGISTRY_KEY__HKLM__SUBKEY_TELLDUS_X64 = @"Software\Wow6432Node\Telldus";
        private const string REGISTRY_KEY__HKCU__SUBKEY_DEVICES_X64 = @"Software\Telldus\Devices";
        private const string REGISTRY_KEY__HKCU__SUBKEY_TELLDUS_X64 = @"Software\Telldus";

        /// <summary>
        /// Process-wide cache for GetTypeOfOS; null until the first detection.
        /// </summary>
        private static OSType? _osType;

        /// <summary>
        /// This function probes the Windows system for the running Telldus Service Version.
        /// </summary>
        public override string GetTelldusVersion()
        {
            // The only store method here that reads the registry; the others below go through
            // TelldusCoreAccess.
            return new WindowsPlatformAccess.WindowsRegistryAccess().GetTelldusVersion();
        }

        /// <summary>
        /// Each call creates a fresh TelldusCoreAccess, so no state is kept between calls.
        /// </summary>
        public override Device CreateDeviceFromPlatformStore(int nativeId)
        {
            return new TelldusCoreAccess().CreateDeviceFromPlatformStore(nativeId);
        }

        internal override void DeleteDeviceFromPlatformStore(int nativeId)
        {
            new TelldusCoreAccess().DeleteDeviceFromPlatformStore(nativeId);
        }

        internal override void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
        {
            new TelldusCoreAccess().ModifyDeviceInPlatformStore(name, nativeId, deviceCode, type);
        }

        internal override int[] GetNativeIdsFromPlatformStore()
        {
            return new TelldusCoreAccess().GetNativeIdsFromPlatformStore();
        }

        internal override int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
        {
            return new TelldusCoreAccess().AddDeviceToPlatformStore(name, deviceCode, type);
        }

        /// <summary>
        /// Shared when the Telldus devices key is under the local machine, private when it is only
        /// under the current user.
        /// </summary>
        public override RegistryMode GetRegistryMode()
        {
            // Uses the cached type to choose between the Wow6432Node and plain HKLM paths.
            bool x64 = new WindowsRegistryAccess().GetTypeOfOS() == OSType.X64;
            // HKLM is checked first, so when both hives have the key, the result is SharedDevices.
            if (KeyExists(Registry.LocalMachine, x64 ? REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X64 : REGISTRY_KEY__HKLM__SUBKEY_DEVICES_X32))
                return RegistryMode.SharedDevices;
            if (KeyExists(Registry.CurrentUser, x64 ? REGISTRY_KEY__HKCU__SUBKEY_DEVICES_X64 : REGISTRY_KEY__HKCU__SUBKEY_DEVICES_X32))
                return RegistryMode.PrivateDevices;
            // Neither hive has a devices key.
            return RegistryMode.RegistryKeyNotFound;
        }

        /// <summary>
        /// The opened key is disposed straight away; only whether it exists matters.
        /// </summary>
        private static bool KeyExists(RegistryKey root, string subKey)
        {
            // OpenSubKey returns null for a missing key, so this is false in that case.
            using (RegistryKey key = root.OpenSubKey(subKey, false))
                return key != null;
        }
    }
}
