/*
 * Defines two data-contract entities sent under one XML namespace: a device, and a log entry that
 * records an operation on some entity. Device keeps its core members in plain fields. Most of its
 * settings live as named string parameters in a container that is created on first use. Typed
 * properties read and write through that container with per-property defaults, and the Parameters
 * member carries the whole list in serialized form. Semi-auto matching, feature flags and the mode
 * type are all encoded into that store. Both clone methods copy parameters by writing them to a
 * string and parsing it back onto the new device. EntityLogEntry is a plain record with no
 * behaviour.
 */
#pragma warning disable 1591

namespace WelreRel.Common.Entities
{
    using System;
    using ICloneable = WelreRel.Common.ICloneable;
	using System.Collections.Generic;
	using System.Linq;
    using WelreRel.Common.Entities.Abstract;
    using WelreRel.Common.Helpers;
	using System.Runtime.Serialization;

	/// <summary>
	/// Only properties marked as data members appear in serialized form. The parameter-backed
	/// properties further down have no such attribute and travel only inside the Parameters list.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Name="Device", Namespace="http://WelreRel.Common/Entities/2010/01")]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(WelreRel.Common.Entities.EntityParameter))]
	public sealed class Device : WelreRel.Common.Entities.Abstract.DescribableEntity<int>, WelreRel.Common.Entities.Abstract.IEntityParameterContainerHolder, ICloneable {
		
		private string NativeIDField;
		
		private string DeviceCodeField;
		
		private WelreRel.Common.Entities.DeviceType TypeField;
		
		private WelreRel.Common.Entities.DeviceMode ModeField;
		
		private WelreRel.Common.Entities.DeviceState CurrentStateField;
		
		private WelreRel.Common.Entities.DeviceState ManualTargetStateField;
		
		private WelreRel.Common.Entities.DayRule DayRuleField;
		
		private bool EnabledField;
		
		private System.Nullable<int> CurrentDimLevelField;
		
		private System.Nullable<int> ManualTargetDimLevelField;
		
		private WelreRel.Common.Entities.DeviceGroup GroupField;

	    /// <summary>
	    /// Created lazily by InternalParamStore. ShallowClone resets it to null so that a clone
	    /// never shares the original device's container.
	    /// </summary>
	    private EntityParameterContainer _internalParameters = null;

	    /// <summary>
	    /// The list of names handed to each new parameter container. The constants it refers to are
	    /// compile-time values, so using them before their declarations below is valid C#.
	    /// </summary>
	    private static readonly string[] _supportedParameters = new[]
	        {
		        PARAMETER_NAME__POWER_CONSUMPTION_IDLE_W,
		        PARAMETER_NAME__POWER_CONSUMPTION_ON_W,
		        PARAMETER_NAME__EXISTS_IN_REGISTRY, 
		        PARAMETER_NAME__FEATURES,
		        PARAMETER_NAME__SEND_COUNT,
		        PARAMETER_NAME__TURN_OFF_AT_SUNRISE,
		        PARAMETER_NAME__TURN_ON_AT_SUNSET,
		        PARAMETER_NAME__USE_DEVICE_SPECIFIC_OFFSET,
		        PARAMETER_NAME__SUNRISE_OFFSET,
		        PARAMETER_NAME__SUNSET_OFFSET,
		        PARAMETER_NAME__SEND_COUNT,
		        PARAMETER_NAME__STATE_LOCK_PERIOD, 
		        PARAMETER_NAME__USE_RAW_CODE, 
		        PARAMETER_NAME__RAW_CODE_ON,
				PARAMETER_NAME__RAW_CODE_OFF,
				PARAMETER_NAME__DISABLED_BY_SERVER,
				PARAMETER_NAME__CREATED_IN_VERSION,
				PARAMETER_NAME__UPDATED_IN_VERSION,
				PARAMETER_NAME__SEMI_AUTO_WHILE_DIM_LVL,
				PARAMETER_NAME__SEMI_AUTO_WHILE_STATE_ID
	        };




