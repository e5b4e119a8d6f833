using System.Configuration;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Configuration
{
    /// <summary>
    /// A class to manage individual datasource-related configuration entries
    /// from the plugin's configuration file containing the
    /// configuration regarding the plugin-specific data entries for a collection
    /// of plugin-defined datasources. 
    /// </summary>
    public class ResettableValueTimerDataSourcesConfigurationsCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// The CollectionType property defines the manner in which actions are 
        /// allowed to operate over the collection.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            // AddRemoveClearMapAlternate allows add, remove and clear directives inside the
            // dataSources element.
            get { return ConfigurationElementCollectionType.AddRemoveClearMapAlternate; }
        }

        /// <summary>
        /// The CreateNewElement overrideable method to support dynamic
        /// generation of a collection entry.
        /// </summary>
        /// <returns>A ResettableValueTimerConfigurationElement instance.</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            return new ResettableValueTimerConfigurationElement();
        }

        /// <summary>
        /// The CreateNewElement overrideable method to support dynamic generation
        /// of a collection entry using a provided descriptor name.
        /// </summary>
        /// <param name="elementName">The descriptor name to apply to the element.</param>
        /// <returns>A ResettableValueTimerConfigurationElement instance.</returns>
        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            return new ResettableValueTimerConfigurationElement(elementName);
        }

        /// <summary>
        /// The GetElementKey overrideable method supporting datasource-oriented collection access.
        /// </summary>
        /// <param name="element">The ResettableDataSourceConfigurationElement instance whose element key is needed.</param>
        /// <returns>The DataSourceId value associated with the element instance.</returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The id string is the key, so two entries with the same dataSourceId collide, and ids
            // differing only in text form, such as "5" and "05", count as distinct.
            return ((ResettableValueTimerConfigurationElement)element).DataSourceId;
        }
        
        /// <summary>
        /// The AddElementName property provides support for an add action associated with the collection.
        /// </summary>
        public new string AddElementName
        {
            get { return base.AddElementName; }
            set { base.AddElementName = value; }
        }

        /// <summary>
        /// The ClearElementName property provides support for a clear action associated with the collection.
        /// </summary>
        public new string ClearElementName
        {
            get { return base.ClearElementName; }
            set { base.ClearElementName = value; }
        }

        /// <summary>
        /// The RemoveElementName property provides support for a remove action associated with the collection.
        /// </summary>
        public new string RemoveElementName
        {
            get { return base.RemoveElementName; }
        }
        
        /// <summary>
        /// The Count property provides support for the addition and removal of 
        /// datasource-related configuration entities from the collection.
        /// </summary>
        public new int Count
        {
            get { return base.Count; }
        }

        /// <summary>
        /// The indexer supports element modification operations using an array-style access approach.
        /// </summary>
        /// <param name="index">The index value into the datasource collection.</param>
        /// <returns>The ResettableDataSourceConfigurationElement whose location is indicated by the index.</returns>
        public ResettableValueTimerConfigurationElement this[int index]
        {
            // Positional access follows the order in the file, which is also the order the plugin
            // builds containers in.
            get { return (ResettableValueTimerConfigurationElement)BaseGet(index); }
            set
            {
                // An existing element at the index is removed first, so the setter replaces it
                // instead of inserting beside it.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        /// <summary>
        /// The indexer supports element modification operations using a hashtable-style access approach.
        /// </summary>
        /// <param name="name">The key value into the datasource collection.</param>
        /// <returns>The ResettableDataSourceConfigurationElement whose location is indicated by the index.</returns>
        public new ResettableValueTimerConfigurationElement this[string Name]
        {
            get { return (ResettableValueTimerConfigurationElement)BaseGet(Name); }
        }

        /// <summary>
        /// The IndexOf method returns the index location of the specified element
        /// within the collection, or a negative value if the element is not found
        /// in the collection.
        /// </summary>
        /// <param name="element">The ResettableDataSourceConfigurationElement whose index value we require.</param>
        /// <returns>The index of the specified element if found, or &lt;0 if the element is not in the collection.</returns>
        public int IndexOf(ResettableValueTimerConfigurationElement element)
        {
            return BaseIndexOf(element);
        }

        /// <summary>
        /// The Add method adds the specified element to the datasource configuration element collection.
        /// </summary>
        /// <param name="element">The ResettableDataSourceConfigurationElement to add to the collection.</param>
        public void Add(ResettableValueTimerConfigurationElement element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// The BaseAdd overrideable method overloads the inherited BaseAdd method, supporting datasource
        /// configuration element addition.
        /// </summary>
        /// <param name="element">The ResettableDataSourceConfigurationElement to add to the collection.</param>
        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false means a duplicate key raises a configuration exception rather than
            // silently replacing the earlier entry.
            BaseAdd(element, false);
        }

        /// <summary>
        /// The Remove method removes the specified ResettableDataSourceConfigurationElement from the collection
        /// as specified data source id attribute value associated with the element to remove.
        /// </summary>
        /// <param name="element">The ResettableDataSourceConfigurationElement to remove.</param>
        public void Remove(ResettableValueTimerConfigurationElement element)
        {
            // Removes by the element's id key, not by reference. Elements not in the collection
            // are ignored.
            if (BaseIndexOf(element) >= 0)
                BaseRemove(element.DataSourceId);
        }

        /// <summary>
        /// The RemoveAt method removes the ResettableDataSourceConfigurationElement entity
        /// from the collection at the specified index value.
        /// </summary>
        /// <param name="index">The index into the collection.</param>
        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        /// <summary>
        /// The Remove method overload removes the ResettableDataSourceConfigurationEelement instance
        /// from the collection located using the hashtable-style key value indicated by the name parameter.
        /// </summary>
        /// <param name="name">The kay to use to locate the entry for removal.</param>
        public void Remove(string name)
        {
            BaseRemove(name);
        }

        /// <summary>
        /// The configuration collection Clear method removes all entries from the collection.
        /// </summary>
        public void Clear()
        {
            BaseClear();
        }
    }
}
