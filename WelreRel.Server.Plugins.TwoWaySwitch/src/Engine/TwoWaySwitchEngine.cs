/*
 * Rewrites incoming device events from a two-way switch's listener codes so the server treats them
 * as events of the switch's target device. OnDeviceEventReceived looks up the event's device code
 * with GetTwoWaySwitchConfigurationItem. That lookup reloads the plugin's own configuration file
 * through ConfigSectionLoader on every call. Repeats for the same target are dropped within the
 * configured command threshold, tracked in _lastHandedOn, which persists across calls. Every
 * decision and configuration failure is reported through EventLogWriteRequestSent rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Server.Plugins.TwoWaySwitch.Configuration;
using WelreRel.Server.Plugins.TwoWaySwitch.Containers;
using WelreRel.Server.Plugins.TwoWaySwitch.Events;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Engine
{
    public sealed class TwoWaySwitchEngine
    {
        private const string SectionName = "welreRel.twoWaySwitchPlugin";
        private const string ParamKeyDeviceCode = "DeviceCode";

        public event EventLogWriteHandler EventLogWriteRequestSent;

        /// <summary>
        /// When each target code was last handed on, for the command threshold.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastHandedOn = new Dictionary<string, DateTime>();

        /// <summary>
        /// An event from one of a switch's listener codes is handed on as its target device: the
        /// device code becomes the target code and the device's own identity keys are dropped, so
        /// the server takes the event for the target. A repeat within the threshold is not handed
        /// on.
        /// </summary>
        public bool OnDeviceEventReceived(IDictionary<string, object> eventParams)
        {
            object deviceCode;
            // A missing or null device code means the event is not from a switch; false leaves the
            // dictionary untouched.
            if (!eventParams.TryGetValue(ParamKeyDeviceCode, out deviceCode) || deviceCode == null) return false;

            TwoWaySwitchConfigurationItem? configurationItem = GetTwoWaySwitchConfigurationItem(deviceCode.ToString());
            if (!configurationItem.HasValue) return false;

            string targetCode = configurationItem.Value.TwoWaySwitchTargetCode;
            DateTime now = DateTime.Now;
            DateTime last;
            // The throttle is keyed by target code, so all listener codes of one switch share it.
            // With a 500 ms threshold, an event 300 ms after the last handed-on one is dropped. A
            // dropped event does not move the timestamp, so the window runs from the last event
            // actually handed on.
            if (_lastHandedOn.TryGetValue(targetCode, out last) && now - last < configurationItem.Value.CommandThreshold)
            {
                FireEventLogWriteRequestSent(EventLogEntryType.Information, string.Format("Ignoring repeated event from {0} within the command threshold.", deviceCode));
                return false;
            }
            _lastHandedOn[targetCode] = now;

            // The caller's dictionary is changed in place; returning true tells the caller to pass
            // on this rewritten event.
            eventParams[ParamKeyDeviceCode] = targetCode;
            eventParams.Remove("DeviceId");
            eventParams.Remove("DeviceNativeId");
            eventParams.Remove("DeviceName");
            FireEventLogWriteRequestSent(EventLogEntryType.Information, string.Format("Handing on event from {0} to {1}.", deviceCode, targetCode));
            return true;
        }

        private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg)
        {
            if (EventLogWriteRequestSent != null)
            {
                // Without a subscriber, log messages are silently discarded.
                EventLogWriteRequestSent(this, new EventLogEventArgs(type, msg));
            }
        }

        /// <summary>
        /// The first switch listing the code wins. Listener codes are separated by ';', e.g.
        /// "123:1;456:2". Any failure to read the configuration is logged and means no switch.
        /// </summary>
        public TwoWaySwitchConfigurationItem? GetTwoWaySwitchConfigurationItem(string listenerCode)
        {
            try
            {
                TwoWaySwitchSection section = GetSection();
                for (int i = 0; i < section.Switches.Count; i++)
                {
                    // Codes are trimmed, so "123:1; 456:2" still matches "456:2"; matching is
                    // exact and case-sensitive.
                    List<string> listenerCodes = section.Switches[i].TwoWaySwitchListenerCodes.Split(';').Select(c => c.Trim()).ToList();
                    if (listenerCodes.Contains(listenerCode))
                    {
                        return new TwoWaySwitchConfigurationItem
                                   {
                                       TwoWaySwitchTargetCode = section.Switches[i].TwoWaySwitchTargetCode,
                                       TwoWaySwitchListenerCodes = listenerCodes,
                                       CommandThreshold = TimeSpan.FromMilliseconds(double.Parse(section.Switches[i].CommandThreshold, CultureInfo.InvariantCulture))
                                   };
                    }
                }
            }
            catch (Exception ex)
            {
                FireEventLogWriteRequestSent(EventLogEntryType.Error, string.Format("Failed to read configuration item. Error: {0}", ex.Message));
            }
            return null;
        }

        /// <summary>
        /// The configuration file is "<assembly path>.config", read again on every event.
        /// </summary>
        private TwoWaySwitchSection GetSection()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            // The same path serves as the assembly that defines the section type and, with
            // ".config" appended, as the file to read.
            TwoWaySwitchSection section = new ConfigSectionLoader<TwoWaySwitchSection>().GetCustomConfig(path, path + ".config", SectionName);
            if (section == null)
            {
                throw new ConfigurationErrorsException("Failed to load section " + SectionName + " in configuration. Check that configuration file " + path + ".config exists and that a section named " + SectionName + " exists in the configuration file.");
            }
            return section;
        }

        private class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection
        {
            private Assembly _configurationDefiningAssembly;

            public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName)
            {
                // The handler is attached before the configuration is opened so that resolving the
                // section's declared type can fall back to the plugin assembly. While attached, it
                // answers every failed resolve in the domain with that assembly.
                AppDomain.CurrentDomain.AssemblyResolve += ConfigResolveEventHandler;
                _configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                // The as-cast yields null when the section is absent or of another type, which
                // GetSection turns into an exception.
                TConfig configSection = configuration.GetSection(sectionName) as TConfig;
                AppDomain.CurrentDomain.AssemblyResolve -= ConfigResolveEventHandler;

                return configSection;
            }

            private Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
            {
                return _configurationDefiningAssembly;
            }
        }
    }
}
