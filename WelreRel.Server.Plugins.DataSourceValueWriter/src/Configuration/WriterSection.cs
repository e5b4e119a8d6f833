/*
 * Root section that the engine loads from the plugin assembly's own .config file. Its datasources
 * collection carries the per-id writer entries. The section also declares a validated name and a
 * single device element.
 */
using System.Configuration;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Configuration
{
	/// <summary>
	/// Root of the welreRel.dsvWriterPlugin section that holds the datasources list.
	/// </summary>
	public class WriterSection : ConfigurationSection
	{

		/// <summary>
		/// The name must be 1 to 60 characters long and must contain none of the listed characters,
		/// including the space. The default "Writers" passes this check.
		/// </summary>
		[ConfigurationProperty("name", DefaultValue = "Writers",
											IsRequired = true, IsKey = false)]
		[StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\",
												MinLength = 1, MaxLength = 60)]
		public string Name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}

		[ConfigurationProperty("device")]
		public DataSourceValueWriterConfigurationElement Device
		{
			get
			{
				return ((DataSourceValueWriterConfigurationElement)(base["device"]));
			}
		}

		/// <summary>
		/// WriterEngine takes its entries from this collection only.
		/// </summary>
		[ConfigurationProperty("datasources", IsDefaultCollection = false)]
		public DataSourceConfigurationsCollection DataSources
		{
			get
			{
				return ((DataSourceConfigurationsCollection)(base["datasources"]));
			}
		}

		protected override string SerializeSection(ConfigurationElement parentElement, 
		    string name, ConfigurationSaveMode saveMode)
		{
			return base.SerializeSection(parentElement, name, saveMode);
		}
	}
}
