/*
 * Holds the list of per-data-source writer settings from the datasources configuration element,
 * keyed by each entry's dataSourceId text. The configuration system builds entries through the
 * CreateNewElement overrides and keys them through GetElementKey. The typed indexers and the Add
 * and Remove wrappers then expose the entries to code. WriterEngine reads them through Count and
 * the integer indexer, looking for an entry whose id matches the value's id or is "*".
 */
using System.Configuration;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Configuration
{
	public class DataSourceConfigurationsCollection : ConfigurationElementCollection
	{
		public DataSourceConfigurationsCollection()
		{
			DataSourceValueWriterConfigurationElement device = (DataSourceValueWriterConfigurationElement)CreateNewElement();
		}

		/// <summary>
		/// With AddRemoveClearMapAlternate, a config file can use add, remove and clear child
		/// elements, and inherited entries are sorted after the ones defined at this level. That
		/// order matters because WriterEngine takes the first match.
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
			return new DataSourceValueWriterConfigurationElement();
		}

		protected override ConfigurationElement CreateNewElement(string elementName)
		{
			return new DataSourceValueWriterConfigurationElement(elementName);
		}

		/// <summary>
		/// The key is the raw dataSourceId text, so "7" and "*" are separate entries, and a remove
		/// element must name exactly the same text.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((DataSourceValueWriterConfigurationElement)element).DataSourceId;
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
			get { return base.RemoveElementName; }
		}

		public new int Count
		{
			get { return base.Count; }
		}

		public DataSourceValueWriterConfigurationElement this[int index]
		{
			get
			{
				return (DataSourceValueWriterConfigurationElement)BaseGet(index);
			}
			set
			{
				// Whatever sits at this index is removed first, so the new element takes that
				// position instead of being inserted in front of it.
				if (BaseGet(index) != null)
				{
					BaseRemoveAt(index);
				}
				BaseAdd(index, value);
			}
		}

		public new DataSourceValueWriterConfigurationElement this[string name]
		{
			get
			{
				return (DataSourceValueWriterConfigurationElement)BaseGet(name);
			}
		}

		public int IndexOf(DataSourceValueWriterConfigurationElement device)
		{
			return BaseIndexOf(device);
		}

		public void Add(DataSourceValueWriterConfigurationElement device)
		{
			BaseAdd(device);
		}
		/// <summary>
		/// Passing false means that adding an element whose key is already present does not throw.
		/// </summary>
		protected override void BaseAdd(ConfigurationElement element)
		{
			BaseAdd(element, false);
		}

		public void Remove(DataSourceValueWriterConfigurationElement device)
		{
			// The element is first found with BaseIndexOf and then removed by its DataSourceId
			// key, so an element that is not found leaves the collection unchanged.
			if (BaseIndexOf(device) >= 0)
				BaseRemove(device.DataSourceId);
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
