using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System;


namespace WelreRel.Common.Entities.RESTSimplified
{
    /// <summary>
    /// A transferrable entity that specifies a device. This can include general state information, 
    /// such as the currently-controlled dimLevel, configuration settings, and real-time information,
    /// such as power usage.
    /// </summary>
    [DataContract(Name="RESTDevice",Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTDevice
    {
        /// <summary>
        /// Member names in this class form the wire contract under the fixed DataContract
        /// namespace. Renaming a property changes its element name and breaks clients built against
        /// the current contract.
        /// </summary>
        private Int32 id;

        /// <summary>
        /// The database ID of the device.
        /// </summary>
        [DataMember]
        public Int32 ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        private bool autoSynchronizeAllowed;

        [DataMember]
        public bool AutoSynchronizeAllowed
        {
            get
            {
                return autoSynchronizeAllowed;
            }
            set
            {
                autoSynchronizeAllowed = value;
            }
        }
        /// <summary>
        /// No range check is applied here, so any Int32 is accepted and sent as is. A missing
        /// element on the wire deserializes to 0.
        /// </summary>
        private Int32 currentDimLevel;

        /// <summary>
        /// The current dim level of the device.
        /// </summary>
        [DataMember]
        public Int32 CurrentDimLevel
        {
            get
            {
                return currentDimLevel;
            }
            set
            {
                currentDimLevel = value;
            }
        }
        private Int32 currentStateId;

        /// <summary>
        /// The last reported state from the device.
        /// </summary>
        [DataMember]
        public Int32 CurrentStateID
        {
            get
            {
                return currentStateId;
            }
            set
            {
                currentStateId = value;
            }
        }
        /// <summary>
        /// String members without EmitDefaultValue=false are written even when null, as nil
        /// elements. Readers should therefore expect null as well as empty text.
        /// </summary>
        private String description;

        /// <summary>
        /// The user-suppied free text describing the device.
        /// </summary>
        [DataMember]
        public String Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        private String deviceCode;

        [DataMember]
        public String DeviceCode
        {
            get
            {
                return deviceCode;
            }
            set
            {
                deviceCode = value;
            }
        }
        private bool disabledByServer;

        /// <summary>
        /// Whether the device has been disabled by the server.
        /// </summary>
        [DataMember]
        public bool DisabledByServer
        {
            get
            {
                return disabledByServer;
            }
            set
            {
                disabledByServer = value;
            }
        }
        /// <summary>
        /// Enabled and DisabledByServer are carried as separate flags, and neither setter changes
        /// the other. Both have to be read to judge whether the device is active.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// Whether the device has been enabled by the user, regardless of whether its been disabled by
        /// the server.
        /// </summary>
        [DataMember]
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }
        private bool inSemiAutoMode;

        /// <summary>
        /// Whether the device is currently in semi-automatic mode.
        /// </summary>
        [DataMember]
        public bool InSemiAutoMode
        {
            get
            {
                return inSemiAutoMode;
            }
            set
            {
                inSemiAutoMode = value;
            }
        }
        /// <summary>
        /// The manual targets are stored independently of CurrentDimLevel and CurrentStateID.
        /// Setting one pair never updates the other.
        /// </summary>
        private Int32 manualTargetDimLevel;

        /// <summary>
        /// The manual target DimLevel of the device.
        /// </summary>
        [DataMember]
        public Int32 ManualTargetDimLevel
        {
            get
            {
                return manualTargetDimLevel;
            }
            set
            {
                manualTargetDimLevel = value;
            }
        }
        private Int32 manualTargetStateId;

        /// <summary>
        /// The manual target StateID of the device.
        /// </summary>
        [DataMember]
        public Int32 ManualTargetStateID
        {
            get
            {
                return manualTargetStateId;
            }
            set
            {
                manualTargetStateId = value;
            }
        }
        private Int32 modeId;

        /// <summary>
        /// The id of the mode that this device is in.
        /// </summary>
        [DataMember]
        public Int32 ModeID
        {
            get
            {
                return modeId;
            }
            set
            {
                modeId = value;
            }
        }
        private String modeType;

        [DataMember]
        public String ModeType
        {
            get
            {
                return modeType;
            }
            set
            {
                modeType = value;
            }
        }
        private String name;

        /// <summary>
        /// The user-supplied visible name of the device - shown in the UI as its name.
        /// </summary>
        [DataMember]
        public String Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        /// <summary>
        /// NativeID is text and distinct from the Int32 ID, so the two are not interchangeable as
        /// keys.
        /// </summary>
        private String nativeId;

        /// <summary>
        /// The native ID of the device.
        /// </summary>
        [DataMember]
        public String NativeID
        {
            get
            {
                return nativeId;
            }
            set
            {
                nativeId = value;
            }
        }
        private String typeName;

        /// <summary>
        /// The human-readable type of the device.
        /// </summary>
        [DataMember]
        public String TypeName
        {
            get
            {
                return typeName;
            }
            set
            {
                typeName = value;
            }
        }
        private String typeProtocol;

        /// <summary>
        /// The protocol type of the device's type.
        /// </summary>
        [DataMember]
        public String TypeProtocol
        {
            get
            {
                return typeProtocol;
            }
            set
            {
                typeProtocol = value;
            }
        }
        private String typeModel;

        /// <summary>
        /// The model of the device.
        /// </summary>
        [DataMember]
        public String TypeModel
        {
            get
            {
                return typeModel;
            }
            set
            {
                typeModel = value;
            }
        }
        /// <summary>
        /// The type details are flattened onto the device, and TypeID, TypeName, TypeProtocol,
        /// TypeModel and TypeCategory are set one by one. Nothing here keeps them consistent with
        /// each other.
        /// </summary>
        private Int32 typeId;

        /// <summary>
        /// The ID of the device's type.
        /// </summary>
        [DataMember]
        public Int32 TypeID
        {
            get
            {
                return typeId;
            }
            set
            {
                typeId = value;
            }
        }
        private String typeCategory;

        /// <summary>
        /// The device's type's category.
        /// </summary>
        [DataMember]
        public String TypeCategory
        {
            get
            {
                return typeCategory;
            }
            set
            {
                typeCategory = value;
            }
        }
        /// <summary>
        /// This flag is not checked against the dim level members, so a dim level can be set
        /// whatever its value.
        /// </summary>
        private bool supportsAbsoluteDimLvl;

        /// <summary>
        /// Whether the device can take on a wide variety of DimLevels.
        /// </summary>
        [DataMember]
        public bool SupportsAbsoluteDimLvl
        {
            get
            {
                return supportsAbsoluteDimLvl;
            }
            set
            {
                supportsAbsoluteDimLvl = value;
            }
        }
        /// <summary>
        /// GroupID and GroupName are assigned separately, and no check ties the name to the id.
        /// </summary>
        private Int32 groupId;

        [DataMember]
        public Int32 GroupID
        {
            get
            {
                return groupId;
            }
            set
            {
                groupId = value;
            }
        }
        private String groupName;

        /// <summary>
        /// The user-suppied visible name of the device's device group - shown in the UI as its group.
        /// </summary>
        [DataMember]
        public String GroupName
        {
            get
            {
                return groupName;
            }
            set
            {
                groupName = value;
            }
        }
        /// <summary>
        /// The current wattage of the device. 
        /// If the device is not able to return this,  it will be null.
        /// </summary>
        private Nullable<Int32> onW;

        /// <summary>
        /// With EmitDefaultValue=false on a Nullable, only null is left out. A reading of 0 is
        /// still sent, so a missing OnW means "unknown" and not zero watts.
        /// </summary>
        [DataMember(EmitDefaultValue=false,IsRequired=false)]
        public Nullable<Int32> OnW
        {
            get
            {
                return onW;
            }
            set
            {
                onW = value;
            }
        }

        /// <summary>
        /// The current total watt-hours used over this device's lifetime. 
        /// If the device does not know this value, it will be null.
        /// </summary>
        private Nullable<Decimal> totalkWh;

        /// <summary>
        /// Decimal keeps fractional energy exact across serialization, so 12.345 arrives as 12.345.
        /// As with OnW, null is omitted while 0 is sent.
        /// </summary>
        [DataMember(EmitDefaultValue=false,IsRequired=false)]
        public Nullable<Decimal> TotalkWh
        {
            get
            {
                return totalkWh;
            }
            set
            {
                totalkWh = value;
            }
        }
    }
}
