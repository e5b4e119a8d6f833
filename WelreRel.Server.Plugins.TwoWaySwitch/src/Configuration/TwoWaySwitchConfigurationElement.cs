/*
 * Defines one two-way switch entry, which the .NET configuration system reads and writes through
 * the base indexer keyed by attribute name. Each of the three properties maps to a required XML
 * attribute and is stored as a string, so listener codes and the threshold reach callers unparsed.
 * The collection type creates these elements and keys them by target code.
 */
using System.Configuration;
using System.Xml;
using WelreRel.Server.Plugins.TwoWaySwitch.Containers;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Configuration
{
    public class TwoWaySwitchConfigurationElement : ConfigurationElement
    {
        public TwoWaySwitchConfigurationElement(string newTwoWaySwitchTargetCode, string newTwoWaySwitchListenerCodes)
        {
            TwoWaySwitchTargetCode = newTwoWaySwitchTargetCode;
            TwoWaySwitchListenerCodes = newTwoWaySwitchListenerCodes;
        }
        /// <summary>
        /// Sets only the target code. The collection uses this constructor when it creates an
        /// element by name, so listener codes and threshold stay unset until the XML attributes are
        /// read.
        /// </summary>
        public TwoWaySwitchConfigurationElement(string newName)
        {
            TwoWaySwitchTargetCode = newName;
        }
        public TwoWaySwitchConfigurationElement()
        {
        }

        [ConfigurationProperty("twoWaySwitchTargetCode", IsRequired = true)]
        public string TwoWaySwitchTargetCode
        {
            get { return (string)this["twoWaySwitchTargetCode"]; }
            set { this["twoWaySwitchTargetCode"] = value; }
        }

        [ConfigurationProperty("twoWaySwitchListenerCodes", IsRequired = true)]
        public string TwoWaySwitchListenerCodes
        {
            get { return (string)this["twoWaySwitchListenerCodes"]; }
            set { this["twoWaySwitchListenerCodes"] = value; }
        }

        /// <summary>
        /// Kept as text, with no parsing or range check here.
        /// </summary>
        [ConfigurationProperty("commandThresholdMs", IsRequired = true)]
        public string CommandThreshold
        {
            get { return (string)this["commandThresholdMs"]; }
            set { this["commandThresholdMs"] = value; }
        }

        /// <summary>
        /// Both overrides only defer to the base, so serialization and change tracking keep the
        /// framework defaults.
        /// </summary>
        protected override bool SerializeElement(
            XmlWriter writer,
            bool serializeCollectionKey
            )
        {
            return base.SerializeElement(writer, serializeCollectionKey);
        }

        protected override bool IsModified()
        {
            return base.IsModified();
        }
    }
}
