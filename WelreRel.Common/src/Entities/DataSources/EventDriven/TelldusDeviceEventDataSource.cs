/*
 * Exposes a Telldus device event source's device code and device type ID as typed properties over
 * the inherited parameter store, keyed by the two constant names, with null as the read fallback.
 */
using System;

namespace WelreRel.Common.Entities.DataSources.EventDriven {
  public sealed class TelldusDeviceEventDataSource : TelldusDataSource {
    public const string DATASOURCE_PARAMETER_NAME__DEVICE_CODE = "DeviceCode";
    public const string DATASOURCE_PARAMETER_NAME__DEVICE_TYPE_ID = "DeviceTypeID";

    public string DeviceCode {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__DEVICE_CODE, null);
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__DEVICE_CODE, value);
      }
    }
    public Nullable<int> DeviceTypeId {
      get {
        return InternalParamStore.GetIntParamValue(DATASOURCE_PARAMETER_NAME__DEVICE_TYPE_ID, null);
      }
      set {
        InternalParamStore.SetIntParamValue(DATASOURCE_PARAMETER_NAME__DEVICE_TYPE_ID, value);
      }
    }
  }
}
