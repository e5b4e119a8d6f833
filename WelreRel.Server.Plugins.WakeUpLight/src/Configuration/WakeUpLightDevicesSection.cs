/*
 * Defines the root configuration section read by the plugin. It has a validated name attribute, a
 * single device element and a devices collection of per-device settings. It is created by the
 * configuration system when the mapped file is opened.
 */
#region
using System;
using System.Configuration;
#endregion

namespace WelreRel.Server.Plugins.WakeUpLight.Configuration
{
    class WakeUpLightDevicesSection : ConfigurationSection
    {
        // Create a "name" attribute.
        [ConfigurationPropertyAttribute("name", DefaultValue = "Devices", IsRequired = true, IsKey = false)]
        [StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 60)]
        public String Name
        {
            get
            {
                return (String)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }

        [ConfigurationPropertyAttribute("device")]
        public WakeUpLightDeviceConfigurationElement Switch
        {
            get
            {
                return ((WakeUpLightDeviceConfigurationElement)(base["device"]));
            }
        }

        /// <summary>
        /// Mapped to the devices element, whose children use the collection's add, remove and clear
        /// directives.
        /// </summary>
        [ConfigurationPropertyAttribute("devices", IsDefaultCollection = false)]
        public WakeUpLightDevicesConfigurationsCollection Devices
        {
            get
            {
                return (WakeUpLightDevicesConfigurationsCollection)this["devices"];
            }
        }
        /// <summary>
        /// Delegates unchanged to the base serialization.
        /// </summary>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
