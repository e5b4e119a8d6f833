/*
 * Holds the pingTargets list, building a PingTargetConfigurationElement for each entry while the
 * XML is read and keying the entries by TargetName. The public typed indexers and add and remove
 * methods wrap the protected base members.
 */
using System.Configuration;

namespace WelreRel.Server.Plugins.PingChecker.Configuration
{
    public class PingTargetsConfigurationCollection : ConfigurationElementCollection
    {
        public PingTargetsConfigurationCollection() { }

        /// <summary>
        /// Accepts add, remove and clear child elements; in the alternate form, inherited entries
        /// are placed after the ones from the current file.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.AddRemoveClearMapAlternate;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PingTargetConfigurationElement();
        }
        protected override ConfigurationElement CreateNewElement(string elementName)
        {
            return new PingTargetConfigurationElement(elementName);
        }
        /// <summary>
        /// Lookup by name, removal by name and duplicate detection all go through this key, so
        /// TargetName must be unique for each target.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PingTargetConfigurationElement)element).TargetName;
        }

        public string AddElementName
        {
            get { return base.AddElementName; }
            set { base.AddElementName = value; }
        }

        public string ClearElementName
        {
            get { return base.ClearElementName; }
            set { base.ClearElementName = value; }
        }

        public string RemoveElementName
        {
            get { return base.RemoveElementName; }
        }

        public new int Count
        {
            get { return base.Count; }
        }

        public PingTargetConfigurationElement this[int index]
        {
            get
            {
                return (PingTargetConfigurationElement)this.BaseGet(index);
            }
            // Removes any element already at the index before inserting, so the assignment
            // replaces that entry instead of shifting the list.
            set
            {
                if (this.BaseGet(index) != null)
                {
                    this.BaseRemoveAt(index);
                }
                this.BaseAdd(index, value);
            }
        }
        public new PingTargetConfigurationElement this[string Name]
        {
            get
            {
                return (PingTargetConfigurationElement)this.BaseGet(Name);
            }

        }
        public int IndexOf(PingTargetConfigurationElement element)
        {
            return
              this.BaseIndexOf(element);
        }

        public void Add(PingTargetConfigurationElement element)
        {
            this.BaseAdd(element);
        }
        /// <summary>
        /// Passing false for throwIfExists means an entry whose key already exists does not raise
        /// an exception.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            this.BaseAdd(element, false);
        }
        /// <summary>
        /// Checks membership first, then removes by the element's TargetName key, so an element
        /// that is not in the collection is ignored.
        /// </summary>
        public void Remove(PingTargetConfigurationElement element)
        {
            if (this.BaseIndexOf(element) >= 0)
                this.BaseRemove(element.TargetName);
        }
        public void RemoveAt(int index)
        {
            this.BaseRemoveAt(index);
        }
        public void Remove(string name)
        {
            this.BaseRemove(name);
        }
        public void Clear()
        {
            this.BaseClear();
        }
    };
}