        /// <summary>
        /// The keys under which each setting is stored in the parameter container. Changing a
        /// string changes which entry is read from parameter lists that were already stored or
        /// serialized.
        /// </summary>
        private const string PARAMETER_NAME__POWER_CONSUMPTION_IDLE_W = "PowerConsumptionIdleW";
        private const string PARAMETER_NAME__POWER_CONSUMPTION_ON_W = "PowerConsumptionOnW";
        private const string PARAMETER_NAME__EXISTS_IN_REGISTRY = "ExistsInRegistry";        
        private const string PARAMETER_NAME__USE_DEVICE_SPECIFIC_OFFSET = "UseDeviceSpecificOffset";
        private const string PARAMETER_NAME__SUNRISE_OFFSET = "SunriseOffset";
        private const string PARAMETER_NAME__SUNSET_OFFSET = "SunsetOffset";
        private const string PARAMETER_NAME__SEND_COUNT = "SendCount";
        private const string PARAMETER_NAME__STATE_LOCK_PERIOD = "StateLockPeriod";
        private const string PARAMETER_NAME__TURN_ON_AT_SUNSET = "TurnOnAtSunset";
        private const string PARAMETER_NAME__TURN_OFF_AT_SUNRISE = "TurnOffAtSunrise";
        /// <summary>
        /// Used as a prefix: each DeviceFeature member is stored under this prefix followed by its
        /// own name, never under this key alone.
        /// </summary>
        private const string PARAMETER_NAME__FEATURES = "Features";
        private const string PARAMETER_NAME__DEVICE_MODE_TYPE = "ModeType";
        private const string PARAMETER_NAME__USE_RAW_CODE = "UseRawCode";
        private const string PARAMETER_NAME__RAW_CODE_ON = "RawCodeOn";
        private const string PARAMETER_NAME__RAW_CODE_OFF = "RawCodeOff";
		/// <summary>
		/// These short keys must stay exactly as they are, because stored lists hold these strings.
		/// </summary>
		private const string PARAMETER_NAME__DISABLED_BY_SERVER = "DBS";
        private const string PARAMETER_NAME__CREATED_IN_VERSION = "CV";
        private const string PARAMETER_NAME__UPDATED_IN_VERSION = "UV";
		private const string PARAMETER_NAME__SEMI_AUTO_WHILE_STATE_ID = "SAWhileStateId";
	    private const string PARAMETER_NAME__SEMI_AUTO_WHILE_DIM_LVL = "SAWhileDimLvl";
        private const string PARAMETER_NAME__AUTO_SYNCHRONIZATION_ALLOWED = "AutoSync";
        private const string PARAMETER_NAME__AUTO_SYNCHRONIZATION_IN_MINUTES = "AutoSyncIntervMin";
	    private const string PARAMETER_NAME__SHOW_OTHER_CLIENTS = "ShowInOtherClients";

