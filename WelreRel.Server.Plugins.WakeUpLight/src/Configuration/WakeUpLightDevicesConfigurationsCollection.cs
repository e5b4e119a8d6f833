/*
 * Holds the device elements of the configuration section as an add/remove/clear map keyed by
 * device name. It wraps the protected base members in typed indexers and typed add and remove
 * methods. The configuration system uses CreateNewElement and GetElementKey to build the
 * collection while reading the file.
 */
#region
using System.Configuration;
#endregion

namespace WelreRel.Server.Plugins.WakeUpLight.Configuration
{
    public class WakeUpLightDevicesConfigurationsCollection : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                // Lets the file use add, remove and clear directives, with items identified by the
                // key returned from GetElementKey.
                return ConfigurationElementCollectionType.AddRemoveClearMapAlternate;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new WakeUpLightDeviceConfigurationElement();
        }
        /// <summary>
        /// Uses the element name as the new element's DeviceName.
        /// </summary>
        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            return new WakeUpLightDeviceConfigurationElement(elementName);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The device name is the key, so the name-based indexer and Remove(string) look
            // elements up by it.
            return ((WakeUpLightDeviceConfigurationElement)element).DeviceName;
        }
        public new string AddElementName { get { return base.AddElementName; } set { base.AddElementName = value; } }
        public new string ClearElementName { get { return base.ClearElementName; } set { base.ClearElementName = value; } }
        public new string RemoveElementName { get { return base.RemoveElementName; } }
        public new int Count
        {
            get { return base.Count; }
        }

        public WakeUpLightDeviceConfigurationElement this[int index]
        {
            get { return (WakeUpLightDeviceConfigurationElement)BaseGet(index); }
            // Replaces the element in place: any element already at the index is removed first,
            // and the new one is inserted at that same position.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        new public WakeUpLightDeviceConfigurationElement this[string name]
        {
            get { return (WakeUpLightDeviceConfigurationElement)BaseGet(name); }
        }

        public int IndexOf(WakeUpLightDeviceConfigurationElement element)
        {
            return BaseIndexOf(element);
        }

        public void Add(WakeUpLightDeviceConfigurationElement element)
        {
            BaseAdd(element);
        }
        /// <summary>
        /// Calls the overload with throwIfExists false, so an existing key does not by itself make
        /// this call throw.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            BaseAdd(element, false);
        }

        public void Remove(WakeUpLightDeviceConfigurationElement element)
        {
            // Only removes an element that is actually in the collection, and it removes it by its
            // DeviceName key.
            if (BaseIndexOf(element) >= 0)
                BaseRemove(element.DeviceName);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            BaseRemove(name);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
