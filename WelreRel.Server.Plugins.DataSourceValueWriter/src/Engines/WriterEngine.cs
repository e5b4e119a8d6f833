/*
 * Turns each saved data source value into one line of text in a file chosen by configuration. On
 * every call it reopens the plugin's config file and takes the first entry whose id equals the
 * value's id or is "*". It converts that entry to a typed item, formats the line, and then either
 * appends it to the file or replaces the file with it. Configuration and IO errors are reported
 * through EventLogWriteRequestSent instead of being thrown, so a missing section produces two log
 * entries, and nothing at all if there is no subscriber.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using WelreRel.Server.Plugins.DataSourceValueWriter.Configuration;
using WelreRel.Server.Plugins.DataSourceValueWriter.Containers;
using WelreRel.Server.Plugins.DataSourceValueWriter.Events;
using File=System.IO.File;

namespace WelreRel.Server.Plugins.DataSourceValueWriter.Engines
{
	public sealed class WriterEngine
	{
		public event EventLogWriteHandler EventLogWriteRequestSent;

		/// <summary>
		/// A value with no matching entry, or whose entry fails to convert, is dropped without
		/// writing anything.
		/// </summary>
		public void OnDataSourceValueSaved(DataSourceData d)
		{
			var datasource = GetDataSourceConfigurationItem(d);
			if (datasource != null)
			{
				WriteToFile(datasource.Value, d);
			}
		}

		private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg)
		{
			if (EventLogWriteRequestSent != null)
			{
				EventLogWriteRequestSent(this, new EventLogEventArgs(type, msg));
			}
		}
	


		/// <summary>
		/// Filename is a format string where {0} becomes the data source id, so "ds_{0}.txt" with
		/// id 7 gives "ds_7.txt". Any IO or format error is logged and swallowed, so the server
		/// never sees it.
		/// </summary>
		public void WriteToFile(DataSourceConfigurationItem configItem, DataSourceData d)
		{
			try
			{
				string itemToStoreInFile = GetFormattedLine(configItem, d);
				// When not appending, the file is deleted and then appended to, which leaves only
				// this latest line in it. A missing file is not an error here.
				if (!configItem.Append) // Overwrite file
				{
					File.Delete(string.Format(configItem.Filename, d.Id));
				}

				File.AppendAllText(string.Format(configItem.Filename, d.Id), itemToStoreInFile + Environment.NewLine);
			}

			catch (Exception e)
			{
				FireEventLogWriteRequestSent(EventLogEntryType.Error, e.Message);
			}
		}


		private string GetFormattedLine(DataSourceConfigurationItem configItem, DataSourceData d)
		{
			string dateFormat = configItem.DateFormat;
			// The arguments map as {0} delimiter, {1} id, {2} value, {3} timestamp, {4} local
			// timestamp, {5} expiry and {6} failure flag. For example, format "{1}{0}{2}" with
			// delimiter ";", id 7 and value "12.5" gives "7;12.5". A null Format throws, and
			// WriteToFile logs that error.
			string output = string.Format(configItem.Format, configItem.Delimiter,
			                              d.Id, d.Value, d.Timestamp.ToString(dateFormat),
			                              d.LocalTimestamp.ToString(dateFormat),
			                              d.Expires.ToString(dateFormat), d.IsFailureValue);
			return output;
		}

		public DataSourceConfigurationItem? GetDataSourceConfigurationItem(DataSourceData d)
		{
			try
			{
	var matchingElement = GetMatchingDataSourceConfigElement(d);
	if (matchingElement == null) return null;
	// An entry with an empty id is treated as no match.
	if (string.IsNullOrEmpty(matchingElement.DataSourceId)) return null;
	// The wildcard becomes -1. Any other id already equals the value's id as text, so int.Parse
	// succeeds on it.
	var dsc = new DataSourceConfigurationItem
	          	{
	          		Append = Convert.ToBoolean(matchingElement.AppendToFile),
	          		DataSourceId = (!string.IsNullOrEmpty(matchingElement.DataSourceId) &&
	          		                !matchingElement.DataSourceId.Equals("*"))
	          		               	? int.Parse(matchingElement.DataSourceId)
	          		               	: -1,
	          		Delimiter = matchingElement.Delimiter,
	          		Filename = matchingElement.FileName,
	          		Format = matchingElement.Format,
	          		DateFormat = matchingElement.DateFormat
	          	};

	return dsc;
			}

			catch (Exception e)
			{
			var msg = string.Format("Failed to read configuration item. Error: {0}", e.Message);
			FireEventLogWriteRequestSent(EventLogEntryType.Error, msg);
			}

			return null;
		}

		/// <summary>
		/// The section is reopened from disk on every call, which keeps the lookup in step with the
		/// file's current contents.
		/// </summary>
		private DataSourceValueWriterConfigurationElement GetMatchingDataSourceConfigElement(DataSourceData d)
		{
			var executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
			var configSectionLoader = new ConfigSectionLoader<WriterSection>();
			var customConfigSection = configSectionLoader.GetCustomConfig(executingAssemblyPath, executingAssemblyPath + ".config", "welreRel.dsvWriterPlugin");

			if (customConfigSection == null)
			{
				var error = "Failed to load section welreRel.dsvWriterPlugin in configuration. Check that configuration file " + executingAssemblyPath + ".config exists and that a section named welreRel.dsvWriterPlugin exists in the configuration file.";
				FireEventLogWriteRequestSent(EventLogEntryType.Error, error);
				throw new ConfigurationErrorsException(error);
			}

			// Entries are checked in collection order and the first hit wins, so a "*" entry
			// placed before an id-specific one shadows it.
			for (int i = 0; i < customConfigSection.DataSources.Count; i++)
			{
				if (customConfigSection.DataSources[i].DataSourceId.Equals(d.Id.ToString(CultureInfo.InvariantCulture)) || "*".Equals(customConfigSection.DataSources[i].DataSourceId))
					return customConfigSection.DataSources[i];
			}

			return null;
		}

		/// <summary>
		/// Lets the configuration system resolve the section types while the section is read. Every
		/// assembly resolution request in the app domain is answered with the plugin assembly until
		/// the handler is removed again.
		/// </summary>
		private class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection
		{
			private Assembly _configurationDefiningAssembly;

			public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath,
			                               string sectionName)
			{
				//Attach to AssemblyResolve event
				AppDomain.CurrentDomain.AssemblyResolve += ConfigResolveEventHandler;

				//Load the assembly that defines the Configuration Element/Collection
				_configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

				//Get the Configuration
				var configFileMap = new ExeConfigurationFileMap();
				configFileMap.ExeConfigFilename = configFilePath;
				// Opening the configuration through a file map reads the plugin's own config file
				// instead of the host process's file.
				var config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

				//Get your custom config section.
				var customConfigSection = config.GetSection(sectionName) as TConfig;

				//Remove the Event handler
				AppDomain.CurrentDomain.AssemblyResolve -= ConfigResolveEventHandler;

				return customConfigSection;
			}

			private Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
			{
				// The same assembly is returned whatever name was requested.
				return _configurationDefiningAssembly;
			}
		}
	}
}
