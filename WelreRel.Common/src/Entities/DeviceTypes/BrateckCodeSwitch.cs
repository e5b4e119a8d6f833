/*
 * Defines a device type identified by one binary-specified registration key, whose device code is
 * computed by the Brateck handler of BinarySpecifiedCodeHandler. A valid code is any non-empty
 * string without ParamSeparator. FromDeviceType builds an instance from a general DeviceType by
 * copying its identity fields and re-parsing its parameters.
 */
using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes {
	public sealed class BrateckCodeSwitch : DeviceTypeDefined, IBinarySpecifiedFocusedDeviceType {
		public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification { get { return RegKeyIdentificationType.BinarySpecified; } }
		public override int RegKeyCount {
			get { return 1; }
		}
		protected override void InitDelegates() {
			DeviceCodeDelegate = BinarySpecifiedCodeHandler.GetDeviceCode_Brateck;
		}
		public override bool ValidateDeviceCode(string deviceCode) {
			// Split returns a single element exactly when ParamSeparator does not occur, so codes
			// made of several separated parts are rejected.
			if (deviceCode == null || deviceCode.Length == 0 || deviceCode.Length < 1) return false;

			string[] codeParts = deviceCode.Split(ParamSeparator);
			if (codeParts.Length == 1) return true; else return false;
		}
		public override string[] GetDeviceCodeParts(string deviceCode) {
			if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
			// Returns an empty array because Split on an empty string would give one empty
			// element.
			if (deviceCode.Length == 0) return new string[0];

			return deviceCode.Split(ParamSeparator);
		}
		/// <summary>
		/// Copies the identity fields and the parsed parameters of d into a new switch.
		/// </summary>
		public static BrateckCodeSwitch FromDeviceType(DeviceType d) {
			BrateckCodeSwitch newSwitch = new BrateckCodeSwitch();
			newSwitch.Category = d.Category;
			newSwitch.ID = d.ID;
			newSwitch.IsLightweight = d.IsLightweight;
			newSwitch.Model = d.Model;
			newSwitch.Protocol = d.Protocol;
			newSwitch.Name = d.Name;
			try {
				newSwitch.Parameters = WelreRel.Common.Helpers.ParameterHelper.Parse(WelreRel.Common.Helpers.ParameterHelper.GetParametersString(d, true), d, typeof(EntityParameter), true);
			} catch (Exception ex) {
				string paramString = "<n/a>";
				try { paramString = WelreRel.Common.Helpers.ParameterHelper.GetParametersString(d, true); } catch { }
				// The fallback read only fills the message; the original parse failure travels as
				// the inner exception.
				string msg = string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", d.ID, paramString);
				throw new Exception(msg, ex);
			}
			return newSwitch;
		}
	}
}
