/*
 * Keeps the license name and key in system settings, decides whether that license holds, and
 * enables or disables devices to match. CheckLicenseAndAdjustDevices reads the license from the
 * settings pool and reuses the status cached in StaticStore when name and key equal the last
 * checked pair. Otherwise it computes a status from the parser plus a blocked check, then hands
 * off to the valid or invalid device handler. A blocked license is written back through
 * SaveLicenseData with a prefix on its name, which CheckLicenseBlocked strips again to recognise
 * it. PerformLicenseCheckAgainstSupportServices asks a remote service over HTTP whether the stored
 * pair is blocked and saves it the same way.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Common.Licensing;
using WelreRel.Common.Server;
using WelreRel.Server.BusinessAccess.Cache;

namespace WelreRel.Server.BusinessAccess.Helpers
{
    /// <summary>
    /// Exposes access methods for license helper functionality.
    /// </summary>
    public sealed class LicenseHelper
    {
        #region Private static data members

        /// <summary>
        /// Marker put in front of the license name to record a block; its 8 characters match the
        /// Substring(8) in CheckLicenseBlocked, so changing the text means changing that offset
        /// too.
        /// </summary>
        private const string LicenseNamePrefixBlocked = "blocked|";

        #endregion

        #region Static helper properties

        /// <summary>
        /// True once StaticStore reports more than five enabled devices, the same count of five
        /// that HandleLicenseInvalid enforces.
        /// </summary>
        public static bool NeedLicenseToEnableAllDevices
        {
            get { return StaticStore.DevicesEnabled > 5; }
        }

        #endregion

        #region Private data members

        /// <summary>
        /// Handed in by the caller and kept for the helper's lifetime; the settings and device
        /// reads and writes here go through these, except the support-services address lookup.
        /// </summary>
        private readonly BusinessAccess.SettingsAccess.SystemSettingEntity _settingAccess;
        private readonly BusinessAccess.DeviceAccess.DeviceEntity _deviceAccess;

        #endregion

        #region Private instance properties

        private BusinessAccess.SettingsAccess.SystemSettingEntity SettingAccess
        {
            get { return _settingAccess; }
        }

        private BusinessAccess.DeviceAccess.DeviceEntity DeviceAccess
        {
            get { return _deviceAccess; }
        }

        #endregion
        
        #region Constructor

        // ReSharper disable InconsistentNaming
        public LicenseHelper(ref BusinessAccess.SettingsAccess.SystemSettingEntity settingAccess, ref BusinessAccess.DeviceAccess.DeviceEntity deviceAccess)
        // ReSharper restore InconsistentNaming
        {
            // The ref parameters are only read here, so the fields keep the objects the arguments
            // held at construction; reassigning the caller's variables later does not reach this
            // helper.
            _settingAccess = settingAccess;
            _deviceAccess = deviceAccess;
        }

        #endregion

        /// <summary>
        /// Saves the given license to the system settings.
        /// </summary>
        /// <param name="licenseData">The license data represented as a 2-value container.</param>
        public void SaveLicenseData(LicenseDataContainer licenseData)
        {
            // Each setting is looked up by name; a missing one is created below and always saved,
            // an existing one is saved only when its value differs.
            var licenseKeySetting = this.SettingAccess.GetSystemSettingByName("LicenseKey");
            var licenseNameSetting = this.SettingAccess.GetSystemSettingByName("LicenseName");

            var keySettingChanged = false;
            var nameSettingChanged = false;
            if (licenseKeySetting != null)
            {
                // A change is flagged when exactly one side is null or when the two values are not
                // equal; e.g. stored null and a new key flag it, equal strings on both sides do
                // not.
                if ((licenseKeySetting.Value == null && licenseData.Key != null) || (licenseKeySetting.Value != null && licenseData.Key == null))
                    keySettingChanged = true;
                else if (licenseData.Key != null && (!licenseData.Key.Equals(licenseKeySetting.Value)) || (licenseKeySetting.Value != null && !licenseKeySetting.Value.Equals(licenseData.Key)))
                    keySettingChanged = true;

                // The in-memory value is replaced either way, but it is persisted only when
                // keySettingChanged is set.
                licenseKeySetting.Value = licenseData.Key;
            }
            else
            {
                // A new setting is a deletable, writable string setting holding the given key,
                // which may itself be null.
                licenseKeySetting = new SystemSetting { CanBeDeleted = true, DataType = "System.String", IsLightweight = false, Name = "LicenseKey", ReadOnly = false, Value = licenseData.Key };

                // always save a newly created setting
                keySettingChanged = true;
            }

            if (licenseNameSetting != null)
            {
                if ((licenseNameSetting.Value == null && licenseData.Name != null) || (licenseNameSetting.Value != null && licenseData.Name == null))
                    nameSettingChanged = true;
                else if (licenseData.Name != null && (!licenseData.Name.Equals(licenseNameSetting.Value)) || (licenseNameSetting.Value != null && !licenseNameSetting.Value.Equals(licenseData.Name)))
                    nameSettingChanged = true;

                licenseNameSetting.Value = licenseData.Name;
            }
            else
            {
                licenseNameSetting = new SystemSetting { CanBeDeleted = true, DataType = "System.String", IsLightweight = false, Name = "LicenseName", ReadOnly = false, Value = licenseData.Name };

                // always save a newly created setting
                nameSettingChanged = true;
            }

            // The name is saved before the key, so if the key save throws, the name change is
            // already stored.
            if (nameSettingChanged)
                this.SettingAccess.SaveSystemSetting(licenseNameSetting);

            if (keySettingChanged)
                this.SettingAccess.SaveSystemSetting(licenseKeySetting);
        }

        /// <summary>
        /// Only a Valid result from the parser is checked further against the blocked rules; any
        /// other status is returned unchanged. containerRepresentsStoredValue decides whether a
        /// blocked license is written back to the settings.
        /// </summary>
        public LicenseStatus GetLicenseStatus(LicenseDataContainer licenseData, bool containerRepresentsStoredValue)
        {
            var status = LicenseParser.GetLicenseStatus(licenseData, LicenseNamePrefixBlocked, DateStamp.BuildTime);
            if (status == LicenseStatus.Valid)
            {
                var blockedResult = CheckLicenseBlocked(licenseData, containerRepresentsStoredValue);
                // A blocked license turns Valid into Invalid.
                if (blockedResult)
                    return LicenseStatus.Invalid;
            }

            return status;
        }

        /// <summary>
        /// Checks the license and disables overflow of devices if needed.
        /// </summary>
        /// <returns>
        /// Returns true if some devices was enabled or disabled because of license checking.
        /// </returns>
        public bool CheckLicenseAndAdjustDevices()
        {
            var licenseData = SettingsPool.LicenseData;
            LicenseStatus? status = null;
            var valid = true;
            // Cache shortcut: needs a non-empty name and key and an earlier stored status. If the
            // pair equals the last checked one, that status is reused and valid is cleared; e.g. a
            // pair checked before as Valid returns false here without touching any device.
            if (!string.IsNullOrEmpty(licenseData.Key) && !string.IsNullOrEmpty(licenseData.Name) && StaticStore.LicenseStatusChecked.HasValue)
            {
                var lastCheckedData = StaticStore.LicenseDataChecked.Value;
                if (licenseData.Name.Equals(lastCheckedData.Name) && licenseData.Key.Equals(lastCheckedData.Key))
                {
                    status = StaticStore.LicenseStatusChecked.Value;
                    valid = false;
                }
            }

            // On a cache miss the status is computed with containerRepresentsStoredValue true, so
            // a blocked result is not saved again, and the pair and status are stored for the next
            // call.
            if (!status.HasValue)
            {
                status = GetLicenseStatus(licenseData, true);

                StaticStore.LicenseDataChecked = new LicenseDataContainer {Name = licenseData.Name, Key = licenseData.Key};
                StaticStore.LicenseStatusChecked = status;
            }


            // Valid re-enables devices only after a fresh check; OutOfDate and Invalid go to
            // invalid handling, and any other status does too after a warning.
            switch (status.Value)
            {
                case LicenseStatus.Valid:
                    if (valid)
                        return HandleLicenseValid();
                    return false;
                case LicenseStatus.OutOfDate:
                case LicenseStatus.Invalid:
                    return HandleLicenseInvalid();
                default:
                    LogHelper.Logger.LogWarning("BusinessAccess - Licensing",
                                                string.Format("License status {0} is invalid. License is handled as invalid.", status));
                    return HandleLicenseInvalid();
            }
        }

        /// <summary>
        /// Clears the DisabledByServer flag on each device that has it, saving each, and returns
        /// true if at least one changed; Enabled itself is left as it is.
        /// </summary>
        private bool HandleLicenseValid()
        {
            var result = false;
            foreach (var diffDevice in this.DeviceAccess.GetDevices().Where(d => d.DisabledByServer))
            {
                if (diffDevice == null)
                {
                    LogHelper.Logger.LogError("BusinessAccess - Licensing", "Found nullable device after returned data from device access.");
                    // Logs and throws on a null entry; devices handled before it stay saved.
                    throw new NullReferenceException("Found nullable device after returned data from device access.");
                }

                result = true;
                diffDevice.DisabledByServer = false;
                this.DeviceAccess.SaveDevice(diffDevice, false);
                LogHelper.Logger.LogStatus("BusinessAccess - Licensing", string.Format("Device with id {0} and name {1} was previously disabled by server but is now enabled due to valid license.", diffDevice.ID, diffDevice.Name ?? "N/A"));
            }

            return result;
        }

        /// <summary>
        /// Keeps at most five devices that are enabled and not disabled by the server. The device
        /// list is fetched twice, once per filter.
        /// </summary>
        public bool HandleLicenseInvalid()
        {
            var result = false;
            var disabledDevices = this.DeviceAccess.GetDevices().Where(d => d.DisabledByServer || !d.Enabled).ToArray();
            var enabledDevices = this.DeviceAccess.GetDevices().Where(d => !d.DisabledByServer && d.Enabled).ToArray();
            // Example: 8 such devices give diff 3, so the first three in GetDevices order are
            // disabled, flagged DisabledByServer and saved, leaving five, and the result is true.
            if (enabledDevices.Length > 5)
            {
                var diff = enabledDevices.Length - 5;
                for (var i = 0; i < enabledDevices.Length && diff > 0; i++)
                {
                    diff--;
                    result = true;
                    enabledDevices[i].Enabled = false;
                    enabledDevices[i].DisabledByServer = true;
                    this.DeviceAccess.SaveDevice(enabledDevices[i], false);
                    LogHelper.Logger.LogStatus("BusinessAccess - Licensing", string.Format("Device with id {0} and name {1} was previously disabled by server but is now enabled due to valid license.", enabledDevices[i].ID, enabledDevices[i].Name ?? "N/A"));
                }
            }
            else if (disabledDevices.Length > 0 && enabledDevices.Length < 5)
            {
                for (int i = 0; i < disabledDevices.Length; i++)
                {
                    disabledDevices[i].DisabledByServer = false;
                    this.DeviceAccess.SaveDevice(disabledDevices[i], false);
                    LogHelper.Logger.LogStatus("BusinessAccess - Licensing", string.Format("Device with id {0} and name {1} was previously disabled by server but is now enabled due to deleted devices.", disabledDevices[i].ID, disabledDevices[i].Name ?? "N/A"));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns silently when either setting or its value is missing. Any exception on the way,
        /// from the download, XML parsing or bool.Parse, is logged as a warning and not rethrown.
        /// </summary>
        public void PerformLicenseCheckAgainstSupportServices()
        {
            try
            {
                var licenseKeySetting = this.SettingAccess.GetSystemSettingByName("LicenseKey");
                var licenseNameSetting = this.SettingAccess.GetSystemSettingByName("LicenseName");

                if (licenseKeySetting == null || licenseKeySetting.Value == null)
                    return;

                if (licenseNameSetting == null || licenseNameSetting.Value == null)
                    return;

                var key = (licenseKeySetting.Value).ToString();
                var name = (licenseNameSetting.Value).ToString();

                var result = GetLicenseResultStringFromSupportServices(name, key);
                // DTD processing is prohibited and no resolver is set, so the response cannot pull
                // in DTDs or external entities.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var xpathdoc = new XPathDocument(XmlReader.Create(new System.IO.StringReader(result), readerSettings));
                var nav = xpathdoc.CreateNavigator();
                // Selects the document element; its text must parse as a boolean such as "true" or
                // "False", otherwise bool.Parse throws and the catch logs it.
                var iterator = nav.Select("*");

                if (!iterator.MoveNext())
                {
                    // if no error occured, assume no block on the license
                    return;
                }

                var data = iterator.Current.Value;

                var blocked = bool.Parse(data);
                // Only true saves anything; false leaves the settings unchanged.
                if (blocked)
                    SaveLicenseAsBlocked(name, key);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Licensing",
                                            string.Format("Failed to perform block check. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        /// <summary>
        /// A null name returns without saving. The prefix is added only if the name does not
        /// already start with it (case-sensitive), so repeated blocks do not stack it: "Name"
        /// becomes "blocked|Name", "blocked|Name" stays as is.
        /// </summary>
        private void SaveLicenseAsBlocked(string licenseName, string licenseKey)
        {
            if (licenseName == null)
                return;

            string name;
            if (!licenseName.StartsWith(LicenseNamePrefixBlocked))
                name = LicenseNamePrefixBlocked + licenseName;
            else
                name = licenseName;

            var licenseData = new LicenseDataContainer { Name = name, Key = licenseKey };


            this.SaveLicenseData(licenseData);
        }

        /// <summary>
        /// The base address comes from the SupportServicesBaseAddress setting, read through
        /// BusinessInstances rather than SettingAccess; name and key are escaped into the query
        /// string.
        /// </summary>
        private string GetLicenseResultStringFromSupportServices(string licenseName, string licenseKey)
        {
            var addr = BusinessInstances.SystemSetting.GetSystemSettingByName("SupportServicesBaseAddress").Value;

            var sslChecker = new WebClient();
            string result;
            var url = string.Format("{0}/supportservices/licenses/blocked?licensename={1}&licensekey={2}", addr, Uri.EscapeDataString(licenseName), Uri.EscapeDataString(licenseKey));
            // On Linux the raw bytes are decoded with code page 1252; elsewhere DownloadString
            // picks the encoding.
            if (PlatformHelper.GetPlatform() == OSPlatform.Linux)
            {
                var data = sslChecker.DownloadData(url);
                result = Encoding.GetEncoding(1252).GetString(data);
            }
            else
            {
                result = sslChecker.DownloadString(url);
            }

            return result;
        }

        /// <summary>
        /// Compares the trimmed, lower-cased name and trimmed key against a fixed list of pairs.
        /// With no match, the stored license in the settings pool counts as blocked when its name
        /// carries the prefix and the rest equals the given name and key.
        /// </summary>
        private bool CheckLicenseBlocked(LicenseDataContainer licenseData, bool containerRepresentsStoredValue)
        {
            var blocked = false;

            // Both Name and Key must be non-null here, or a NullReferenceException is thrown.
            var lowerName = licenseData.Name.ToLower().Trim();
            var key = licenseData.Key.Trim();

            // TEMP
            switch (lowerName)
            {
                case "alex example":
                    {
                        if (key == "LICENSE-KEY-PLACEHOLDER-1")
                            blocked = true;
                        break;
                    }
                case "user1@mail.example":
                    {
                        if (key == "LICENSE-KEY-PLACEHOLDER-2")
                            blocked = true;
                        break;
                    }
                case "user2@mail.example":
                    {
                        if (key == "LICENSE-KEY-PLACEHOLDER-3")
                            blocked = true;
                        break;
                    }
                case "user3@mail.example":
                    {
                        if (key == "LICENSE-KEY-PLACEHOLDER-4")
                            blocked = true;
                        break;
                    }
                case "user4@mail.example":
                    {
                        if (key == "LICENSE-KEY-PLACEHOLDER-5")
                            blocked = true;
                        break;
                    }
            }
            // END TEMP

            if (blocked)
            {
                // A list match is written to the settings only when the container did not come
                // from them; the lower-cased name is what gets saved.
                if (!containerRepresentsStoredValue)
                {
                    // yeah, we should not save it using the given license but there is no harm in doing so... for now
                    SaveLicenseAsBlocked(lowerName, key);
                }
            }
            else
            {
                var data = SettingsPool.LicenseData;
                var sysName = data.Name.ToLower().Trim();

                // The stored name is lower-cased before the prefix test and must be longer than 8
                // characters. Example: stored "Blocked|Name" becomes "blocked|name", Substring(8)
                // gives "name", which matches a given "Name" once lowered, provided the trimmed
                // keys are equal (case-sensitive).
                if (sysName.Length > 8)
                {
                    if (sysName.StartsWith(LicenseNamePrefixBlocked))
                    {
                        sysName = sysName.Substring(8);
                        if (sysName == lowerName && data.Key.Trim() == key)
                        {
                            blocked = true;
                        }
                    }
                }
            }

            return blocked;
        }
    }
}
