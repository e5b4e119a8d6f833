using System;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using System.ServiceModel;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
	/// <summary>
	/// Provides internal descriptions for devices supporting the Arctech (or Proove Code) protocol.
	/// </summary>
    [Serializable]
	public sealed class ArctechCodeSwitch : DeviceTypeDefined, IHouseAndUnitFocusedDeviceType
	{
		/// <see cref="DeviceTypeDefined.RegKeyIdentification"/>
        public override RegKeyIdentificationType RegKeyIdentification
		{
			// House-and-unit devices are identified by a house letter plus a unit number. This
			// matches the two parts that ValidateDeviceCode requires.
			get { return RegKeyIdentificationType.HouseAndUnit; }
		}
		
		/// <see cref="DeviceTypeDefined.RegKeyCount"/>
		public override int RegKeyCount
		{
			get { return 2; }
		}
		
		/// <summary>
		/// Gets the minimum house code allowed by the protocol.
		/// </summary>
		public char MinHouseCode
		{
			// House codes are the single letters 'A' to 'P', compared by character value.
			// Lowercase letters fail because they sort above 'P'.
			get { return 'A'; }
		}
		
		/// <summary>
		/// Gets the maximum house code allowed by the protocol.
		/// </summary>
		public char MaxHouseCode
		{
			get { return 'P'; }
		}
		
		/// <summary>
		/// Gets the minimum unit code allowed by the protocol.
		/// </summary>
		public int MinUnitCode
		{
			get { return 1; }
		}
		
		/// <summary>
		/// Gets the maximum unit code allowed by the protocol.
		/// </summary>
		public int MaxUnitCode
		{
			// Unit codes 1 to 16 inclusive are accepted.
			get { return 16; }
		}
		
		/// <summary>
		/// Initializes this type's <see cref="DeviceType.DeviceCodeDelegate"/> to point to the internal method:
		/// <code>public static string GetDeviceCode&lt;T&gt;(T i) where T : IHouseAndUnitFocusedDeviceType;</code>
		/// </summary>
		protected override void InitDelegates()
		{
			// The device code is built by the shared house-and-unit handler.
			DeviceCodeDelegate = HouseAndUnitCodeHandler.GetDeviceCode;
		}
		
        /// <summary>
        /// Gets the parts of the defined device code.
        /// </summary>
        /// <param name="deviceCode">The device code to get parts from.</param>
        /// <returns>The parts of the code.</returns>
		public override string[] GetDeviceCodeParts(string deviceCode)
		{
			// Unlike the other device types, a null code here throws DeviceCodeException. An empty
			// code yields no parts.
			if (deviceCode == null) throw new DeviceCodeException("Device code for device is null.");
			if (deviceCode.Length == 0) return new string[] {};
			
			return deviceCode.Split(ParamSeparator);
		}
		
        /// <summary>
        /// Validates the device code.
        /// </summary>
        /// <param name="deviceCode">The device code to validate.</param>
        /// <returns>True if the code is valid.</returns>
		public override bool ValidateDeviceCode(string deviceCode)
		{
			if (deviceCode == null || deviceCode.Length == 0) return false;
			
			string[] parts = deviceCode.Split(ParamSeparator);
			
			if (parts.Length != 2) return false;
			
			string houseCodeStr = parts[0];
			string unitCodeStr = parts[1];
			
			// The house part must be exactly one character. For example, "AB" fails even though
			// 'A' is in range.
			if (houseCodeStr.Length != 1) return false;
			if (houseCodeStr[0] < MinHouseCode || houseCodeStr[0] > MaxHouseCode) return false;

			// We allow the user to choose from the 16 numbers not represented by characters.
			Int32 unitCode;
			// The unit is numeric rather than a letter. TryParse rejects non-numeric text without
			// throwing.
			bool validInt = Int32.TryParse(unitCodeStr, out unitCode);

			if (!validInt) return false;

			// Check if the unit code is in the valid range of values.
			if (unitCode < MinUnitCode || unitCode > MaxUnitCode) return false; 

			// Everything went fine.
			return true;
		}
		
		/// <summary>
		/// Converts a DeviceType instance to an ArctechCodeSwitch instance.
		/// </summary>
		public static ArctechCodeSwitch FromDeviceType(DeviceType d)
		{
			ArctechCodeSwitch tmp = new ArctechCodeSwitch();
			tmp.Category = d.Category;
			tmp.ID = d.ID;
			tmp.IsLightweight = d.IsLightweight;
			tmp.Model = d.Model;
			tmp.Protocol = d.Protocol;
			tmp.Name = d.Name;

			// The parameters of the current device type instance might not be valid for
			// the new type. We'll clone the parameters and set the correct type using type inspection.

			try
			{
				// Get parameters for this device type.
				string parametersString = ParameterHelper.GetParametersString(d, true);
				
				tmp.Parameters = ParameterHelper.Parse(parametersString, tmp, typeof(EntityParameter), true);
			}
			
			catch (Exception ex)
			{
				string parstr = "<n/a>";
				
				try
				{
					parstr = ParameterHelper.
						GetParametersString(d, true);
				}
				
				catch
				{
					// Nothing more we could do..
				}
				
				string msg = String.Format("Parameter cloning failed for type with id {0}. " +
				                           "Parameter string is [{1}].", d.ID, parstr);
				throw new Exception(msg, ex);
			}

			return tmp;
		}
	}
}
