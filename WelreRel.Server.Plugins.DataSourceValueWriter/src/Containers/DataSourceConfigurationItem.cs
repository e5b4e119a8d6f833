/*
 * Typed copy of one configuration entry, in which a DataSourceId of -1 stands for the "*"
 * wildcard.
 */
namespace WelreRel.Server.Plugins.DataSourceValueWriter.Containers
{
	public struct DataSourceConfigurationItem
	{
		public int DataSourceId;
		public string Delimiter;
		public string Filename;
		public string Format;
		public bool Append;
		public string DateFormat;
	}
}
