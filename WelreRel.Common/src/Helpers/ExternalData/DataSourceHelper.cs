using System;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DataSources.EventDriven;


namespace WelreRel.Common.Helpers.ExternalData {
  /// <summary>
  /// Maps a generic DataSource record to its specific subclass and copies every shared public
  /// property onto it.
  /// </summary>
  public static class DataSourceHelper {
    /// <summary>
    /// Returns null for null input. If no case matches, the result is a plain DataSource that still
    /// carries the copied values.
    /// </summary>
    public static DataSource GetTypedDataSource(DataSource src) {
      if (src == null) {
        return null;
      }
      //Make a new instance of the base class, this will be polymorfed correctly below
      DataSource toReturn = new DataSource();

      //Option 1: Conversion will match for RSS
      if ("RSSFeed_TemperaturNu".Equals(src.TypeName)) {
        toReturn = new WelreRel.Common.Entities.DataSources.Xml.TemperaturNuXmlDataSource();
      }
      else if ("XmlFile_Simple".Equals(src.TypeName)) {
        toReturn = new WelreRel.Common.Entities.DataSources.Xml.StandardXmlDataSource();
      }
      //Option 2B: Telldus Live is again *special*
      else if ("Telldus".Equals(src.TypeName)) {
        //Extra special! The event driven datasources for Telldus has their own class hierarchy under DataSources/EventDriven
        switch (src.SourceType) {
          case DataSourceType.TelldusDeviceEvent:
            toReturn = new WelreRel.Common.Entities.DataSources.EventDriven.TelldusDeviceEventDataSource();
            break;
          case DataSourceType.TelldusRawEvent:
            toReturn = new WelreRel.Common.Entities.DataSources.EventDriven.TelldusRawEventDataSource();
            break;
          case DataSourceType.TelldusSensorEvent:
            toReturn = new WelreRel.Common.Entities.DataSources.EventDriven.TelldusSensorEventDataSource();
            break;
          default:
            // Telldus records whose SourceType is not one of the three event kinds throw here
            // instead of falling back to a plain DataSource.
            throw new NotSupportedException(string.Format("Does not support {0}.", src.SourceType));
        }
      }
      else if (DataSourceType.ValueInjected == src.SourceType) {
        toReturn = new WelreRel.Common.Entities.DataSources.ValueInjected.ValueInjectedDataSource();
      }
      else if (DataSourceType.CharSeparatedFlatFile == src.SourceType) {
        toReturn = new WelreRel.Common.Entities.DataSources.FlatFiles.CharSeparatedFlatFileDataSource();
      }
      else if (DataSourceType.PositionBasedFlatFile == src.SourceType) {
        toReturn = new WelreRel.Common.Entities.DataSources.FlatFiles.PositionBasedFlatFileDataSource();
      }

      ///To be able to have some neat utility template methods that uses a DataSource in general we want the type
      ///stored in the 'TypeName' property to be a description of the type of the object.
      ///Therefore we clone all properties from the generic object in the typed object just to be sure
      ///we keep all values.
      PropertyInfo[] dataSourcePropertyList = typeof(DataSource).GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(property => property).ToArray();
      // Uses the runtime type, so properties declared only on the subclass are found but never
      // copied, because the filter below keeps only DataSource properties.
      PropertyInfo[] propertiesInTypedDataSource = toReturn.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(property => property).ToArray();
      ///Copy all properties that is present in the DataSource class.
      foreach (PropertyInfo property in dataSourcePropertyList.Where(property => property.Name == propertiesInTypedDataSource.Where(innerProperty => innerProperty.Name.Equals(property.Name)).Select(innerProperty => innerProperty.Name).FirstOrDefault())) {
        Type generic = typeof(DataSource);
        Type typed = toReturn.GetType();
        if (property.CanWrite) {
          object value = generic.GetProperty(property.Name).GetValue(src, null);
          typed.GetProperty(property.Name).SetValue(toReturn, value, null);
        }
        else {
          //Should not happen
        }
      }
      return toReturn;
    }
    /// <summary>
    /// The order of this list is not tied to the checks in GetTypedDataSource. "FlatFile_Simple" is
    /// never tested there by TypeName.
    /// </summary>
    public static string[] GetDataSourceTypeNames() {
      return new string[] {
        "RSSFeed_TemperaturNu",
        "FlatFile_Simple",
        "Telldus",
        "XmlFile_Simple"
      };
    }
  }
}
