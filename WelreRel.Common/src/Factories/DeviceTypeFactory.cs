/*
 * Picks a device type from a caller-supplied array by protocol and model, either as an exact match
 * or as a prefix match, and converts it into a protocol-specific defined type. The conversion
 * first dispatches on the protocol string, then a per-protocol helper dispatches on the category
 * to the matching FromDeviceType. Empty input or no match gives null. An unlisted protocol throws
 * NotImplementedException, and an unsupported category throws ArgumentException.
 */
using System;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes;

namespace WelreRel.Common.Factories
{
	public static class DeviceTypeFactory
	{
		/// <summary>
		/// Uses exact model matching.
		/// </summary>
		public static DeviceTypeDefined GetDefinedDeviceTypeByProtocolAndModel(DeviceType[] existingTypes, DeviceTypeProtocol protocol, string model)
		{
			return GetDefinedDeviceTypeByProtocolAndModel(existingTypes, protocol, model, false);
		}

		public static DeviceTypeDefined GetDefinedDeviceTypeByProtocolAndModel(DeviceType[] existingTypes, DeviceTypeProtocol protocol, string model, bool modelIsPrefix)
		{
			// Missing input yields null rather than an exception, so callers must check the
			// result.
			if(existingTypes == null || existingTypes.Length == 0 || model == null)
				return null;

			DeviceType match;
			if(modelIsPrefix)
			{
				// The first type in array order wins. Types with a null or empty model are
				// skipped, and the culture-sensitive StartsWith means model "AB" matches both
				// "AB-1" and "ABC"; an empty model string matches every non-empty model of that
				// protocol.
				match = existingTypes.Where(t => !string.IsNullOrEmpty(t.Model) && t.Model.StartsWith(model) && t.Protocol.Equals(protocol)).FirstOrDefault();
				if(match == null)
					return null;

				// A matched type can still throw here if its protocol or category has no mapping
				// below.
				return GetDefinedDeviceTypeByDeviceType(match);
			}
			else
			{
				// Exact mode matches on protocol as well as the exact model.
				match = existingTypes.Where(t => model.Equals(t.Model) && t.Protocol.Equals(protocol)).FirstOrDefault();
				// model is known non-null at this point, so a type whose Model is null simply
				// fails the Equals test instead of throwing.
				if(match == null)
					return null;

				return GetDefinedDeviceTypeByDeviceType(match);
			}
		}

		public static DeviceTypeDefined GetDefinedDeviceTypeByDeviceType(DeviceType d)
		{
			if(d == null)
				return null;

			// The comparisons are case-sensitive against these lowercase literals, so a protocol
			// string must be produced in exactly this form to be recognised.
			string protocolString = d.Protocol.ToProtocolString();
			if("arctech".Equals(protocolString))
			{
				return GetArctechDeviceTypeByDeviceType(d);
			}
			else if("risingsun".Equals(protocolString))
			{
				return GetRisingSunDeviceTypeByDeviceType(d);
			}
			else if("waveman".Equals(protocolString))
			{
				return GetWavemanDeviceTypeByDeviceType(d);
			}
			else if("sartano".Equals(protocolString))
			{
				return GetSartanoDeviceTypeByDeviceType(d);
			}
			else if("upm".Equals(protocolString))
			{
				return GetUPMDeviceTypeByDeviceType(d);
			}
			else if("brateck".Equals(protocolString))
			{
				return GetBrateckDeviceTypeByDeviceType(d);
			}
			else if("ikea".Equals(protocolString))
			{
				return GetIkeaDeviceTypeByDeviceType(d);
			}
			else if("fuhaote".Equals(protocolString))
			{
				return GetFuhaoteDeviceTypeByDeviceType(d);
			}
			else if("everflourish".Equals(protocolString))
			{
				return GetEverflourishDeviceTypeByDeviceType(d);
			}
			else if("x10".Equals(protocolString))
			{
				return GetX10DeviceTypeByDeviceType(d);
			}
			else if("yidong".Equals(protocolString))
			{
				return GetYidongDeviceTypeByDeviceType(d);
			}
			else if("silvanchip".Equals(protocolString))
			{
				return GetSilvanchipDeviceTypeByDeviceType(d);
			}
			else
			{
				// An unknown protocol throws instead of returning null, unlike the not-found cases
				// above.
				throw new NotImplementedException(string.Format("DeviceType with protocol {0} not implemented.", d.Protocol));
			}
		}

		#region per-protocol

		/// <summary>
		/// Each helper supports only the categories listed in its switch; both self-learning relays
		/// and dimmers map to the same Arctech self-learning type.
		/// </summary>
		private static DeviceTypeDefined GetArctechDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return ArctechCodeSwitch.FromDeviceType(d);

				case DeviceTypeCategory.SelfLearningRelay:
				case DeviceTypeCategory.SelfLearningDimmer:
					return ArctechSelfLearning.FromDeviceType(d);

				case DeviceTypeCategory.Bell:
					return ArctechBell.FromDeviceType(d);

				default:
					// Any other category, for example one the enum adds later, ends here with the
					// category named in the message.
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Rising Sun accepts code switches and self-learning relays only, so a self-learning
		/// dimmer falls through to the exception.
		/// </summary>
		private static DeviceTypeDefined GetRisingSunDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return RisingSunCodeSwitch.FromDeviceType(d);

				case DeviceTypeCategory.SelfLearningRelay:
					return RisingSunSelfLearning.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		private static DeviceTypeDefined GetWavemanDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return WavemanCodeSwitch.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		private static DeviceTypeDefined GetX10DeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return X10CodeSwitch.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Fuhaote code switches are built as the binary-specified type, not as a code-switch type.
		/// </summary>
		private static DeviceTypeDefined GetFuhaoteDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return FuhaoteBinarySpecified.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Everflourish supports the same two categories as Rising Sun.
		/// </summary>
		private static DeviceTypeDefined GetEverflourishDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return EverflourishCodeSwitch.FromDeviceType(d);

				case DeviceTypeCategory.SelfLearningRelay:
					return EverflourishSelfLearning.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Sartano code switches are likewise built as the binary-specified type.
		/// </summary>
		private static DeviceTypeDefined GetSartanoDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return SartanoBinarySpecified.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// UPM supports only self-learning relays, so a UPM code switch throws.
		/// </summary>
		private static DeviceTypeDefined GetUPMDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.SelfLearningRelay:
					return UPMSelfLearning.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Ikea supports only self-learning dimmers, the reverse of UPM and Silvanchip.
		/// </summary>
		private static DeviceTypeDefined GetIkeaDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.SelfLearningDimmer:
					return IkeaSelfLearning.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		private static DeviceTypeDefined GetBrateckDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return BrateckCodeSwitch.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		private static DeviceTypeDefined GetYidongDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.CodeSwitch:
					return YidongCodeSwitch.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		/// <summary>
		/// Silvanchip supports only self-learning relays.
		/// </summary>
		private static DeviceTypeDefined GetSilvanchipDeviceTypeByDeviceType(DeviceType d)
		{
			switch(d.Category)
			{
				case DeviceTypeCategory.SelfLearningRelay:
					return SilvanchipSelfLearning.FromDeviceType(d);

				default:
					throw new ArgumentException(string.Format("Invalid device type {0} for this operation.", d.Category));
			}
		}

		#endregion
	}
}
