/*
 * Maps one device entry in the configuration file to five required string attributes: name,
 * levels, step interval and time window. The plugin parses these strings itself when it builds its
 * device list. The constructor that takes a name is used when the collection creates an element
 * from an element name.
 */
#region
using System.Configuration;
#endregion

namespace WelreRel.Server.Plugins.WakeUpLight.Configuration
{
    public class WakeUpLightDeviceConfigurationElement : ConfigurationElement
    {

        public WakeUpLightDeviceConfigurationElement(string newDeviceName)
        {
            DeviceName = newDeviceName;
        }

        public WakeUpLightDeviceConfigurationElement()
        {

        }
        [ConfigurationProperty("deviceName", IsRequired = true)]
        public string DeviceName
        {
            get { return (string)this["deviceName"]; }
            set { this["deviceName"] = value; }
        }

        [ConfigurationProperty("levels", IsRequired = true)]
        public string Levels
        {
            get { return (string)this["levels"]; }
            set { this["levels"] = value; }
        }

        [ConfigurationProperty("levelIntervalMs", IsRequired = true)]
        public string LevelIntervalMs
        {
            get { return (string)this["levelIntervalMs"]; }
            set { this["levelIntervalMs"] = value; }
        }

        [ConfigurationProperty("validFromTime", IsRequired = true)]
        public string ValidFromTime
        {
            get { return (string)this["validFromTime"]; }
            set { this["validFromTime"] = value; }
        }

        [ConfigurationProperty("validToTime", IsRequired = true)]
        public string ValidToTime
        {
            get { return (string)this["validToTime"]; }
            set { this["validToTime"] = value; }
        }

        /// <summary>
        /// Delegates unchanged to the base serialization.
        /// </summary>
        protected override bool SerializeElement(System.Xml.XmlWriter writer, bool serializeCollectionKey)
        {
            return base.SerializeElement(writer, serializeCollectionKey);
        }

        /// <summary>
        /// Delegates unchanged to the base implementation.
        /// </summary>
        protected override bool IsModified()
        {
            return base.IsModified();
        }
    }
}
