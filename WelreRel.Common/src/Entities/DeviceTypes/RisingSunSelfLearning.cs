using System;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using System.ServiceModel;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities.DeviceTypes
{
	/// <summary>
	/// Provides internal descriptions for devices supporting the Rising Sun - Self-learning code protocol.
	/// </summary>
    [Serializable]
	public sealed class RisingSunSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType
	{
		/// <see cref="DeviceTypeDefined.RegKeyIdentification"/>
		public override RegKeyIdentificationType RegKeyIdentification
		{
			// Remote-and-unit devices are identified by a remote code plus a unit code. This
			// matches the two parts that ValidateDeviceCode requires.
			get { return RegKeyIdentificationType.RemoteAndUnit; }
		}

		/// <see cref="DeviceTypeDefined.RegKeyCount"/>
		public override int RegKeyCount
		{
			// There are two registration keys: the remote code and the unit code, in that order
			// within the device code.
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
			// Remote codes 1 to 32000 inclusive are accepted. ValidateDeviceCode rejects both 0
			// and 32001.
			get { return 32000; }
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
			// Unit codes 1 to 16 inclusive are accepted. For example, "5" followed by the
			// separator and "17" fails validation.
			get { return 16; }
		}
		
		/// <summary>
		/// Initializes this type's <see cref="DeviceType.DeviceCodeDelegate"/> to point to the internal method:
		/// <code>public static string GetDeviceCode&lt;T&gt;(T i) where T : IRemoteAndUnitFocusedDeviceType;</code>
		/// </summary>
		protected override void InitDelegates()
		{
			// The device code is built by the shared remote-and-unit handler. The same delegate is
			// used by every IRemoteAndUnitFocusedDeviceType.
			DeviceCodeDelegate = RemoteAndUnitCodeHandler.GetDeviceCode;
		}

        /// <summary>
        /// Gets the parts of the defined device code.
        /// </summary>
        /// <param name="deviceCode">The device code to get parts from.</param>
        /// <returns>The parts of the code.</returns>
		public override string[] GetDeviceCodeParts(string deviceCode)
		{
			// A null code is a caller error and throws ArgumentException. An empty code is not an
			// error and yields no parts.
			if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
			if (deviceCode.Length == 0) return new string[] {};
			
			// Parts are not checked here. Use ValidateDeviceCode when the count or the ranges
			// matter.
			string[] parts = deviceCode.Split(ParamSeparator);
			return parts;
		}

        /// <summary>
        /// Validates the device code.
        /// </summary>
        /// <param name="deviceCode">The device code to validate.</param>
        /// <returns>True if the code is valid.</returns>
		public override bool ValidateDeviceCode(string deviceCode)
		{
			if (deviceCode == null || deviceCode.Length == 0) return false;
			
			// The code must be exactly "remote", then the separator, then "unit". Either part may
			// not be empty or extra.
			string[] parts = deviceCode.Split(ParamSeparator);
			
			if (parts.Length != 2) return false;
			
			string rmCodeStr = parts[0];
			string unitCodeStr = parts[1];
			
			Int32 rmCode;
			
			// TryParse rejects non-numeric text and values beyond the Int32 range without
			// throwing. Such codes therefore return false rather than failing.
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
		/// Converts a DeviceType instance to a RisingSunSelfLearning instance.
		/// </summary>
		public static RisingSunSelfLearning FromDeviceType(DeviceType d)
		{
			// Only the descriptive fields are copied here. The parameters are handled separately
			// below.
			RisingSunSelfLearning tmp = new RisingSunSelfLearning();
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
				
				// The parameters are round-tripped through their string form so they are rebuilt
				// as EntityParameter instances.
				tmp.Parameters = ParameterHelper.Parse(parametersString, tmp, typeof(EntityParameter), true);
			}
			
			catch (Exception ex)
			{
				// If the round trip fails, the parameter string is fetched again only so it can
				// appear in the error message. A second failure leaves "<n/a>" in its place.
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
				// The original exception is kept as the inner exception, so the cause of the parse
				// failure is not lost.
				throw new Exception(msg, ex);
			}
			
			return tmp;
		}
	}
}
