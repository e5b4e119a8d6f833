/*
 * Describes one data source's file output settings as a configuration element: the id it applies
 * to, the output file, the line format and delimiter, the date format, and whether to append. Each
 * property reads and writes the element's attribute bag by the name given in its attribute, so
 * those names are what a config file must use. Every value is kept as a string, and WriterEngine
 * converts the strings into a typed item.
 */
using System.Configuration;


namespace WelreRel.Server.Plugins.DataSourceValueWriter.Configuration
{
	public class DataSourceValueWriterConfigurationElement : ConfigurationElement
	{
		/// <summary>
		/// This constructor does not set DateFormat, which stays at its null default.
		/// </summary>
		public DataSourceValueWriterConfigurationElement(string newDataSourceId, string newDelimiter, string newFormat, string newAppendToFile, string newFileName) 
		{
			DataSourceId = newDataSourceId;
			Delimiter = newDelimiter;
			Format = newFormat;
			AppendToFile = newAppendToFile;
			FileName = newFileName;
		}

		/// <summary>
		/// Used by the collection's CreateNewElement(string), which sets only the key.
		/// </summary>
		public DataSourceValueWriterConfigurationElement(string newName) 
		{
			DataSourceId = newName;
		}

		public DataSourceValueWriterConfigurationElement()
		{
		}

		/// <summary>
		/// Either a numeric id or "*". WriterEngine compares it as exact text with the value's id
		/// written in invariant culture.
		/// </summary>
		[ConfigurationProperty("dataSourceId", IsRequired = true)]
		public string DataSourceId
		{
			get { return (string)this["dataSourceId"]; }
			set { this["dataSourceId"] = value; }
		}

		/// <summary>
		/// This becomes argument {0} of the line format, and it defaults to a semicolon.
		/// </summary>
		[ConfigurationProperty("delimiter", DefaultValue = ";", IsRequired = false)]
		public string Delimiter
		{
			get
			{
				return (string)this["delimiter"];
			}
			set
			{
				this["delimiter"] = value;
			}
		}

		/// <summary>
		/// The file name also goes through string.Format, so any literal brace in a path must be
		/// doubled.
		/// </summary>
		[ConfigurationProperty("fileName", DefaultValue = null, IsRequired = true)]
		public string FileName
		{
			get
			{
				return (string)this["fileName"];
			}
			set
			{
				this["fileName"] = value;
			}
		}

		/// <summary>
		/// A composite format string whose arguments are numbered {0} to {6};
		/// WriterEngine.GetFormattedLine lists what each number holds.
		/// </summary>
		[ConfigurationProperty("format", DefaultValue = null, IsRequired = false)]
		public string Format
		{
			get
			{
				return (string)this["format"];
			}
			set
			{
				this["format"] = value;
			}
		}

		/// <summary>
		/// Passed to DateTime.ToString. If it is null, the general date and time pattern of the
		/// current culture is used.
		/// </summary>
		[ConfigurationProperty("dateFormat", DefaultValue = null, IsRequired = false)]
		public string DateFormat
		{
			get
			{
				return (string)this["dateFormat"];
			}
			set
			{
				this["dateFormat"] = value;
			}
		}

		/// <summary>
		/// Kept as text and parsed with Convert.ToBoolean, so only "True" or "False" in any case
		/// are accepted. Any other text makes WriterEngine log an error and skip the value.
		/// </summary>
		[ConfigurationProperty("append", DefaultValue = "True", IsRequired = false)]
		public string AppendToFile
		{
			get
			{
				return (string)this["append"];
			}
			set
			{
				this["append"] = value;
			}
		}

		protected override bool SerializeElement(System.Xml.XmlWriter writer, bool serializeCollectionKey)
		{
			return base.SerializeElement(writer, serializeCollectionKey);
		}
			
		protected override bool IsModified()
		{
			return base.IsModified();
		}
	}
}
