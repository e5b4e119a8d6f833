/*
 * Describes a device type addressed by a house letter and a unit number, whose device code is
 * those two parts joined by ParamSeparator. ValidateDeviceCode accepts only house A to D and unit
 * 1 to 3, and GetDeviceCodeParts splits a code without checking it. FromDeviceType builds an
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
  /// Definition of a Everflourish type.
  /// </summary>
  public sealed class EverflourishCodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
  {
    #region Member Properties

    public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
    {
      get { return DeviceTypeDefined.RegKeyIdentificationType.HouseAndUnit; }
    }

    public override int RegKeyCount
    {
      get { return 2; }
    }
    public char MinHouseCode { get { return 'A'; } }
    public char MaxHouseCode { get { return 'D'; } }
    public int MinUnitCode { get { return 1; } }
    public int MaxUnitCode { get { return 3; } }
    #endregion

    #region Overridden Methods

    protected override void InitDelegates()
    {
      // Building a device code from its parts is handed to HouseAndUnitCodeHandler through the
      // base delegate.
      DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(HouseAndUnitCodeHandler.GetDeviceCode);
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

      // Exactly two parts are required; a code with a second separator and a third part fails
      // here.
      if (splitIt.Length != 2) return false;

      string house = splitIt[0];
      string unit = splitIt[1];

      if (house.Length != 1) return false;

      // The house is compared by character code, so a lowercase 'b' or 'E' falls outside the 'A'
      // to 'D' range and fails.
      if (house[0] < this.MinHouseCode || house[0] > this.MaxHouseCode) return false;

      int vUnit;
      bool valid = Int32.TryParse(unit, out vUnit);

      if (!valid) return false;

      // Example: unit "2" passes, "0" and "4" fail the 1 to 3 range, and "x" already failed the
      // parse.
      if (vUnit < MinUnitCode || vUnit > MaxUnitCode) return false;

      return true;
    }
    /// <summary>
    /// Copies the identity fields and d's reparsed parameters; a parse failure is rethrown
    /// with the type id and the parameter string.
    /// </summary>
    public static EverflourishCodeSwitch FromDeviceType(DeviceType d)
    {
      EverflourishCodeSwitch ecs = new EverflourishCodeSwitch();
      ecs.Category = d.Category;
      ecs.ID = d.ID;
      ecs.IsLightweight = d.IsLightweight;
      ecs.Model = d.Model;
      ecs.Protocol = d.Protocol;
      ecs.Name = d.Name;

      try
      {
        ecs.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(d, true), ecs, typeof(EntityParameter), true);
      }
      catch (Exception e)
      {
        string parameterString = "<n/a>";

        try
        {
          // The parameter string is fetched again only to enrich the message; if that also throws,
          // "<n/a>" is kept so the first exception is still wrapped and rethrown.
          parameterString = ParameterHelper.GetParametersString(d, true);
        }
        catch { }

        string message = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, parameterString);

        throw new Exception(message, e);
      }

      return  ecs;
    }
    #endregion
  }
}
