/*
 * Root configuration section that holds a name, one standalone switch element and a keyed
 * collection of switch elements.
 */
using System.Configuration;
using WelreRel.Server.Plugins.TwoWaySwitch.Containers;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Configuration
{
    public class TwoWaySwitchSection : ConfigurationSection
    {
        /// <summary>
        /// The value must be 1 to 60 characters and contain none of the listed characters,
        /// including space. "Switches" is used when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("name",
            DefaultValue = "Switches",
            IsRequired = true,
            IsKey = false)]
        [StringValidator(InvalidCharacters = @" ~!@#$%^&*()[]{}/;'""|\",
          MinLength = 1, MaxLength = 60)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("switch")]
        public TwoWaySwitchConfigurationElement Switch
        {
            get
            {
                return (TwoWaySwitchConfigurationElement)this["switch"];
            }
        }

        /// <summary>
        /// Because IsDefaultCollection is false, entries must sit inside a child switches element
        /// rather than directly in the section.
        /// </summary>
        [ConfigurationProperty("switches",
            IsDefaultCollection = false)]
        public TwoWaySwitchesConfigurationsCollection Switches
        {
            get
            {
                return (TwoWaySwitchesConfigurationsCollection)this["switches"];
            }
        }

        protected override string SerializeSection(ConfigurationElement parentElement,
            string name,
            ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