		/// <summary>
		/// The wire name NativeId differs in case from the property. Renaming the property leaves
		/// the contract unchanged, but changing Name does not.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="NativeId", Order=4)]
		public string NativeID {
			get {
				return this.NativeIDField;
			}
			set {
				this.NativeIDField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="DeviceCode", Order=5)]
		public string DeviceCode {
			get {
				return this.DeviceCodeField;
			}
			set {
				this.DeviceCodeField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Type", Order=6)]
		public WelreRel.Common.Entities.DeviceType Type {
			get {
				return this.TypeField;
			}
			set {
				this.TypeField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Mode", Order=7)]
		public WelreRel.Common.Entities.DeviceMode Mode {
			get {
				return this.ModeField;
			}
			set {
				this.ModeField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="CurrentState", Order=8)]
		public WelreRel.Common.Entities.DeviceState CurrentState {
			get {
				return this.CurrentStateField;
			}
			set {
				this.CurrentStateField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="ManualTargetState", Order=9)]
		public WelreRel.Common.Entities.DeviceState ManualTargetState {
			get {
				return this.ManualTargetStateField;
			}
			set {
				this.ManualTargetStateField = value;
			}
		}

		/// <summary>
		/// Exposes the container's own list. Serialization therefore carries every parameter-backed
		/// property inside this one member. Reading or writing it creates the container if none
		/// exists yet.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Parameters", Order=10)]
		public System.Collections.Generic.List<EntityParameter> Parameters
		{
            get
            {
                return InternalParamStore.Parameters;
            }
            set
            {
                InternalParamStore.Parameters = value;
            }
		}
		
		/// <summary>
		/// Order 10 comes before 11, so during deserialization the Parameters list is assigned
		/// first. This member then writes its value through the same container.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="ExistsInRegistry", Order=11)]
		public bool ExistsInRegistry {
			get {
				// A null result from the container reads as false instead of being cast. The other
				// bool properties cast the result directly.
				return
                    this.InternalParamStore.GetBoolParamValue(PARAMETER_NAME__EXISTS_IN_REGISTRY, false) != null
                    && (bool)this.InternalParamStore.GetBoolParamValue(PARAMETER_NAME__EXISTS_IN_REGISTRY, false);
			}
			set {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__EXISTS_IN_REGISTRY, value);
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="DayRule", Order=12)]
		public WelreRel.Common.Entities.DayRule DayRule {
			get {
				return this.DayRuleField;
			}
			set {
				this.DayRuleField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Enabled", Order=13)]
		public bool Enabled {
			get {
				return this.EnabledField;
			}
			set {
				this.EnabledField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="CurrentDimLevel", Order=14)]
		public System.Nullable<int> CurrentDimLevel {
			get {
				return this.CurrentDimLevelField;
			}
			set {
				this.CurrentDimLevelField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="ManualTargetDimLevel", Order=15)]
		public System.Nullable<int> ManualTargetDimLevel {
			get {
				return this.ManualTargetDimLevelField;
			}
			set {
				this.ManualTargetDimLevelField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="Group", Order=16)]
		public WelreRel.Common.Entities.DeviceGroup Group {
			get {
				return this.GroupField;
			}
			set {
				this.GroupField = value;
			}
		}

		/// <summary>
		/// The kinds of controller allowed to decide the state of this device.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="StateControllers", Order=17)]
		public WelreRel.Common.Entities.DeviceStateControllerType StateControllers { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="PowerConsumptionSummary", Order=18)]
		public WelreRel.Common.Entities.DeviceConsumptionSummary PowerConsumptionSummary { get; set; }

		/// <summary>
		/// True when every flag of controllerType is among the state controllers of this device;
		/// Nothing (-1, every bit set) passes no test.
		/// </summary>
		public bool CanBeControlledBy(WelreRel.Common.Entities.DeviceStateControllerType controllerType) {
			// Example with flags A and B: controllers A|B and a request for A gives (A|B)&A == A,
			// so the result is true. A request for A|C gives A, not A|C, so it is false. A request
			// with no bits set yields true whenever the controllers are not Nothing.
			return this.StateControllers != WelreRel.Common.Entities.DeviceStateControllerType.Nothing && (this.StateControllers & controllerType) == controllerType;
		}

        /// <summary>
        /// Stored as the enum member name. When no value is stored, the device counts as
        /// ScheduleDriven. A stored string that is not a member name makes Enum.Parse throw from
        /// the getter.
        /// </summary>
        public DeviceModeType ModeType
        {
            get
            {
                return GetDeviceModeTypeParamValue(PARAMETER_NAME__DEVICE_MODE_TYPE, DeviceModeType.ScheduleDriven);
            }
            set
            {
                SetDeviceModeTypeParamValue(PARAMETER_NAME__DEVICE_MODE_TYPE, value);
            }
        }

        public int? PowerConsumptionIdleW
        {
            get
            {
                // Defaults to 0 when nothing is stored. The offsets and send count below use the
                // overload without a default.
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__POWER_CONSUMPTION_IDLE_W, 0);
            }
            set
            {
                InternalParamStore.SetIntParamValue(PARAMETER_NAME__POWER_CONSUMPTION_IDLE_W, value);
            }
        }

        public int? PowerConsumptionOnW
        {
            get
            {
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__POWER_CONSUMPTION_ON_W, 0);
            }
            set
            {
                InternalParamStore.SetIntParamValue(PARAMETER_NAME__POWER_CONSUMPTION_ON_W, value);
            }
        }

        public int? SunriseOffset
        {
            get
            {
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__SUNRISE_OFFSET);
            }
            set
            {
                InternalParamStore.SetIntParamValue(PARAMETER_NAME__SUNRISE_OFFSET, value);
            }
        }

        public int? SunsetOffset
        {
            get
            {
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__SUNSET_OFFSET);
            }
            set
            {
                InternalParamStore.SetIntParamValue(PARAMETER_NAME__SUNSET_OFFSET, value);
            }
        }

