/*
 * Describes a device type addressed by a remote number from 1 to 4000 and a unit from 1 to 16,
 * whose device code is those two numbers joined by ParamSeparator. ValidateDeviceCode parses and
 * range-checks both parts, while GetDeviceCodeParts only splits them. FromDeviceType builds an
 * instance from a generic DeviceType by copying its identity fields and reparsing its parameter
 * string against the new instance.
 */
using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
  /// <summary>
  /// Definition of a UPM Self Learning type.
  /// </summary>
  public sealed class UPMSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
  {
    #region Member Properties

    public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
    {
      get { return DeviceTypeDefined.RegKeyIdentificationType.RemoteAndUnit; }
    }

    public override int RegKeyCount
    {
      get { return 2; }
    }
    public int MinRemoteCode { get { return 1; } }
    public int MaxRemoteCode { get { return 4000; } }
    public int MinUnitCode { get { return 1; } }
    public int MaxUnitCode { get { return 16; } }
    #endregion

    #region Overridden Methods

    protected override void InitDelegates()
    {
      // Building a device code from its parts is handed to RemoteAndUnitCodeHandler through the
      // base delegate.
      DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(RemoteAndUnitCodeHandler.GetDeviceCode);
    }

    public override string[] GetDeviceCodeParts(string deviceCode)
    {
      if (deviceCode == null) throw new ArgumentException("Device code for device is null.");

      // An empty code returns no parts instead of the single empty element that Split would give.
      if (deviceCode.Length == 0) return new String[0];

      return deviceCode.Split(ParamSeparator);
    }



    public override bool ValidateDeviceCode(string deviceCode)
    {
      if (deviceCode == null || deviceCode.Length == 0) return false;

      string[] splitIt = deviceCode.Split(ParamSeparator);

      // Exactly two parts are required, remote first and unit second.
      if (splitIt.Length != 2) return false;

      string remote = splitIt[0];
      string unit = splitIt[1];
      int vUnit;
      int vRemote;

      bool valid = Int32.TryParse(remote, out vRemote);

      if (!valid) return false;
      // Example: remote "1234" passes, while "0", "4001" or a non-number fails before the unit is
      // looked at.
      if (vRemote > this.MaxRemoteCode || vRemote < this.MinRemoteCode) return false;

      valid = Int32.TryParse(unit, out vUnit);

      if (!valid) return false;

      // The unit must parse and lie in 1 to 16, so "16" passes and "17" fails.
      if (vUnit < MinUnitCode || vUnit > MaxUnitCode) return false;

      return true;
    }
    /// <summary>
    /// Copies the identity fields and the reparsed parameters from deviceType.
    /// </summary>
    public static UPMSelfLearning FromDeviceType(DeviceType deviceType)
    {
      UPMSelfLearning ups = new UPMSelfLearning();
      ups.Category = deviceType.Category;
      ups.ID = deviceType.ID;
      ups.IsLightweight = deviceType.IsLightweight;
      ups.Model = deviceType.Model;
      ups.Protocol = deviceType.Protocol;
      ups.Name = deviceType.Name;

      try
      {
        // The parsed list replaces the new instance's parameters, and the new instance is passed
        // to Parse as the owner.
        ups.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(deviceType, true), ups, typeof(EntityParameter), true);
      }
      catch (Exception e)
      {
        string parameterString = "<n/a>";

        try
        {
          // The parameter string is fetched again only for the error message; if that also throws,
          // "<n/a>" is kept and the original exception is still wrapped and rethrown.
          parameterString = ParameterHelper.GetParametersString(deviceType, true);
        }
        catch { }

        string message = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, parameterString);

        throw new Exception(message, e);
      }

      return ups;
    }
    #endregion
  }
}
