using System.Configuration;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Configuration
{
    /// <summary>
    /// The configuration section holding the plugin's data source settings.
    /// </summary>
    public class ResettableValueTimerSection : ConfigurationSection
    {
        /// <summary>
        /// A configuration property to allow programmatic access to gettable
        /// and settable attributes associated with the section's name attribute.
        /// </summary>
        [ConfigurationProperty("name", DefaultValue = "DataSources", IsRequired = true, IsKey = false)]
        [StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 60)]
        public string Name
        {
            // The validator rejects empty values, values longer than 60 characters and any of the
            // listed characters, including a space.
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// A configuration property to allow programmatic access to gettable
        /// and settable attributes associated with the section's data source configuration property.
        /// </summary>
        [ConfigurationProperty("dataSource")]
        public ResettableValueTimerConfigurationElement Switch
        {
            // A single dataSource element; the plugin reads only the dataSources collection, not
            // this one.
            get
            {
                return (ResettableValueTimerConfigurationElement)this["dataSource"];
            }
        }

        /// <summary>
        /// A configuration property to allow programmatic access to gettable
        /// and settable attributes associated with the section's set of data sources.
        /// </summary>
        [ConfigurationProperty("dataSources", IsDefaultCollection = false)]
        public ResettableValueTimerDataSourcesConfigurationsCollection DataSources
        {
            // The plugin reads only this collection; if it is empty, no timers are created and the
            // plugin never requests an action.
            get
            {
                return (ResettableValueTimerDataSourcesConfigurationsCollection)this["dataSources"];
            }
        }

        /// <summary>
        /// A method used to do configuration write-back to the config file regarding this configuration section.
        /// </summary>
        /// <param name="parentElement"></param>
        /// <param name="name"></param>
        /// <param name="saveMode"></param>
        /// <returns></returns>
        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
