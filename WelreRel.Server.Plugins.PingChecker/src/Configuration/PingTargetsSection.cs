using System.Configuration;
using System.Xml;

namespace WelreRel.Server.Plugins.PingChecker.Configuration
{
    /// <summary>
    /// Root of the welreRel.pingCheckerPlugin section that ConfigSectionLoader opens. Plugin reads
    /// only its PingTargets collection.
    /// </summary>
    class PingTargetsSection : ConfigurationSection
    {
        // Declare a Name property of type string.
        [ConfigurationProperty("name",
                                DefaultValue = "Devices",
                                IsRequired = true,
                                IsKey = false)]
        [StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\",
                        MinLength = 1, MaxLength = 60)]
        public string Name
        {
            // The attribute validator limits the name to between 1 and 60 characters and rejects
            // spaces and the listed punctuation whenever the value is set or loaded.
            get
            {
                return (string)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }

        /// <summary>
        /// Maps a single pingTarget child element, separate from the pingTargets collection that
        /// drives the timers.
        /// </summary>
        [ConfigurationProperty("pingTarget")]
        public PingTargetConfigurationElement Switch
        {
            get
            {
                return (PingTargetConfigurationElement)this["pingTarget"];
            }
        }

        [ConfigurationProperty("pingTargets", IsDefaultCollection = false)]
        public PingTargetsConfigurationCollection PingTargets
        {
            get
            {
                return (PingTargetsConfigurationCollection)this["pingTargets"];
            }
        }

        /// <summary>
        /// Both overrides defer straight to the base class.
        /// </summary>
        protected override void DeserializeSection(XmlReader reader)
        {
            base.DeserializeSection(reader);
        }

        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
