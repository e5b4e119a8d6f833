/*
 * Describes a device type whose stored code is ten '0' or '1' characters, one per switch labelled
 * 1 to 5 and then A to E. GetDictionary gives that label order, and the two-argument GetDeviceCode
 * uses it to convert between the bit form and a string of the labels that are on, in either
 * direction. ValidateDeviceCode accepts only the ten-digit bit form. FromDeviceType copies
 * identity fields and reparses the parameters of a generic DeviceType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
  /// <summary>
  /// Definition of a Sartano binary specified type.
  /// </summary>
  public sealed class SartanoBinarySpecified : DeviceTypeDefined, IBinarySpecifiedFocusedDeviceType
  {
    #region Member Properties

    public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification
    {
      get { return DeviceTypeDefined.RegKeyIdentificationType.BinarySpecified; }
    }

    public override int RegKeyCount
    {
      get { return 10; }
    }
    public char MinCharCode { get { return 'A'; } }
    public char MaxCharCode { get { return 'E'; } }

    public int MinNumericCode { get { return 1; } }
    public int MaxNumericCode { get { return 5; } }
    #endregion

    #region Methods

    /// <summary>
    /// Keys are added as "1" to "5" and then "A" to "E", all false; the conversions below index
    /// Keys by position and treat it as this order.
    /// </summary>
    public Dictionary<string, bool> GetDictionary()
    {
      Dictionary<string, bool> dic = new Dictionary<string, bool>();

      for (int i = MinNumericCode; i <= MaxNumericCode; i++)
      {
        dic.Add(i.ToString(), false);
      }

      // The loop runs over the integer codes of 'A' to 'E' and casts each back to a one-character
      // string.
      for (int i = MinCharCode; i <= MaxCharCode; i++)
      {
        dic.Add(char.ToString((char)i), false);
      }

      return dic;
    }

    #endregion

    #region Overridden Methods

    protected override void InitDelegates()
    {
      DeviceCodeDelegate = new GetDeviceCodeDelegate<IDeviceTypeDefined>(BinarySpecifiedCodeHandler.GetDeviceCode);
    }

    public string GetDeviceCode(string[] codeData, bool forDisplayOnly)
    {
      // Unless the result is only for display, the one-argument overload builds the code instead.
      if (!forDisplayOnly)
        return GetDeviceCode(codeData);

      #region Validation of codeData

      if (codeData == null) throw new ArgumentException("Argument is null.", "codeData");
      if (codeData.Length > 10) throw new ArgumentException(String.Format("Invalid length of array codeData. Expected length is < {1} but length is {0}.", codeData.Length, this.RegKeyCount));

      for (int i = 0; i < codeData.Length; i++)
      {
        if (codeData[i] == null) throw new ArgumentException(String.Format("Either codeData[{0}] is null.", i));

        // Each entry must be a single character, except when the array has exactly one entry,
        // which may hold a whole ten-digit string.
        if (codeData[i].ToString().Length != 1 && codeData.Length != 1)
        {
          throw new ArgumentException(String.Format("Invalid length of codeData[{0}]. Expected length is {1} but length was {2}.", i, 1, codeData[i].ToString().Length));
        }
      }

      #endregion

      // Ten entries that are all "0" or "1" are read as bits: each "1" appends the label at its
      // position, so 1,0,0,0,0,0,1,0,0,0 gives "1B".
      if (codeData.Length == 10 && 10 == codeData.Count(s => "1".Equals(s)) + codeData.Count(s => "0".Equals(s)))
      {
        var mapping = GetDictionary();
        StringBuilder sb = new StringBuilder(10);
        string[] codeMapping = mapping.Keys.ToArray();

        for (int i = 0; i < codeMapping.Length; i++)
        {  
          var binaryValue = codeData[i].ToString();
          
          if (binaryValue == "1")
            sb.Append(codeMapping[i]);
        }

        return sb.ToString();
      }
      else if (codeData.Length == 1 && codeData[0].Length == 10)
      {
        var mapping = GetDictionary();
        StringBuilder sb = new StringBuilder(10);
        string[] codeMapping = mapping.Keys.ToArray();

        for (int i = 0; i < codeMapping.Length; i++)
        {
          var binaryValue = codeData[0][i].ToString();

          if (binaryValue == "1")
            sb.Append(codeMapping[i]);
        }

        return sb.ToString();
      }
      else
      {
        // Otherwise entries are taken as labels and switched on; for example {"1", "B"} marks two
        // keys and the loop below emits "1000001000".
        var mapping = GetDictionary();

        for (int i = 0; i < codeData.Length; i++)
        {
          var binaryValue = codeData[i].ToString();
          mapping[binaryValue] = true;
        }


        var dicEnum = mapping.GetEnumerator();
        StringBuilder sb = new StringBuilder();

        while (dicEnum.MoveNext())
        {
          sb.Append(dicEnum.Current.Value ? "1" : "0");
        }

        return sb.ToString();
      }
    }

    public override bool ValidateDeviceCode(string deviceCode)
    {
      // The code must be exactly ten characters, each '0' or '1'; the label form such as "1B"
      // fails.
      if (deviceCode == null || deviceCode.Length == 0 || deviceCode.Length != 10) return false;

      for (int i = 0; i < deviceCode.Length; i++)
      {
        if (deviceCode[i] != '0' && deviceCode[i] != '1') return false;
      }

      return true;
    }

    public override string[] GetDeviceCodeParts(string deviceCode)
    {
      if (deviceCode == null) throw new ArgumentException("Device code for device is null.");

      // An empty code returns no parts instead of the single empty element that Split would give.
      if (deviceCode.Length == 0) return new String[0];

      return deviceCode.Split(ParamSeparator);
    }

    public static SartanoBinarySpecified FromDeviceType(DeviceType d)
    {
      SartanoBinarySpecified sbs = new SartanoBinarySpecified();
      sbs.Category = d.Category;
      sbs.ID = d.ID;
      sbs.IsLightweight = d.IsLightweight;
      sbs.Model = d.Model;
      sbs.Protocol = d.Protocol;
      sbs.Name = d.Name;

      try
      {
        sbs.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(d, true), d, typeof(EntityParameter), true);
      }
      catch (Exception e)
      {
        string parameterString = "<n/a>";

        try
        {
          // The parameter string is fetched again only for the error message; a second failure
          // keeps "<n/a>" so the original exception is still wrapped.
          parameterString = ParameterHelper.GetParametersString(d, true);
        }
        catch { }

        string message = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, parameterString);

        throw new Exception(message, e);
      }

      return sbs;
    }
    #endregion
  }
}
