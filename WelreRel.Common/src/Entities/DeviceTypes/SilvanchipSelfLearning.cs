/*
 * Defines a device type whose code is a remote number and a unit number joined by ParamSeparator.
 * InitDelegates hands code building to RemoteAndUnitCodeHandler. GetDeviceCodeParts only splits,
 * while ValidateDeviceCode checks the part count and both numeric ranges. FromDeviceType turns a
 * generic DeviceType into this type by copying its fields and round-tripping its parameters
 * through text.
 */
using System;
using WelreRel.Common.Entities.DeviceTypes.Abstract;
using WelreRel.Common.Entities.DeviceTypes.Handlers;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities.DeviceTypes {
	/// <summary>
	/// Device type whose code is "remote" + ParamSeparator + "unit".
	/// </summary>
	public sealed class SilvanchipSelfLearning : DeviceTypeDefined, IRemoteAndUnitFocusedDeviceType {
		public override RegKeyIdentificationType RegKeyIdentification { get { return RegKeyIdentificationType.RemoteAndUnit; } }
		/// <summary>
		/// Two keys, matching the remote part and the unit part of the code.
		/// </summary>
		public override int RegKeyCount { get { return 2; } }
		public int MinRemoteCode { get { return 1; } }
		/// <summary>
		/// Remote codes range over 1..67108863, which is 26 bits.
		/// </summary>
		public int MaxRemoteCode { get { return 67108863; } }			//max 26bit		//67108863 = (2^26)-1
		public int MinUnitCode { get { return 1; } }
		public int MaxUnitCode { get { return 4; } }					//max 4unit
		
		protected override void InitDelegates() {
			DeviceCodeDelegate = RemoteAndUnitCodeHandler.GetDeviceCode;
		}
		/// <summary>
		/// Splitting checks no ranges, so an invalid code such as "abc" still yields one part,
		/// "abc".
		/// </summary>
		public override string[] GetDeviceCodeParts(string deviceCode) {
			if (deviceCode == null) throw new ArgumentException("Device code for device is null.");
			if (deviceCode.Length == 0) return new string[0];

			return deviceCode.Split(ParamSeparator);
		}
		public override bool ValidateDeviceCode(string deviceCode) {
			if (deviceCode == null || deviceCode.Length == 0) return false;

			string[] codeParts = deviceCode.Split(ParamSeparator);
			// Exactly two parts are required; a third separator makes the code invalid.
			if (!(codeParts.Length == 2)) return false;

			string remoteCode = codeParts[0];
			string unitCode = codeParts[1];

			int convRemoteCode, convUnitCode;
			// int.TryParse rejects non-numeric or out-of-range text such as "1x".
			bool success = int.TryParse(remoteCode, out convRemoteCode);
			if (!success) return false;
			// Zero and negative remote codes fail this check.
			if (convRemoteCode < MinRemoteCode || convRemoteCode > MaxRemoteCode) return false;

			success = int.TryParse(unitCode, out convUnitCode);
			if (!success) return false;
			// Example: a remote of 12345 with a unit of 3 passes, but a unit of 5 or 0 fails here.
			if (convUnitCode < MinUnitCode || convUnitCode > MaxUnitCode) return false;

			return true;
		}
		/// <summary>
		/// Copies the identity fields and the parsed parameters of deviceType into newSwitch.
		/// </summary>
		public static SilvanchipSelfLearning FromDeviceType(DeviceType deviceType) {
			SilvanchipSelfLearning newSwitch = new SilvanchipSelfLearning();
			newSwitch.Category = deviceType.Category;
			newSwitch.ID = deviceType.ID;
			newSwitch.IsLightweight = deviceType.IsLightweight;
			newSwitch.Model = deviceType.Model;
			newSwitch.Protocol = deviceType.Protocol;
			newSwitch.Name = deviceType.Name;
			try {
				// The text is written using deviceType's container settings and parsed back using
				// newSwitch's container, so the new object gets its own parameter instances.
				newSwitch.Parameters = WelreRel.Common.Helpers.ParameterHelper.Parse(WelreRel.Common.Helpers.ParameterHelper.GetParametersString(deviceType, true), newSwitch, typeof(EntityParameter), true);
			} catch (Exception ex) {
				string paramString = "<n/a>";
				// If formatting fails again, the message shows "<n/a>" and the first exception is
				// still kept as the inner one.
				try { paramString = WelreRel.Common.Helpers.ParameterHelper.GetParametersString(deviceType, true); } catch { }
				string msg = string.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", deviceType.ID, paramString);
				throw new Exception(msg, ex);
			}
			return newSwitch;
		}
	}
}
