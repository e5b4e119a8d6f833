using System;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using System.ServiceModel;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes
{
	/// <summary>
	/// Provides internal descriptions for devices supporting the Arctech Bell protocol.
	/// </summary>
    [Serializable]
	public sealed class ArctechBell : DeviceTypeDefined, IHouseFocusedDeviceType
	{
		/// <see cref="DeviceTypeDefined.RegKeyIdentification"/>
		public override RegKeyIdentificationType RegKeyIdentification
		{
			// Bells are identified by the house code alone.
			get { return RegKeyIdentificationType.House; }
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
		/// Initializes this type's <see cref="DeviceType.DeviceCodeDelegate"/> to point to the internal method:
		/// <code>public static string GetDeviceCode&lt;T&gt;(T i) where T : IHouseFocusedDeviceType;</code>
		/// </summary>
		protected override void InitDelegates()
		{
			// The device code is built by the shared house-only handler.
			DeviceCodeDelegate = HouseCodeHandler.GetDeviceCode;
		}

		/// <summary>
		/// Gets the parts of the defined device code.
		/// </summary>
		/// <param name="deviceCode">The device code to get parts from.</param>
		/// <returns>The parts of the code.</returns>
		public override string[] GetDeviceCodeParts(string deviceCode)
		{
			// A null code throws ArgumentException. An empty code yields no parts.
			if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
			if (deviceCode.Length == 0) return new string[] {};

			// The whole code is returned as a single part without splitting. This matches the
			// single-part form that ValidateDeviceCode accepts.
			return new string[] { deviceCode };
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

			// Any separator in the code makes it invalid, since only the house letter is allowed.
			if (parts.Length != 1) return false;

			string houseCodeStr = parts[0];

			if (houseCodeStr.Length != 1) return false;
			// The house letter must lie between 'A' and 'P' by character value, so lowercase
			// letters fail.
			if (houseCodeStr[0] < MinHouseCode || houseCodeStr[0] > MaxHouseCode) return false;

			// Everything went fine.
			return true;
		}
		
		/// <summary>
		/// Converts a DeviceType instance to an ArctechBell instance.
		/// </summary>
		public static ArctechBell FromDeviceType(DeviceType d)
		{
			ArctechBell tmp = new ArctechBell();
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
				
				// The parameters are round-tripped through their string form as EntityParameter
				// instances.
				tmp.Parameters = ParameterHelper.Parse(parametersString, tmp, typeof(EntityParameter), true);
			}
			
			catch (Exception ex)
			{
				// This fallback only enriches the error message. If it fails too, "<n/a>" is
				// reported instead.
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