        public int? SendCount
        {
            get
            {
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__SEND_COUNT);
            }
            set
            {
                InternalParamStore.SetIntParamValue(PARAMETER_NAME__SEND_COUNT, value);
            }
        }

        /// <summary>
        /// Returns an empty array rather than null when no feature is flagged. Setting null is
        /// treated like an empty array, so it stores 0 for every feature.
        /// </summary>
        public DeviceFeature[] Features
        {
            get
            {
                return GetDeviceFeatureParamValues(PARAMETER_NAME__FEATURES, new DeviceFeature[]{});
            }
            set
            {
                SetDeviceFeatureParamValues(PARAMETER_NAME__FEATURES, value);
            }
        }

        public bool TurnOnAtSunset
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__TURN_ON_AT_SUNSET, false);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__TURN_ON_AT_SUNSET, value);
            }
        }

        public bool TurnOffAtSunrise
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__TURN_OFF_AT_SUNRISE, false);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__TURN_OFF_AT_SUNRISE, value);
            }
        }

        public TimeSpan? StateLockPeriod
        {
            get
            {
                return InternalParamStore.GetTimeSpanParamValue(PARAMETER_NAME__STATE_LOCK_PERIOD);
            }
            set
            {
                InternalParamStore.SetTimeSpanParamValue(PARAMETER_NAME__STATE_LOCK_PERIOD, value);
            }
        }
        
        public bool UseRawCode
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__USE_RAW_CODE, false);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__USE_RAW_CODE, value);
            }
        }
        
        public string RawCodeOn
		{
            get
            {
                return InternalParamStore.GetStringParamValue(PARAMETER_NAME__RAW_CODE_ON);
            }
            set
            {
                InternalParamStore.SetStringParamValue(PARAMETER_NAME__RAW_CODE_ON, value);
            }
        }
        
        public string RawCodeOff
		{
            get
            {
                return InternalParamStore.GetStringParamValue(PARAMETER_NAME__RAW_CODE_OFF);
            }
            set
            {
                InternalParamStore.SetStringParamValue(PARAMETER_NAME__RAW_CODE_OFF, value);
            }
        }

        public bool DisabledByServer
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__DISABLED_BY_SERVER, false);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__DISABLED_BY_SERVER, value);
            }
        }

        public string CreatedInVersion
        {
            get
            {
                return InternalParamStore.GetStringParamValue(PARAMETER_NAME__CREATED_IN_VERSION);
            }
            set
            {
                InternalParamStore.SetStringParamValue(PARAMETER_NAME__CREATED_IN_VERSION, value);
            }
        }

        public string UpdatedInVersion
        {
            get
            {
                return InternalParamStore.GetStringParamValue(PARAMETER_NAME__UPDATED_IN_VERSION);
            }
            set
            {
                InternalParamStore.SetStringParamValue(PARAMETER_NAME__UPDATED_IN_VERSION, value);
            }
        }

        public int? SemiAutoWhileMatchingStateId
        {
            get
            {
                return InternalParamStore.GetIntParamValue(PARAMETER_NAME__SEMI_AUTO_WHILE_STATE_ID);
            }
            set
            {
                 InternalParamStore.SetIntParamValue(PARAMETER_NAME__SEMI_AUTO_WHILE_STATE_ID, value);
            }
        }

		public int? SemiAutoWhileMatchingDimLevel
		{
			get
			{
				return InternalParamStore.GetIntParamValue(PARAMETER_NAME__SEMI_AUTO_WHILE_DIM_LVL);
			}
			set
			{
				InternalParamStore.SetIntParamValue(PARAMETER_NAME__SEMI_AUTO_WHILE_DIM_LVL, value);
			}
		}

        public bool InSemiAutoMode
        {
            // Either stored value puts the device in semi-auto. A stored dim level with no state
            // id still counts here, although the matching methods below then return false.
            get { return SemiAutoWhileMatchingDimLevel.HasValue || SemiAutoWhileMatchingStateId.HasValue; }
        }

        /// <summary>
        /// Same as calling the overload with ScheduleDriven, which is also the ModeType reported
        /// when nothing is stored.
        /// </summary>
        public void CancelSemiAutoMode()
        {
            CancelSemiAutoMode(DeviceModeType.ScheduleDriven);
        }

        public void CancelSemiAutoMode(DeviceModeType dmt)
        {
            // Both semi-auto values are set to null, and then the requested mode is written under
            // its own key.
            this.SemiAutoWhileMatchingDimLevel = null;
            this.SemiAutoWhileMatchingStateId = null;
            this.ModeType = dmt;
        }

        public bool AutoSynchronizeAllowed
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__AUTO_SYNCHRONIZATION_ALLOWED, false);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__AUTO_SYNCHRONIZATION_ALLOWED, value);
            }
        }

        /// <summary>
        /// The only parameter-backed flag in this class that defaults to true when nothing is
        /// stored.
        /// </summary>
        public bool ShowInOtherClients
        {
            get
            {
                return (bool)InternalParamStore.GetBoolParamValue(PARAMETER_NAME__SHOW_OTHER_CLIENTS, true);
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__SHOW_OTHER_CLIENTS, value);
            }
        }

		/// <summary>
		/// Delegates through container.State and container.DimLevel to the overload that takes a
		/// state id.
		/// </summary>
		public bool StateAndDimLevelEqualsSemiAutoValues(DeviceStateContainer container)
	    {
			return StateAndDimLevelEqualsSemiAutoValues(container.State, container.DimLevel);
		}

        public bool StateAndDimLevelEqualsSemiAutoValues(WelreRel.Common.Entities.DeviceState state, int? dimLvl)
        {
			return StateAndDimLevelEqualsSemiAutoValues(state.ID, dimLvl);
        }

	    /// <summary>
	    /// Matches only when a semi-auto state id is stored and equals stateId. Dim levels must
	    /// then both be absent, or both be present and equal.
	    /// </summary>
	    public bool StateAndDimLevelEqualsSemiAutoValues(int stateId, int? dimLvl)
	    {
		    var saWhileStateId = this.SemiAutoWhileMatchingStateId;
			if (!saWhileStateId.HasValue)
				return false;

		    int? saWhileDimLvl;
			// A differing state id fails regardless of the dim levels.
			if (!saWhileStateId.Value.Equals(stateId))
				return false;
			
			saWhileDimLvl = this.SemiAutoWhileMatchingDimLevel;
			// Example: semi-auto state 3 with no dim level, checked against (3, null), returns
			// true here.
			if (!dimLvl.HasValue && !saWhileDimLvl.HasValue) return true;

		    // Reached only when at least one dim level is present. The condition holds only when
		    // both are present, so .Value is never read on an empty nullable. Example: semi-auto
		    // state 3, dim 50 against (3, 50) compares 50 with 50 and returns true. Against (3,
		    // null), the first clause fails and the result is false.
		    return ((saWhileDimLvl.HasValue || !dimLvl.HasValue) && (!saWhileDimLvl.HasValue || dimLvl.HasValue))
			    ? saWhileDimLvl.Value.Equals(dimLvl.Value)
			    : false;
	    }

        private DeviceFeature[] GetDeviceFeatureParamValues(String paramNamePrefix, DeviceFeature[] defaultValues)
        {
            // Keys are the Features prefix followed by each enum member name. Enum.GetNames lists
            // names in value order, so index i in this array and in featureNames refer to the same
            // member.
            var valueNamesToGet = Enum.GetNames(typeof(DeviceFeature)).Select(featureName => PARAMETER_NAME__FEATURES + featureName).ToArray();
            var featureNames = Enum.GetNames(typeof(DeviceFeature)).Select(featureName => featureName).ToArray();
            var values = Enum.GetValues(typeof(DeviceFeature));

            var resultList = new List<DeviceFeature>(values.Length);
            for (int i = 0; i < valueNamesToGet.Length; i++)
            {
                var p = InternalParamStore.GetParameter(valueNamesToGet[i]);
                // Only the exact string 1 counts as set. A value of 0, a missing parameter or a
                // null value leaves the feature out. Example: a member named A is included when
                // the parameter FeaturesA holds 1.
                if (p != null && p.Value != null && p.Value.Equals("1"))
                {
                    // Parsing the name back gives the enum value for index i.
                    resultList.Add((DeviceFeature)Enum.Parse(typeof(DeviceFeature), featureNames[i]));
                }
            }

            if (resultList.Count == 0) return new DeviceFeature[]{};

            return resultList.ToArray();
        }

        /// <summary>
        /// Writes one parameter for every enum member: 1 if the array contains it, otherwise 0.
        /// Turning a feature off therefore stores an explicit 0 rather than leaving an old 1
        /// behind.
        /// </summary>
        private void SetDeviceFeatureParamValues(String paramNamePrefix, DeviceFeature[] paramValues)
        {
            // Enum.GetNames and Enum.GetValues list members in the same order, so name i and value
            // i describe one member.
            var valueNamesToSet = Enum.GetNames(typeof(DeviceFeature)).Select(featureName => paramNamePrefix + featureName).ToArray();
            var values = Enum.GetValues(typeof(DeviceFeature));
            // Null means no features, which leads to 0 being written for every member.
            if (paramValues == null) paramValues = new DeviceFeature[] {};

            for (int i = 0; i < values.Length; i++)
            {
                var p = new EntityParameter();
                p.Name = valueNamesToSet[i];
                // Duplicates in the input change nothing, because only membership is tested.
                p.Value = paramValues.Contains((DeviceFeature)values.GetValue(i)) ? "1" : "0";

                InternalParamStore.SetParameter(p);
            }

        }

        private void SetDeviceModeTypeParamValue(String paramNamePrefix, DeviceModeType value)
        {
            // ToString gives the member name, which is the form Enum.Parse in the getter reads
            // back.
            InternalParamStore.SetStringParamValue(paramNamePrefix, value.ToString());
        }

        private DeviceModeType GetDeviceModeTypeParamValue(String paramNamePrefix, DeviceModeType defaultValue)
        {
            var deviceModeTypeString = InternalParamStore.GetStringParamValue(paramNamePrefix);
            // With no stored string, the caller's default is returned without parsing.
            if (deviceModeTypeString == null) return defaultValue;

            return (DeviceModeType) Enum.Parse(typeof(DeviceModeType), deviceModeTypeString);
        }

        object ICloneable.DeepClone() {
            Device result = null;
            try
            {
                result = new Device();

                // Members such as CurrentState, DayRule and Group are assigned as they are. Where
                // these are reference types, the copy refers to the same objects.
                result.ID = this.ID;
                result.Name = this.Name;
                result.Description = this.Description;
                result.NativeID = this.NativeID;
                result.DeviceCode = this.DeviceCode;
                result.Type = this.Type;
                result.Mode = this.Mode;
                result.CurrentState = this.CurrentState;
                result.ManualTargetState = this.ManualTargetState;
                result.DayRule = this.DayRule;
                result.Enabled = this.Enabled;
                result.CurrentDimLevel = this.CurrentDimLevel;
                result.ManualTargetDimLevel = this.ManualTargetDimLevel;
                result.Group = this.Group;
            }
            catch (Exception ex)
            {
                // Wraps any failure with the device id, so that this first stage of cloning can be
                // told apart from the parameter stage below.
                throw new Exception(
                                          String.Format("Memberwise clone failed for device with id {0}.", this.ID), ex);
            }
            try
            {
                // The parameter list is written to a string and parsed back onto result. The
                // copy's list is therefore built from text rather than assigned from the
                // original's list.
                result.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(this, true), result, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                // Tries to include the parameter string in the message. If building it fails
                // again, the empty catch keeps n/a, so the first exception is not replaced by a
                // second one.
                var parameterString = "<n/a>";

                try
                {
                    parameterString = ParameterHelper.GetParametersString(this, true);
                }
                catch 
                {
                }

                var exceptionMsg = String.Format("Parameter cloning failed for device with id {0}. Parameter string is [{1}].", this.ID, parameterString);
                throw new Exception(exceptionMsg, ex);
            }

            return result;
        }

        object ICloneable.ShallowClone() {
            return ShallowClone();
        }

        /// <summary>
        /// ParameterString wird mit Parameterstring vom referenzierten Objekt kopiert
        /// </summary>
        /// <returns></returns>
        public Device DeepClone() {
            // Typed public entry point to the explicit interface implementation above.
            return ((ICloneable)this).DeepClone() as Device;
        }

        /// <summary>
        /// MemberwiseClone copies every field; the reference to the lazily created parameter
        /// container is cleared, so the clone gets its own.
        /// </summary>
        public Device ShallowClone() {
            Device result = null;
            try
            {
                result = (Device) this.MemberwiseClone();
                // Without this reset, the Parameters assignment below would go through
                // InternalParamStore into the container still shared with the original, and would
                // overwrite its list.
                result._internalParameters = null;
            }
            catch (Exception ex)
            {
                throw new Exception(
                    String.Format("Memberwise clone failed for device with id {0}.", this.ID), ex);
            }
            try
            {
                // The same string round trip as in DeepClone, applied to the fresh container that
                // the reset above causes to be created.
                result.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(this, true), result, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                var parameterString = "<n/a>";

                try
                {
                    parameterString = ParameterHelper.GetParametersString(this, true);
                }
                catch
                {
                }

                var exceptionMsg = String.Format("Parameter cloning failed for device with id {0}. Parameter string is [{1}].", this.ID, parameterString);
                throw new Exception(exceptionMsg, ex);
            }

            return result;
        }


        public List<string> GetSupportedParameters()
        {
            // Answers from the container, creating it first if needed.
            return InternalParamStore.GetSupportedParameters();
        }

        /// <summary>
        /// Creating the container in the getter rather than in a constructor also covers instances
        /// built by DataContractSerializer. That serializer skips constructors and field
        /// initializers, yet assigning Parameters still reaches a container.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                // Each device owns one container built from the supported-name list. The null
                // check makes repeated reads return the same instance.
                if (_internalParameters == null)
                    _internalParameters = new EntityParameterContainer(_supportedParameters.ToList());

                return _internalParameters;
            }
        }
	}
}

