/*
 * Describes a Telldus sensor event source by protocol, model, sensor type and numeric ID, each
 * stored in the inherited parameter store under fixed parameter names.
 */
using System;

namespace WelreRel.Common.Entities.DataSources.EventDriven {
  public sealed class TelldusSensorEventDataSource : TelldusDataSource {
    public const string DATASOURCE_PARAMETER_NAME__PROTOCOL = "SensorProtocol";
    public const string DATASOURCE_PARAMETER_NAME__MODEL = "SensorModel";
    public const string DATASOURCE_PARAMETER_NAME__TYPE = "SensorType";
    public const string DATASOURCE_PARAMETER_NAME__ID = "SensorId";

    public string Protocol {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__PROTOCOL, null);
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__PROTOCOL, value);
      }
    }

    public string Model {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__MODEL, null);
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__MODEL, value);
      }
    }

    /// <summary>
    /// Stored as the enum member name. A missing value, or text that Enum.Parse rejects (the parse
    /// here is case-sensitive), reads as Unknown instead of throwing.
    /// </summary>
    public WelreRel.Common.Entities.Monitoring.SensorType Type {
      get {
        string paramValue = InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__TYPE, null);
        if (paramValue == null)
          return WelreRel.Common.Entities.Monitoring.SensorType.Unknown;
        try {
          return (WelreRel.Common.Entities.Monitoring.SensorType)Enum.Parse(typeof(WelreRel.Common.Entities.Monitoring.SensorType), paramValue);
        }
        catch {
          return WelreRel.Common.Entities.Monitoring.SensorType.Unknown;
        }
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__TYPE, value.ToString());
      }
    }
    /// <summary>
    /// Reads with 0 as the fallback and unwraps the nullable result. The setter always stores a
    /// number, so through this property a set ID cannot be cleared back to absent.
    /// </summary>
    public int NativeID {
      get {
        return InternalParamStore.GetIntParamValue(DATASOURCE_PARAMETER_NAME__ID, 0).Value;
      }
      set {
        InternalParamStore.SetIntParamValue(DATASOURCE_PARAMETER_NAME__ID, value);
      }
    }
  }
}
