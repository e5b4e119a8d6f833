/*
 * Base for the three Telldus event source types. It holds the delimiters that subclasses use to
 * pack key-value lists into one string parameter, and a factory that turns a generic DataSource
 * into the matching subclass.
 */
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;

namespace WelreRel.Common.Entities.DataSources.EventDriven {
  public abstract class TelldusDataSource : InternallyTypedDataSource {
    public const string PARAMETER__KEY_VALUE_SET_DELIMITER = "|##|";
    internal static readonly string[] STRING_KEY_VALUE_SET_SPLIT = new string[]{ PARAMETER__KEY_VALUE_SET_DELIMITER};
    public const string PARAMETER__KEY_VALUE_DELIMITER = "|][|";
    internal static readonly string[] STRING_KEY_VALUE_SPLIT = new string[]{PARAMETER__KEY_VALUE_DELIMITER};
    public const string PARAMETER__NULL_VALUE_DEFINITION = "<NULL>";

    /// <summary>
    /// Picks the subclass from SourceType and throws ArgumentException for any other type before
    /// anything is copied. It then copies the generic object's values into the new instance.
    /// </summary>
    public static TelldusDataSource GetTypedTelldusDataSource(DataSource ds) {
      TelldusDataSource child = null;
      switch (ds.SourceType) {
        case DataSourceType.TelldusRawEvent:
          child = new TelldusRawEventDataSource();
          break;
        case DataSourceType.TelldusDeviceEvent:
          child = new TelldusDeviceEventDataSource();
          break;
        case DataSourceType.TelldusSensorEvent:
          child = new TelldusSensorEventDataSource();
          break;
        default:
          throw new ArgumentException("Invalid type of data source");
      }
      TransferPropertiesFromGenericToTyped(ds, child);
      return child;
    }
  }
}