namespace WelreRel.Common.Entities
{
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;
	
	
	/// <summary>
	/// Records one operation on an entity, identified by EntityID together with the EntityType
	/// string. Nothing here validates or links these values.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Name="EntityLogEntry", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public sealed class EntityLogEntry : WelreRel.Common.Entities.Abstract.IdentifiableEntity<int> {
		
		private int EntityIDField;
		
		private string EntityTypeField;
		
		private System.DateTime DateField;
		
		private string OperationField;
		
		private string OperationRelatedIDField;
		
		private string[] OperationRelatedValuesField;
		
		private string AdditionalInfoField;
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="EntityID", Order=2)]
		public int EntityID {
			get {
				return this.EntityIDField;
			}
			set {
				this.EntityIDField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="EntityType", Order=3)]
		public string EntityType {
			get {
				return this.EntityTypeField;
			}
			set {
				this.EntityTypeField = value;
			}
		}
		
		/// <summary>
		/// Stored exactly as given. This class performs no conversion of the DateTime kind.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Date", Order=4)]
		public System.DateTime Date {
			get {
				return this.DateField;
			}
			set {
				this.DateField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=true, Name="Operation", Order=5)]
		public string Operation {
			get {
				return this.OperationField;
			}
			set {
				this.OperationField = value;
			}
		}
		
		/// <summary>
		/// The wire names RelatedID, RelatedValues and Info differ from the property names.
		/// Serialized data uses the Name values, so renaming a property keeps the contract while
		/// changing Name breaks it.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="RelatedID", Order=6)]
		public string OperationRelatedID {
			get {
				return this.OperationRelatedIDField;
			}
			set {
				this.OperationRelatedIDField = value;
			}
		}
		
		/// <summary>
		/// Optional and may be null. The setter keeps the caller's array reference, so later
		/// changes to that array show up here.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="RelatedValues", Order=7)]
		public string[] OperationRelatedValues {
			get {
				return this.OperationRelatedValuesField;
			}
			set {
				this.OperationRelatedValuesField = value;
			}
		}
		
		[System.Runtime.Serialization.DataMemberAttribute(IsRequired=false, Name="Info", Order=8)]
		public string AdditionalInfo {
			get {
				return this.AdditionalInfoField;
			}
			set {
				this.AdditionalInfoField = value;
			}
		}
	}
}

#pragma warning restore 1591
