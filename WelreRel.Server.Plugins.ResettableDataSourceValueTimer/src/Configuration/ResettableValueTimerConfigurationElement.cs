using System;
using System.Configuration;
using System.Xml;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Configuration
{
    /// <summary>
    /// A class to manage the individual datasource-related configuration entries
    /// from the plugin's configuration file containing the
    /// configuration regarding the plugin-specific data entries. 
    /// </summary>
    public class ResettableValueTimerConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// An initializing constructor overload.
        /// </summary>
        /// <param name="newDataSourceId">The datasource id whose elements we wish to initialize.</param>
        public ResettableValueTimerConfigurationElement(string newDataSourceId)
        {
            // Used by the collection's named CreateNewElement, which passes the element name in as
            // the data source id.
            DataSourceId = newDataSourceId;
        }

        /// <summary>
        /// A base initializing constructor.
        /// </summary>
        public ResettableValueTimerConfigurationElement()
        {
        }

        /// <summary>
        /// A configuration element representing the data source's id.
        /// </summary>
        [ConfigurationProperty("dataSourceId", IsRequired = true)]
        public string DataSourceId
        {
            // All settings are stored as strings and parsed by the plugin. A bad value shows up as
            // a parse exception when the plugin is built, not as a configuration error.
            get { return (string)this["dataSourceId"]; }
            set { this["dataSourceId"] = value; }
        }

        /// <summary>
        /// A configuration element representing the trigger value associated with the data source.
        /// </summary>
        [ConfigurationProperty("triggerValue", IsRequired = true)]
        public string TriggerValue
        {
            get { return (string)this["triggerValue"]; }
            set { this["triggerValue"] = value; }
        }

        /// <summary>
        /// A configuration element representing the reset value to be injected into the data source.
        /// </summary>
        [ConfigurationProperty("resetValue", IsRequired = true)]
        public string ResetValue
        {
            get { return (string)this["resetValue"]; }
            set { this["resetValue"] = value; }
        }

        /// <summary>
        /// A configuration element representing the time (in milliseconds) to wait before
        /// checking the data source's value.
        /// </summary>
        [ConfigurationProperty("resetTimerMs", IsRequired = true)]
        public string ResetTimerMs
        {
            // Parsed with Double.Parse in the current culture, so a decimal separator that differs
            // from the culture's fails or is misread. Timer also rejects zero or negative
            // intervals.
            get { return (string)this["resetTimerMs"]; }
            set { this["resetTimerMs"] = value; }
        }

        /// <summary>
        /// A configuration element representing whether or not to reset the timer if the data
        /// source value being checked at the end of the timer's timing cycle is an additional
        /// instance of the trigger value for that data source.
        /// </summary>
        [ConfigurationProperty("resetTimerOnNewTriggerValue", IsRequired = true)]
        public string ResetTimerOnNewTriggerValue
        {
            // Must be "true" or "false" in any case; Boolean.Parse throws on "1", "yes" or an
            // empty value.
            get { return (string)this["resetTimerOnNewTriggerValue"]; }
            set { this["resetTimerOnNewTriggerValue"] = value; }
        }

        /// <summary>
        /// A configuration element representing whether or not to use the data source's expiration for an inserted value.
        /// </summary>
        [ConfigurationProperty("useExpirationSettingFromDataSource", IsRequired = true)]
        public string UseExpirationSettingFromDataSource
        {
            get { return (string)this["useExpirationSettingFromDataSource"]; }
            set { this["useExpirationSettingFromDataSource"] = value; }
        }

        /// <summary>
        /// A configuration element representing a TimeSpan value associated with the datasource value's expiration
        /// that is not used if the useExpirationSettingFromDataSource is true.
        /// </summary>
        [ConfigurationProperty("specifiedExpirationTime", IsRequired = true)]
        public string SpecifiedExpirationTime
        {
            // Required even when useExpirationSettingFromDataSource is true. A value that does not
            // parse as TimeSpan becomes zero rather than raising an error.
            get { return (string)this["specifiedExpirationTime"]; }
            set { this["specifiedExpirationTime"] = value; }
        }

        /// <summary>
        /// The DeserializeElement method in used to process the xml entry for 
        /// a given entry from the datasources collection associated with the entry.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="serializeCollectionKey"></param>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            base.DeserializeElement(reader, serializeCollectionKey);
        }

        /// <summary>
        /// A method used to do configuration monitoring and write-back to the config file.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="serializeCollectionKey"></param>
        /// <returns></returns>
        protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey)
        {
            return base.SerializeElement(writer, serializeCollectionKey);
        }

        /// <summary>
        /// A method used to indicate whether or not the element has been modified.
        /// </summary>
        /// <returns></returns>
        protected override bool IsModified()
        {
            return base.IsModified();
        }
    }
}
