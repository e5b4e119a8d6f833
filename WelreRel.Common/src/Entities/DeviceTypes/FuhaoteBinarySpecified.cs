/*
 * Defines a device type whose registration code covers ten channels, keys 1 to 5 and A to E. A
 * code is written either as a ten-character string of 0 and 1 or as a list of key names.
 * GetDictionary supplies the keys in that order, and the display form of GetDeviceCode converts
 * between the two notations by position in that key list. ValidateDeviceCode accepts only the
 * ten-digit binary form, and FromDeviceType copies a general DeviceType into this type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;
using System.Text;

namespace WelreRel.Common.Entities.DeviceTypes {
	public sealed class FuhaoteBinarySpecified : DeviceTypeDefined, IBinarySpecifiedFocusedDeviceType {
		public override DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification { get { return RegKeyIdentificationType.BinarySpecified; } }
		public override int RegKeyCount {
			// Adds the letter range and the numeric range: ('E' - 'A' + 1) + (5 - 1 + 1) = 5 + 5 =
			// 10.
			get { return (MaxCharCode - MinCharCode + 1) + (MaxNumericCode - MinNumericCode + 1); }
		}
		public char MinCharCode { get { return 'A'; } }
		public char MaxCharCode { get { return 'E'; } }
		public int MinNumericCode { get { return 1; } }
		public int MaxNumericCode { get { return 5; } }
		public Dictionary<string, bool> GetDictionary() {
			Dictionary<string, bool> parts = new Dictionary<string,bool>();
			for (int j = MinNumericCode; j <= MaxNumericCode; j ++) { parts.Add(j.ToString(), false); } 
			// The loop counter is the character code, 65 to 69, which is converted back to the
			// letters A to E.
			for (int j = MinCharCode; j <= MaxCharCode; j++) { parts.Add(System.Convert.ToChar(j).ToString(), false); } 
			return parts;
		}
		protected override void InitDelegates() {
			DeviceCodeDelegate = BinarySpecifiedCodeHandler.GetDeviceCode;
		}
		public string GetDeviceCode(string[] codeData, bool forDisplayOnly) {
			// Only the display path is handled here; other calls go to the single-argument
			// overload.
			if (!forDisplayOnly) return GetDeviceCode(codeData);

			if (codeData == null) throw new ArgumentException("Argument is null.", "codeData");
			if (codeData.Length > RegKeyCount) throw new ArgumentException(string.Format("Invalid length of array codeData. Expected length is < {1} but length is {0}.", codeData.Length, RegKeyCount));
			for (int i = 0; i < codeData.Length; i++) {
				if (codeData[i] == null) throw new ArgumentException(string.Format("Either codeData[{0}] is null.", i));
				// Every entry must be one character, unless the array holds a single entry, which
				// allows the whole ten-digit string form.
				if (codeData[i].ToString().Length != 1 && codeData.Length != 1) throw new ArgumentException(string.Format("Invalid length of codeData[{0}]. Expected length is {1} but length was {2}.", i, 1, codeData[i].ToString().Length));
			}

			// Ten entries that are all 0 or 1 map by position onto the keys; for example
			// 1,0,0,0,0,0,1,0,0,0 yields "1B", since positions 0 and 6 hold keys 1 and B.
			if (codeData.Length == RegKeyCount && RegKeyCount == codeData.Count(s => "1".Equals(s)) + codeData.Count(s => "0".Equals(s))) {
				Dictionary<string, bool> parts = GetDictionary();
				StringBuilder sb = new StringBuilder(RegKeyCount);
				string[] keys = parts.Keys.ToArray();
				for (int i = 0; i < keys.Length; ++i) {
					string val = codeData[i].ToString();
					if (val == "1") sb.Append(keys[i]);
				}
				return sb.ToString();
			} else if (codeData.Length == 1 && codeData[0].Length == 10) {
				Dictionary<string, bool> parts = GetDictionary();
				StringBuilder sb = new StringBuilder(RegKeyCount);
				string[] keys = parts.Keys.ToArray();
				for (int i = 0; i < keys.Length; ++i) {
					string val = codeData[0][i].ToString();
					if (val == "1") sb.Append(keys[i]);
				}
				return sb.ToString();
			} else {
				// Otherwise each entry names a key to switch on, and the result lists every key as
				// 0 or 1; for example, entries 2 and C yield "0100000100".
				Dictionary<string, bool> parts = GetDictionary();
				//0 -> no channel, 1 -> channel
				for (int i = 0; i < codeData.Length; i++) {
					string val = codeData[i].ToString();
					parts[val] = true;
				}
				Dictionary<string, bool>.Enumerator parts_Enumerator = parts.GetEnumerator();
				StringBuilder sb = new StringBuilder();
				while (parts_Enumerator.MoveNext()) {
					sb.Append(parts_Enumerator.Current.Value ? "1" : "0");
				}
				return sb.ToString();
			}
		}
		public override bool ValidateDeviceCode(string deviceCode) {
			// Only the ten-digit binary form counts as valid; the key-name form is rejected.
			if (deviceCode == null || deviceCode.Length == 0 || deviceCode.Length != RegKeyCount) return false;

			for (int i = 0; i < deviceCode.Length; i++) {
				if (deviceCode[i] != '0' && deviceCode[i] != '1') return false;
			}
			return true;
		}
		public override string[] GetDeviceCodeParts(string deviceCode) {
			if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
			if (deviceCode.Length == 0) return new string[0];

			return deviceCode.Split(ParamSeparator);
		}
		public static FuhaoteBinarySpecified FromDeviceType(DeviceType deviceType) {
			FuhaoteBinarySpecified newSwitch = new FuhaoteBinarySpecified();
			newSwitch.Category = deviceType.Category;
			newSwitch.ID = deviceType.ID;
			newSwitch.IsLightweight = deviceType.IsLightweight;
			newSwitch.Model = deviceType.Model;
			newSwitch.Protocol = deviceType.Protocol;
			newSwitch.Name = deviceType.Name;
			try {
				newSwitch.Parameters = WelreRel.Common.Helpers.ParameterHelper.Parse(WelreRel.Common.Helpers.ParameterHelper.GetParametersString(deviceType, true), newSwitch, typeof(EntityParameter), true);
			} catch (Exception ex) {
				string paramString = "<n/a>";
				try { paramString = WelreRel.Common.Helpers.ParameterHelper.GetParametersString(deviceType, true); } catch { }
				string msg = string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, paramString);
				throw new Exception(msg, ex);
			}
			return newSwitch;
		}
	}
}
