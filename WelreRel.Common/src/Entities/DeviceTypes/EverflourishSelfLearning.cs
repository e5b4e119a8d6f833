/*
 * Describes a device type whose code is a remote number and a unit number. InitDelegates points
 * DeviceCodeDelegate at RemoteAndUnitCodeHandler.GetDeviceCode. GetDeviceCodeParts splits a code
 * on ParamSeparator. ValidateDeviceCode checks that the parts lie within the Min and Max
 * properties. FromDeviceType builds a new instance from a DeviceType by copying its identity
 * fields and reparsing its parameters, and wraps any parse failure with the type id and the
 * parameter string.
 */
using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
  /// <summary>
  /// Definition of a Everflourish type.
  /// </summary>
  public sealed class EverflourishSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
  {
    #region Member Properties

    /// <summary>
    /// A remote and unit code, with a wider remote range than UPMSelfLearning.
    /// </summary>
    public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
    {
      get { return DeviceTypeDefined.RegKeyIdentificationType.RemoteAndUnit; }
    }

    public override int RegKeyCount
    {
      get { return 2; }
    }

    public int MinRemoteCode { get { return 1; } }
    /// <summary>
    /// ValidateDeviceCode reads this bound, so changing it changes which remotes are accepted.
    /// </summary>
    public int MaxRemoteCode { get { return 32000; } }
    public int MinUnitCode { get { return 1; } }
    public int MaxUnitCode { get { return 16; } }

    #endregion

    #region Overridden Methods

    protected override void InitDelegates()
    {
      DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(RemoteAndUnitCodeHandler.GetDeviceCode);
    }

    public override string[] GetDeviceCodeParts(string deviceCode)
    {
      if (deviceCode == null) throw new ArgumentException("Device code for device is null.");

      // An empty code gives an empty array rather than one empty part, while null throws above.
      if (deviceCode.Length == 0) return new String[0];

      return deviceCode.Split(ParamSeparator);
    }

    /// <summary>
    /// Valid codes have two parts: a remote from 1 to 32000 and a unit from 1 to 16.
    /// </summary>
    public override bool ValidateDeviceCode(string deviceCode)
    {
      if (deviceCode == null || deviceCode.Length == 0) return false;

      string[] splitIt = deviceCode.Split(ParamSeparator);

      // A code with one part, or with three or more parts, fails here before any number is parsed.
      if (splitIt.Length != 2) return false;

      string remote = splitIt[0];
      string unit = splitIt[1];
      int vUnit;
      int vRemote;

      bool valid = Int32.TryParse(remote, out vRemote);

      if (!valid) return false;
      // Bounds are inclusive, so 1 and 32000 pass while 0 and 32001 fail.
      if (vRemote > this.MaxRemoteCode || vRemote < this.MinRemoteCode) return false;

      valid = Int32.TryParse(unit, out vUnit);

      if (!valid) return false;

      if (vUnit < MinUnitCode || vUnit > MaxUnitCode) return false;

      return true;
    }

    /// <summary>
    /// The same copy-and-reparse pattern as the other device types; the new instance gets d's
    /// reparsed Parameters.
    /// </summary>
    public static EverflourishSelfLearning FromDeviceType(DeviceType d)
    {
      EverflourishSelfLearning es = new EverflourishSelfLearning();
      es.Category = d.Category;
      es.ID = d.ID;
      es.IsLightweight = d.IsLightweight;
      es.Model = d.Model;
      es.Protocol = d.Protocol;
      es.Name = d.Name;

      try
      {
        es.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(d, true), es, typeof(EntityParameter), true);
      }
      catch (Exception e)
      {
        string parameterString = "<n/a>";

        try
        {
          // Reading the string again only serves the error text; if that fails too, the message
          // keeps "<n/a>" and the original exception is still thrown as the inner one.
          parameterString = ParameterHelper.GetParametersString(d, true);
        }
        catch { }

        string message = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, parameterString);

        throw new Exception(message, e);
      }
      return es;
    }
    #endregion
  }
}
