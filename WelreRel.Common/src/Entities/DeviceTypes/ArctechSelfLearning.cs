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
	/// Provides internal descriptions for devices supporting the Arctech (or Proove Code) Self-learning protocol.
	/// </summary>
    [Serializable]
	public sealed class ArctechSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
	{
		/// <see cref="DeviceTypeDefined.RegKeyIdentification"/>
		public override RegKeyIdentificationType RegKeyIdentification
		{
			// Remote-and-unit devices are identified by a remote code plus a unit code.
			get { return RegKeyIdentificationType.RemoteAndUnit; }
		}

		/// <see cref="DeviceTypeDefined.RegKeyCount"/>
		public override int RegKeyCount
		{
			get { return 2; }
		}

		/// <summary>
		/// Gets the minimum remote code value allowed by the protocol.
		/// </summary>
		public int MinRemoteCode
		{
			get { return 1; }
		}

		/// <summary>
		/// Gets the maximum remote code value allowed by the protocol.
		/// </summary>
		public int MaxRemoteCode
		{
			// 67108863 is 2^26 - 1, so any remote code that fits in 26 bits, except 0, is
			// accepted.
			get { return 67108863; }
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
		/// <code>public static string GetDeviceCode&lt;T&gt;(T i) where T : IRemoteAndUnitFocusedDeviceType;</code>
		/// </summary>
		protected override void InitDelegates()
		{
			// The device code is built by the shared remote-and-unit handler.
			DeviceCodeDelegate = RemoteAndUnitCodeHandler.GetDeviceCode;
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
			
			// The code must be exactly "remote", then the separator, then "unit".
			string[] parts = deviceCode.Split(ParamSeparator);
			
			if (parts.Length != 2) return false;
			
			string rmCodeStr = parts[0];
			string unitCodeStr = parts[1];
			
			Int32 rmCode;
			
			// TryParse keeps out-of-range or non-numeric text from throwing, so such codes return
			// false.
			bool validInt = Int32.TryParse(rmCodeStr, out rmCode);
			
			if (!validInt) return false;
			
			// Check if the remote code is in the valid range of values.
			if (rmCode < MinRemoteCode || rmCode > MaxRemoteCode) return false; 
			
			Int32 unitCode;
			
			validInt = Int32.TryParse(unitCodeStr, out unitCode);
			
			if (!validInt) return false;
			
			// Check if the unit code is in the valid range of values.
			if (unitCode < MinUnitCode || unitCode > MaxUnitCode) return false; 
			
			// Everything went fine.
			return true;
		}
		
		/// <summary>
		/// Converts a DeviceType instance to an ArctechSelfLearning instance.
		/// </summary>
		public static ArctechSelfLearning FromDeviceType(DeviceType d)
		{
			ArctechSelfLearning tmp = new ArctechSelfLearning();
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
				
				// The parameters are rebuilt through their string form as EntityParameter
				// instances.
				tmp.Parameters = ParameterHelper.Parse(parametersString, tmp, typeof(EntityParameter), true);
			}
			
			catch (Exception ex)
			{
				// This fallback only enriches the error message. A second failure is swallowed and
				// "<n/a>" is kept.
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
