/*
 * Keyed collection of switch entries, keyed by target code, with typed wrappers around the base
 * add, remove and lookup methods. Add goes through the overridden BaseAdd, which passes false for
 * throwIfExists. Lookup by name searches by target code, not by element name.
 */
using System.Configuration;
using WelreRel.Server.Plugins.TwoWaySwitch.Containers;

namespace WelreRel.Server.Plugins.TwoWaySwitch.Configuration
{
    [ConfigurationCollection(typeof(TwoWaySwitchConfigurationElement))]
    public class TwoWaySwitchesConfigurationsCollection : ConfigurationElementCollection
    {
        public TwoWaySwitchesConfigurationsCollection()
        {
            TwoWaySwitchConfigurationElement element = (TwoWaySwitchConfigurationElement)CreateNewElement();
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                // Entries can be added, removed and cleared in XML. The Alternate variant places
                // inherited entries after the ones declared at this level.
                return ConfigurationElementCollectionType.AddRemoveClearMapAlternate;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TwoWaySwitchConfigurationElement();
        }

        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            return new TwoWaySwitchConfigurationElement(elementName);
        }

        /// <summary>
        /// The target code is the key, so two entries with the same target code share one slot in
        /// the map.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TwoWaySwitchConfigurationElement)element).TwoWaySwitchTargetCode;
        }

        public new string AddElementName
        {
            get
            {
                return base.AddElementName;
            }

            set
            {
                base.AddElementName = value;
            }
        }

        public new string ClearElementName
        {
            get
            {
                return base.ClearElementName;
            }

            set
            {
                base.ClearElementName = value;
            }
        }

        public new string RemoveElementName
        {
            get
            {
                return base.RemoveElementName;
            }
        }

        public new int Count
        {
            get
            {
                return base.Count;
            }
        }

        public TwoWaySwitchConfigurationElement this[int index]
        {
            get
            {
                return (TwoWaySwitchConfigurationElement)BaseGet(index);
            }
            // Removes whatever occupies the index before inserting there, so the new element keeps
            // that position; setting index 2 drops the old element at 2 and places the new one at
            // 2.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Looks up by target code and returns null when no entry has that key.
        /// </summary>
        public new TwoWaySwitchConfigurationElement this[string name]
        {
            get
            {
                return (TwoWaySwitchConfigurationElement)BaseGet(name);
            }
        }

        public int IndexOf(TwoWaySwitchConfigurationElement twoWaySwitch)
        {
            return BaseIndexOf(twoWaySwitch);
        }

        public void Add(TwoWaySwitchConfigurationElement twoWaySwitch)
        {
            BaseAdd(twoWaySwitch);
        }

        /// <summary>
        /// With throwIfExists false, adding an element whose target code is already present does
        /// not throw.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            BaseAdd(element, false);
        }

        public void Remove(TwoWaySwitchConfigurationElement twoWaySwitch)
        {
            // Membership is checked first, so an element not in the collection leaves it
            // unchanged; removal itself goes by the element's target code.
            if (BaseIndexOf(twoWaySwitch) >= 0)
                BaseRemove(twoWaySwitch.TwoWaySwitchTargetCode);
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
