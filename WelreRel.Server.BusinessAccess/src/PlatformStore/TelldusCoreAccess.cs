/*
 * Bridges server Device entities and the Telldus platform store, reached through the
 * TellStickWrapper_V30 singleton. Adding or modifying a device first resolves the DeviceType to a
 * DeviceTypeDefined and validates the device code against it. It then writes the name, protocol
 * and model, and finally hands the device code to ParamWriter, which splits it into named native
 * parameters. Reading runs the other way: CreateDeviceFromPlatformStore reads the name, protocol
 * and model, resolves a defined type and asks ParamReader to rebuild one device-code string from
 * the stored parameters. Service failures are logged under "BusinessAccess - Devices" and raised,
 * mostly as PlatformStoreException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelreRel.Common;
using WelreRel.Server.BusinessAccess;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Factories;
using WelreRel.Common.Server;
using WelreRel.Wrappers.Telldus;

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
	/// <summary>
	/// Declares no instance fields. Every method goes through TellStickWrapper_V30.Instance, so the
	/// only state shared between calls is the platform store itself.
	/// </summary>
	public class TelldusCoreAccess
	{
        #region Constants
        private const bool UseGenericDeviceType = false;
        /// <summary>
        /// Suffix for messages raised when the store serves data that cannot be turned back into a
        /// device code. Like the other suffixes it starts with a space, because it is joined
        /// directly onto the end of a sentence.
        /// </summary>
        private const string MsgRestartInfoString = " If you have upgraded the server recently, try deleting the device from Telldus Center and restart the client.";
		/// <summary>
		/// Suffix for failures the service reports itself: the set calls, parameter writes and the
		/// duplicate-id checks in GetNativeIdsFromPlatformStore.
		/// </summary>
		private const string MsgRestartTelldusServiceInfoString = " Try restarting the Telldus Service or reboot the computer where Telldus Service is installed.";
        /// <summary>
        /// Suffix for cases where the stored data itself is broken: a missing name, protocol or
        /// model, or a negative device id.
        /// </summary>
        private const string MsgManualActionNeededInPlatformStore = " Restarting the Telldus Service probably won't fix the problem. " +
                "You might have to delete device entries from the system platform store manually, either by using Telldus Center or modifying the registry manually.";
        #endregion

        #region Fields
        /// <summary>
        /// Dynamic-protocol, lightweight type assigned in CreateDeviceFromPlatformStore to devices
        /// whose resolved definition carries the generic Telldus id. It is built once and reused
        /// for each such device.
        /// </summary>
        private static readonly DeviceType DeviceTypeGeneric = new DeviceType { Category = DeviceTypeCategory.Dynamic, ID = IdConstants.TelldusGenericDeviceTypeId, IsLightweight = true, Name = "Telldus Generic", Protocol = DeviceTypeProtocol.Dynamic };
        #endregion

        #region Methods
        /// <summary>
        /// Rewrites an existing entry in place, using the same steps as the public
        /// AddDeviceToPlatformStore but against a nativeId the caller supplies. The type and code
        /// are checked before any write, so an unsupported type or an invalid code leaves the entry
        /// untouched. Once writing has started, each value is a separate service call, so a throw
        /// at a later step leaves the earlier values already changed.
        /// </summary>
        internal void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
        {
            // Maps the entity DeviceType to the protocol-specific definition that can validate,
            // split and rebuild device codes. A null result means no definition matches.
            var definedType = DeviceTypeFactory.GetDefinedDeviceTypeByDeviceType(type);

            if (definedType == null)
            {
                throw new NotSupportedException(string.Format("DeviceType with name {0}, protocol {1}, model {2} and category {3} is not supported.", type.Name, type.Protocol, type.Model, type.Category));
            }

            if (!definedType.ValidateDeviceCode(deviceCode))
            {
                throw new ArgumentException(string.Format("DeviceCode {0} is not considered valid for the device type of type {1}.", deviceCode, definedType.GetType()));
            }

            SetDeviceName(TellStickWrapper_V30.Instance, nativeId, name);
            SetDeviceProtocol(TellStickWrapper_V30.Instance, nativeId, type.Protocol);
            SetDeviceModel(TellStickWrapper_V30.Instance, nativeId, type.Model);
            // Dispatches on the runtime type of definedType. A definition without a branch there
            // throws NotImplementedException after the name, protocol and model have already been
            // written.
            ParamWriter.WriteParamsToRegistry(nativeId, deviceCode, definedType);
        }

        /// <summary>
        /// Builds a lightweight Device from what the store holds for nativeId. The checks run in
        /// this order. A missing name or protocol throws PlatformStoreException. A protocol that
        /// does not parse returns a disabled placeholder instead of throwing. The Group protocol
        /// returns a bare placeholder before the model is checked. A missing model throws
        /// InvalidOperationException. A protocol and model pair that cannot be resolved throws
        /// NotSupportedException.
        /// </summary>
        public Device CreateDeviceFromPlatformStore(int nativeId)
        {
            // Fetched once. The list is passed to the factory for resolution and used again at the
            // end to pick the matching DeviceType entity by ID.
            var availableTypes = BusinessInstances.DeviceType.GetDeviceTypes();
            DeviceTypeDefined typeDefined = null;
            string paramsLargeString = null;
			// Name, protocol and model are all read before any check, so three wrapper calls are
			// made even when the first check fails.
			string nativeName = TellStickWrapper_V30.Instance.tdGetName (nativeId);
            string protocolPlatform = TellStickWrapper_V30.Instance.tdGetProtocol (nativeId);
            string model = TellStickWrapper_V30.Instance.tdGetModel (nativeId);
            // On Mac, a stored model of exactly "selflearning-switch:gao" has its protocol
            // replaced with "everflourish" before parsing. Any other model keeps the stored
            // protocol.
            if (PlatformHelper.GetPlatform () == OSPlatform.Mac) {
                protocolPlatform = AdjustProtocol (model, protocolPlatform);
            }

			// The name is checked before the protocol, so an entry missing both reports only the
			// missing name.
			if (string.IsNullOrEmpty (nativeName)) {
				var failmsg =
					string.Format ("An attempt was made to create a device entity from platform store but the device " +
					"with native ID {0} had no name defined in the store." + 
                    MsgManualActionNeededInPlatformStore, nativeId);
				LogHelper.Logger.LogError ("BusinessAccess - Devices", failmsg);
				throw new PlatformStoreException (failmsg);
			}

            if (string.IsNullOrEmpty(protocolPlatform))
            {
                var failmsg = string.Format("An attempt was made to create a device entity from platform store but the device " +
                    "with native ID {0} had no protocol defined in the store." +
                    MsgManualActionNeededInPlatformStore, nativeId);
                LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
                throw new PlatformStoreException(failmsg);
            }

            DeviceTypeProtocol protocol;
            try
            {
                // The parse ignores case, so a lowercase stored name still matches its enum
                // member. Enum.Parse also accepts a numeric string, even one outside the defined
                // members, without throwing.
                protocol = (DeviceTypeProtocol)Enum.Parse(typeof(DeviceTypeProtocol), protocolPlatform, true);
            }
            catch
            {
                // Any parse failure becomes a warning and a placeholder instead of an exception.
                // The device is returned disabled, with type ID -1 and the Unsupported protocol.
                LogHelper.Logger.LogWarning("BusinessAccess - Devices", string.Format("Attempted to create the device with native ID {0}, name {1} from platform store, but the protocol specified for the device is unsupported.", nativeId, string.IsNullOrEmpty(nativeName) ? "No name" : nativeName));
                // Unlike the entity built at the end of this method, the placeholder has neither
                // NativeID nor DeviceCode set.
                return new Device()
                {
                    Name = nativeName,
                    Description = "Unsupported",
                    DisabledByServer = true,
                    Enabled = false,
                    Type = new DeviceType() { ID = -1, Protocol = DeviceTypeProtocol.Unsupported }
                };
            }

            // HANDLE GROUPS
            if (protocol == DeviceTypeProtocol.Group)
            {
                // We currently can't get the device nativeID from the group, but the group is usually valuable to include.
                return new Device()
                {
                    Name = "Group",
                    Type = new DeviceType()
                    {
                        ID = -1,
                        Protocol = DeviceTypeProtocol.Group
                    }
                };
            }
            // /HANDLE GROUPS

            if (string.IsNullOrEmpty(model))
            {
                // The model is checked only after the group branch, so a group without a model
                // still gets its placeholder. Any other device without one throws
                // InvalidOperationException rather than PlatformStoreException.
                var failmsg = string.Format("An attempt was made to create a device entity from platform store but the device " +
                    "with native ID {0} had no model set in the store." +
                    MsgManualActionNeededInPlatformStore, nativeId);
                LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
                throw new InvalidOperationException(failmsg);
            }

            // Resolution uses the available types, the parsed protocol, the raw model string and
            // whether the host is Unix. A null result throws NotSupportedException on the next
            // line, and the message quotes the raw stored strings.
            typeDefined = DeviceTypeFactory.GetDefinedDeviceTypeByProtocolAndModel(availableTypes, protocol, model, EnvironmentHelper.IsUnixPlatform);
            if (typeDefined == null)
                throw new NotSupportedException(string.Format("Invalid or unsupported protocol and model. Protocol and model {0} and {1} is not supported.", protocolPlatform, model));

            // Custom device types are not related to any official DeviceTypeDefined. Therefore, execute this before grabbing native params.
            bool customdevice = typeDefined == null || typeDefined.ID == IdConstants.TelldusGenericDeviceTypeId;
            // Generic devices skip ParamReader entirely, so their DeviceCode stays null. For every
            // other device the stored parameters are merged back into a single device-code string.
            if(!customdevice)
            {
                try
                {
                    // Only a DeviceCodeException is wrapped as PlatformStoreException. Other
                    // exceptions pass through unchanged, such as NotImplementedException for a
                    // type ParamReader has no branch for, or a FormatException from the
                    // RisingSunCodeSwitch house parse.
                    paramsLargeString = ParamReader.MergeParamsFromRegistry(nativeId, typeDefined);
                }
                catch (DeviceCodeException ex)
                {
                    // Example: name "Lamp" with native id 7 gives "Lamp (native id 7)". The
                    // invariant culture keeps the id free of locale formatting.
                    string deviceDescription = (string.IsNullOrEmpty(nativeName) ? "[No name]" : nativeName) + " (native id " + nativeId.ToString(CultureInfo.InvariantCulture) + ")";
                    throw new PlatformStoreException(string.Format("The platform store, accessed through the Telldus API, contains invalid data for device {0}. The API is serving corrupted data." + MsgRestartInfoString, deviceDescription), ex);
                }
            }

            // NativeID holds the invariant-culture text of the id, so 12 becomes "12". ID is -1,
            // matching the placeholder types above. ExistsInRegistry is set because the entity was
            // read from the platform store.
            var entityType = new Device
            {
                ID = -1,
                NativeID = nativeId.ToString(CultureInfo.InvariantCulture),
                IsLightweight = true,
                DeviceCode = paramsLargeString,
                ExistsInRegistry = true,
                Name = nativeName
            };

            if (customdevice)
            {
                // Features for custom devices are read per device through FeatureMapper from the
                // native id, not derived from a category.
                entityType.Type = DeviceTypeGeneric;
                entityType.Features = FeatureMapper.Map(nativeId);
            }
            else
            {
                // Picks the entity DeviceType whose ID equals the resolved definition's ID; Type
                // is null if none matches. Features come from the definition's category rather
                // than from the store.
                entityType.Type = availableTypes.FirstOrDefault(type => type.ID == typeDefined.ID);
                entityType.Features = typeDefined.Category.GetFeatures();
            }

            return entityType;
        }
        /// <summary>
        /// Remaps only this exact, case-sensitive model string. A null model or any other model
        /// returns the stored protocol unchanged; for example, "selflearning-switch" alone keeps
        /// its protocol.
        /// </summary>
        private String AdjustProtocol(String model, String protocol)
        {
            if(model != null && model.Equals("selflearning-switch:gao"))
            {
                return "everflourish";
            }
            return protocol;
        }

		/// <summary>
		/// Unlike the add and set paths, nothing here inspects a result or throws
		/// PlatformStoreException.
		/// </summary>
		public void DeleteDeviceFromPlatformStore(int nativeId)
		{
			TellStickWrapper_V30.Instance.tdRemoveDevice(nativeId);
		}

		/// <summary>
		/// Walks the indexes 0 to count-1 and turns each one into its native id; a service error
		/// code at any index aborts the whole call. The collected list is then rejected if any id
		/// repeats or is negative. With a count of zero the loop does not run and an empty array is
		/// returned.
		/// </summary>
		public int[] GetNativeIdsFromPlatformStore()
		{
            int count = TellStickWrapper_V30.Instance.tdGetNumberOfDevices();
			var ids = new List<int>();
			for (int i = 0; i < count; i++)
			{
                int id = TellStickWrapper_V30.Instance.tdGetDeviceId(i);
				// Checked for each index, so a service failure is reported with its own message
				// instead of surfacing later as a duplicate or negative id.
				if (TellStickWrapper_V30.IsErrorCodeIndicatingTelldusServiceError(id))
				{
                    var failMsg = string.Format("Failed to get native ids from platform store. Telldus APIs indicated an error. Error: {0}", TellStickWrapper_V30.GetErrorMsg(id));
					LogHelper.Logger.LogError("BusinessAccess - Devices", failMsg);
					throw new PlatformStoreException(failMsg);
				}
				ids.Add(id);
			}

			// Inspect the ids for indications of corrupt data in the Telldus API.
			if (ids.Distinct().Count() != ids.Count)
			{
				// When -1 is among the repeats, the expected count leaves out one entry; note that
				// {1} is the distinct count and {0} the expected count. Example: ids [-1, -1, -1,
				// 4] give Count 4 and 2 distinct, so the message reports 2 distinct against an
				// expected 3.
				if (ids.Contains(-1))
				{
                    throw new InvalidOperationException(string.Format("An invalid response was received from Telldus API. Multiple devices share the same device id. There are {1} distinct device ids (including the invalid value -1) reported from the API, but the expected value is {0}." + MsgRestartTelldusServiceInfoString, ids.Count -1, ids.Distinct().Count()));
				}
				throw new InvalidOperationException(string.Format("An invalid response was received from Telldus API. Multiple devices share the same device id. There are {1} distinct device ids reported from the API, but the expected value is {0}." + MsgRestartTelldusServiceInfoString, ids.Count, ids.Distinct().Count()));
			}
			// Reached only when every id is distinct. Even a single -1, or any other negative id,
			// is treated as corrupt store data and throws PlatformStoreException.
			if (ids.Any(id => id < 0))
			{
				throw new PlatformStoreException(string.Format("Telldus API returned at least one negative ID for a device. This indicates corrupt data in Telldus Service." +
                    MsgManualActionNeededInPlatformStore));
			}

			return ids.ToArray();
		}

		/// <summary>
		/// Validates before allocating an id, so an unsupported type or a bad code never creates an
		/// entry. After tdAddDevice succeeds, the entry is filled in separate steps. If any step
		/// throws, the entry stays in the store with whatever was already written, and its id is
		/// not returned.
		/// </summary>
		public int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
		{
			var definedType = DeviceTypeFactory.GetDefinedDeviceTypeByDeviceType(type);

			if (definedType == null)
			{
				throw new NotSupportedException(string.Format("DeviceType with name {0}, protocol {1}, model {2} and category {3} is not supported.", type.Name, type.Protocol, type.Model, type.Category));
			}

			if (!definedType.ValidateDeviceCode(deviceCode))
			{
				throw new ArgumentException(string.Format("DeviceCode {0} is not considered valid for the device type of type {1}.", deviceCode, definedType.GetType()));
			}

			// The result is either a new native id or an error code;
			// IsErrorCodeIndicatingTelldusServiceError tells them apart before the value is used
			// as an id.
			var nativeId = TellStickWrapper_V30.Instance.tdAddDevice();
			if (TellStickWrapper_V30.IsErrorCodeIndicatingTelldusServiceError(nativeId))
			{
				var failMsg = string.Format("Failed to add device to platform store. Telldus APIs indicated an error. Error: {0}", TellStickWrapper_V30.GetErrorMsg(nativeId));
				LogHelper.Logger.LogError("BusinessAccess - Devices", failMsg);
				throw new PlatformStoreException(failMsg);
			}

			SetDeviceName(TellStickWrapper_V30.Instance, nativeId, name);
			SetDeviceProtocol(TellStickWrapper_V30.Instance, nativeId, type.Protocol);
			SetDeviceModel(TellStickWrapper_V30.Instance, nativeId, type.Model);
			ParamWriter.WriteParamsToRegistry(nativeId, deviceCode, definedType);

			return nativeId;
		}

		/// <summary>
		/// Throws when the service reports false. The message shows "No name" in place of a null or
		/// empty name.
		/// </summary>
		private void SetDeviceName(TellStickWrapper_V30 instance, int id, string name)
		{
            if (!instance.tdSetName(id, name))
			{
				var failmsg = string.Format("Failed to set name to {0} for device with native ID {1}. Telldus Service reported that name could not be set." + MsgRestartTelldusServiceInfoString, string.IsNullOrEmpty(name) ? "No name" : name, id);
				LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
				throw new PlatformStoreException(failmsg);
			}
		}

		/// <summary>
		/// The enum is sent as its ToProtocolString text, while the message shows the enum value
		/// itself. CreateDeviceFromPlatformStore parses the stored text back with a
		/// case-insensitive Enum.Parse.
		/// </summary>
		private void SetDeviceProtocol(TellStickWrapper_V30 instance, int id, DeviceTypeProtocol protocol)
		{
            if (!instance.tdSetProtocol(id, protocol.ToProtocolString()))
			{
				var failmsg = string.Format("Failed to set protocol to {0} for device with native ID {1}. Telldus Service reported that protocol could not be set." + MsgRestartTelldusServiceInfoString, protocol, id);
				LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
				throw new PlatformStoreException(failmsg);
			}
		}

		/// <summary>
		/// The model is passed to the wrapper without any check. CreateDeviceFromPlatformStore
		/// later rejects an entry with an empty model unless its protocol is Group.
		/// </summary>
		private void SetDeviceModel(TellStickWrapper_V30 instance, int id, string model)
		{
			if (!TellStickWrapper_V30.Instance.tdSetModel(id, model))
			{
				var failmsg = string.Format("Failed to set model to {0} for device with native ID {1}. Telldus Service reported that model could not be set." + MsgRestartTelldusServiceInfoString, model, id);
				LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
				throw new PlatformStoreException(failmsg);
			}
		}

        /// <summary>
        /// Allocates an entry only: no name, protocol, model or parameters are written.
        /// ModifyDeviceInPlatformStore can then fill it in using the returned id.
        /// </summary>
        internal int AddDeviceToPlatformStore()
		{
			var nativeId = TellStickWrapper_V30.Instance.tdAddDevice();
			if (TellStickWrapper_V30.IsErrorCodeIndicatingTelldusServiceError(nativeId))
			{
				var failMsg = string.Format("Failed to add device to platform store. Telldus APIs indicated an error. Error: {0}", TellStickWrapper_V30.GetErrorMsg(nativeId));
				LogHelper.Logger.LogError("BusinessAccess - Devices", failMsg);
				throw new PlatformStoreException(failMsg);
			}

			return nativeId;
		}
        #endregion

        #region Param managing classes
        /// <summary>
        /// Rebuilds the device-code string from the named parameters the store keeps for each
        /// device. The dispatcher picks an overload by runtime type. Each overload reads parameters
        /// under the names the matching ParamWriter overload uses, and the type's GetDeviceCode
        /// joins them.
        /// </summary>
        private class ParamReader
        {
            public static string MergeParamsFromRegistry(int deviceId, DeviceTypeDefined type)
            {
                // The first matching check wins, which matters if any of these types derive from
                // one another. A definition with no branch throws NotImplementedException naming
                // the type.
                if (type is ArctechBell) return MergeParamsFromRegistry(deviceId, (ArctechBell)type);
                else if (type is ArctechCodeSwitch) return MergeParamsFromRegistry(deviceId, (ArctechCodeSwitch)type);
                else if (type is ArctechSelfLearning) return MergeParamsFromRegistry(deviceId, (ArctechSelfLearning)type);
                else if (type is SartanoBinarySpecified) return MergeParamsFromRegistry(deviceId, (SartanoBinarySpecified)type);
                else if (type is WavemanCodeSwitch) return MergeParamsFromRegistry(deviceId, (WavemanCodeSwitch)type);
                else if (type is RisingSunCodeSwitch) return MergeParamsFromRegistry(deviceId, (RisingSunCodeSwitch)type);
                else if (type is RisingSunSelfLearning) return MergeParamsFromRegistry(deviceId, (RisingSunSelfLearning)type);
                else if (type is UPMSelfLearning) return MergeParamsFromRegistry(deviceId, (UPMSelfLearning)type);
                else if (type is IkeaSelfLearning) return MergeParamsFromRegistry(deviceId, (IkeaSelfLearning)type);
                else if (type is BrateckCodeSwitch) return MergeParamsFromRegistry(deviceId, (BrateckCodeSwitch)type);
                else if (type is EverflourishCodeSwitch) return MergeParamsFromRegistry(deviceId, (EverflourishCodeSwitch)type);
                else if (type is EverflourishSelfLearning) return MergeParamsFromRegistry(deviceId, (EverflourishSelfLearning)type);
                else if (type is FuhaoteBinarySpecified) return MergeParamsFromRegistry(deviceId, (FuhaoteBinarySpecified)type);
                else if (type is X10CodeSwitch) return MergeParamsFromRegistry(deviceId, (X10CodeSwitch)type);
                else if (type is YidongCodeSwitch) return MergeParamsFromRegistry(deviceId, (YidongCodeSwitch)type);
                else if (type is SilvanchipSelfLearning) return MergeParamsFromRegistry(deviceId, (SilvanchipSelfLearning)type);
                else if (type is HastaSelfLearning) return MergeParamsFromRegistry(deviceId, (HastaSelfLearning)type);
                else throw new NotImplementedException(string.Format("Type {0} is not yet implemented for parameter merging parameters from registry.", type.Name));
            }

            public static string MergeParamsFromRegistry(int deviceId, ArctechBell type)
            {
                // Only house is read back. The unit that ParamWriter sets to "1" for this type is
                // ignored here.
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);

                return type.GetDeviceCode(house);
            }
            /// <summary>
            /// The house and unit overloads that follow repeat this two-read pattern.
            /// RisingSunCodeSwitch is the only one that changes a value in between.
            /// </summary>
            public static string MergeParamsFromRegistry(int deviceId, ArctechCodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, ArctechSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, EverflourishCodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, EverflourishSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, X10CodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, WavemanCodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, RisingSunCodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                //Don't understand, but the API seem to require other numbers back!
                var houseInt = int.Parse(house) + 65 - 1;
                // The stored house is a 1-based number that becomes a letter by character code.
                // For example, "1" gives 1 + 65 - 1 = 65, the char 'A', and "3" gives 'C'.
                // int.Parse throws FormatException on an empty or non-numeric value, and nothing
                // here catches it.
                house = ((char)houseInt).ToString();

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, RisingSunSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, SartanoBinarySpecified type)
            {
                // Binary-specified types keep the whole code in one parameter, so it is returned
                // as read, without GetDeviceCode.
                var code = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "code", string.Empty);

                return code;
            }

            public static string MergeParamsFromRegistry(int deviceId, FuhaoteBinarySpecified type)
            {
                // Reads the same single "code" parameter as the Sartano overload.
                return TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "code", string.Empty);
            }            

            public static string MergeParamsFromRegistry(int deviceId, UPMSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, IkeaSelfLearning type)
            {
                // Telldus has divided IKEA House code into three sections
                var system = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "system", string.Empty);
                // The reads come in the order system, units, fade, which is the order of the three
                // parts ParamWriter writes for this type.
                var units = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "units", string.Empty);
                var fade = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "fade", string.Empty);                

                return type.GetDeviceCode(system, units, fade);
            }

            public static string MergeParamsFromRegistry(int deviceId, BrateckCodeSwitch type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);

                // Brateck reads only house, and Yidong below reads only unit; each has a
                // one-argument GetDeviceCode.
                return type.GetDeviceCode(house);
            }

            public static string MergeParamsFromRegistry(int deviceId, YidongCodeSwitch type)
            {
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, SilvanchipSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }

            public static string MergeParamsFromRegistry(int deviceId, HastaSelfLearning type)
            {
                var house = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "house", string.Empty);
                var unit = TellStickWrapper_V30.Instance.tdGetDeviceParameter(deviceId, "unit", string.Empty);

                return type.GetDeviceCode(house, unit);
            }
        }

        /// <summary>
        /// Inverse of ParamReader: splits an already validated device code with the type's
        /// GetDeviceCodeParts and stores each part under a named parameter. Parts are written one
        /// call at a time, so a failure leaves the earlier parameters of that device already set.
        /// </summary>
        private class ParamWriter
        {
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, DeviceTypeDefined type)
            {
                // Uses the same branch order as ParamReader's dispatcher, so a given definition
                // reaches the matching reader and writer overloads.
                if (type is ArctechBell) WriteParamsToRegistry(deviceId, deviceCode, (ArctechBell)type);
                else if (type is ArctechCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (ArctechCodeSwitch)type);
                else if (type is ArctechSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (ArctechSelfLearning)type);
                else if (type is SartanoBinarySpecified) WriteParamsToRegistry(deviceId, deviceCode, (SartanoBinarySpecified)type);
                else if (type is WavemanCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (WavemanCodeSwitch)type);
                else if (type is RisingSunCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (RisingSunCodeSwitch)type);
                else if (type is RisingSunSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (RisingSunSelfLearning)type);
                else if (type is UPMSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (UPMSelfLearning)type);
                else if (type is IkeaSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (IkeaSelfLearning)type);
                else if (type is BrateckCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (BrateckCodeSwitch)type);
                else if (type is EverflourishCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (EverflourishCodeSwitch)type);
                else if (type is EverflourishSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (EverflourishSelfLearning)type);
                else if (type is FuhaoteBinarySpecified) WriteParamsToRegistry(deviceId, deviceCode, (FuhaoteBinarySpecified)type);
                else if (type is X10CodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (X10CodeSwitch)type);
                else if (type is YidongCodeSwitch) WriteParamsToRegistry(deviceId, deviceCode, (YidongCodeSwitch)type);
                else if (type is SilvanchipSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (SilvanchipSelfLearning)type);
                else if (type is HastaSelfLearning) WriteParamsToRegistry(deviceId, deviceCode, (HastaSelfLearning)type);
                else throw new NotImplementedException(string.Format("Type {0} is not yet implemented for parameter saving in registry.", type.Name));
            }

            /// <summary>
            /// Every parameter write passes through here. Any false result from the service becomes
            /// a logged PlatformStoreException that gives the parameter, the value and the id.
            /// </summary>
            private static void SetDeviceParam(int id, string paramName, string value)
            {
                if (!TellStickWrapper_V30.Instance.tdSetDeviceParameter(id, paramName, value))
                {
                    var failmsg = string.Format("Failed to set param {0} to {1} for device with native ID {2}. Telldus Service reported that name could not be set." + MsgRestartTelldusServiceInfoString, string.IsNullOrEmpty(paramName) ? "No name" : paramName, value, id);
                    LogHelper.Logger.LogError("BusinessAccess - Devices", failmsg);
                    throw new PlatformStoreException(failmsg);
                }
            }

            /// <summary>
            /// The bell code is stored whole as house, without splitting, along with a fixed unit
            /// of "1".
            /// </summary>
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, ArctechBell type)
            {
                SetDeviceParam(deviceId, "house", deviceCode);
                SetDeviceParam(deviceId, "unit", "1");
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, ArctechCodeSwitch type)
            {
                // Parts are taken by position: index 0 is house and index 1 is unit. The other
                // two-part overloads below follow the same layout.
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, X10CodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, ArctechSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, EverflourishCodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, EverflourishSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, WavemanCodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }

            public static void WriteParamsToRegistry(int deviceId, string deviceCode, RisingSunCodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                //Don't understand, but the API seem to require other numbers back!
                SetDeviceParam(deviceId, "house", ((deviceCodeParts[0][0] - 65) + 1).ToString());
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, RisingSunSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }

            public static void WriteParamsToRegistry(int deviceId, string deviceCode, SartanoBinarySpecified type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                // Only the first part is written. Because it is the single "code" parameter,
                // ParamReader returns it directly.
                SetDeviceParam(deviceId, "code", deviceCodeParts[0]);
            }

            public static void WriteParamsToRegistry(int deviceId, string deviceCode, FuhaoteBinarySpecified type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "code", deviceCodeParts[0]);
            }            

            public static void WriteParamsToRegistry(int deviceId, string deviceCode, UPMSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, IkeaSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                // The three parts go to system, units and fade in that order, matching the
                // reader's three reads.
                SetDeviceParam(deviceId, "system", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "units", deviceCodeParts[1]);
                SetDeviceParam(deviceId, "fade", deviceCodeParts[2]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, BrateckCodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                // Brateck has a single part, stored as house.
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
            } 
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, YidongCodeSwitch type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                // Yidong's single part is stored as unit, not house.
                SetDeviceParam(deviceId, "unit", deviceCodeParts[0]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, SilvanchipSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
            public static void WriteParamsToRegistry(int deviceId, string deviceCode, HastaSelfLearning type)
            {
                var deviceCodeParts = type.GetDeviceCodeParts(deviceCode);
                SetDeviceParam(deviceId, "house", deviceCodeParts[0]);
                SetDeviceParam(deviceId, "unit", deviceCodeParts[1]);
            }
        }
        #endregion
    }
}
