/*
 * Holds shared enums, small data-contract structs and interfaces for the entity, device-type,
 * monitoring and licensing namespaces, plus one abstract XML data source. XmlDataSource has no
 * fields of its own for its settings. Each property reads and writes a named entry in the
 * InternalParamStore it inherits, and enum settings are stored as their member names and parsed
 * back on read. GetTypedXmlDataSource turns a general DataSource into a new StandardXmlDataSource
 * by copying, through reflection, public instance properties with matching names. Most enums and
 * structs carry DataContract and EnumMember attributes, so their contract names, member names and
 * Value strings make up the serialized form.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WelreRel.Common {
	/// <summary>
	/// Code in WelreRel.Common and the namespaces nested in it that writes ICloneable gets this
	/// interface, not System.ICloneable. Types of the enclosing namespace are found before those
	/// brought in by the file's using directives.
	/// </summary>
	public interface ICloneable
	{
		/// <summary>
		/// Both copies come back typed as object, so a caller casts the result back to the concrete
		/// type.
		/// </summary>
		object DeepClone();
		object ShallowClone();
	}
}
namespace WelreRel.Common {
	public enum DateTimeRoundingDirection
	{
		Up,
		Down,
		Nearest,
	}
}
namespace WelreRel.Common {
	/// <summary>
	/// Unknown is the first member, so default(OSPlatform) and an unset field hold Unknown (0).
	/// OSType below follows the same pattern.
	/// </summary>
	public enum OSPlatform
	{
		Unknown,
		Windows,
		Linux,
		Mac
	}
	public enum OSType
	{
		Unknown,
		X32,
		X64
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// The contract Name differs from the C# name, so the serialized type name is
	/// ExternalSourcePollScheduleType. Renaming the enum in C# leaves that name unchanged, while
	/// editing Name changes it.
	/// </summary>
	[DataContract(Name="ExternalSourcePollScheduleType", Namespace="http://WelreRel.Common/Entities/External/2010/01")]
	public enum DataSourcePollScheduleType
	{
		[EnumMember]
		Undefined,
		[EnumMember]
		Interval,
		[EnumMember]
		Time,
		[EnumMember]
		WhenModified,
		/// <summary>
		/// Collected when asked for, and at once after its settings change; not on a schedule.
		/// </summary>
		[EnumMember]
		Manual
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="ExternalSourceStatus", Namespace="http://WelreRel.Common/Entities/External/2010/01")]
	public enum DataSourceStatus
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		Success,
		[EnumMember]
		Failure,
		[EnumMember]
		Exception
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="ExternalSourceType", Namespace="http://WelreRel.Common/Entities/External/2010/01")]
	public enum DataSourceType
	{
		[EnumMember]
		Undefined,
		[EnumMember]
		XML,
		[EnumMember]
		CharSeparatedFlatFile,
		[EnumMember]
		PositionBasedFlatFile,
		[EnumMember]
		TelldusRawEvent,
		[EnumMember]
		TelldusDeviceEvent,
		[EnumMember]
		TelldusSensorEvent,
		[EnumMember]
		ValueInjected
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// NotCollected is set to 100, apart from the implicitly numbered members 0 to 6. A cast to int
	/// therefore gives 100, while EnumMember without a Value serializes each member by its name.
	/// </summary>
	[DataContract(Name="ExternalSourceValueStatus", Namespace="http://WelreRel.Common/Entities/External/2010/01")]
	public enum DataSourceValueStatus
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		OK,
		[EnumMember]
		Expired,
		[EnumMember]
		OutOfRange,
		[EnumMember]
		NoValueStored,
		[EnumMember]
		ErrorParsing,
		[EnumMember]
		Exception,
		[EnumMember]
		NotCollected = 100
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// ValueDateSrc stores a member of this enum by its name and parses it back with Enum.Parse.
	/// Renaming a member makes previously stored settings fail to parse.
	/// </summary>
	public enum DataSourceValueDateSourceType
	{
		FileCreated,
		FileModified,
		FileRead,
		InContent
	}
}
namespace WelreRel.Common.Entities.DataSources.Xml {
    /// <summary>
    /// Every setting is a keyed entry in InternalParamStore rather than a field. Two instances that
    /// share a parameter store therefore see the same settings.
    /// </summary>
    public abstract class XmlDataSource : InternallyTypedDataSource {
		/// <summary>
		/// These strings are the keys under which settings are stored. Changing one leaves values
		/// saved under the old key unreachable through these properties.
		/// </summary>
		public const string DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ = "DeleteWhenRead";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE = "ValueDateSrc";
		/// <summary>
		/// These two constants are parameter values rather than key names. The ValueDateSrc
		/// property does not refer to them; it stores enum member names such as FileCreated.
		/// </summary>
		public const string DATASOURCE_PARAMETER_VALUE__VALUE_DATE_PROPERTY__CREATED = "Created";
		public const string DATASOURCE_PARAMETER_VALUE__VALUE_DATE_PROPERTY__MODIFIED = "Modified";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_ATTRIBUTE = "ValueAttrib";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_ATTRIBUTE = "ValueDateAttrib";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_TAG = "ValueTag";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_TAG = "ValueDateTag";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_XPATH = "ValueXPath";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_XPATH = "ValueDateXPath";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_TYPE = "ValueType";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_TYPE = "ValueDateType";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_IDX = "ValueIdx";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_IDX = "ValueDateIdx";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_LOCATOR_TYPE = "ValueLocatorType";
		public const string DATASOURCE_PARAMETER_NAME__VALUE_DATE_LOCATOR_TYPE = "ValueDateLocatorType";
		public int ValueIdx
		{
			// int.MinValue is passed as the fallback, and the nullable result is unwrapped with
			// .Value.
			get { return InternalParamStore.GetIntParamValue(DATASOURCE_PARAMETER_NAME__VALUE_IDX, new int?(int.MinValue)).Value; }
			set { InternalParamStore.SetIntParamValue(DATASOURCE_PARAMETER_NAME__VALUE_IDX, new int?(value)); }
		}
		public String ValueXPath
		{
			// Passing null as the fallback means an unset XPath reads as null rather than an empty
			// string. The three string properties below do the same.
			get { return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_XPATH, null); }
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_XPATH, value); }
		}
		public String ValueDateXPath
		{
			get { return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_XPATH, null); }
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_XPATH, value); }
		}
		public String ValueTagName
		{
			get { return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_TAG, null); }
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_TAG, value); }
		}
		public String ValueDateTagName
		{
			get { return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_TAG, null); }
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_TAG, value); }
		}
		/// <summary>
		/// Reading follows this path: stored name, then Enum.Parse, which is case-sensitive. A
		/// stored "TagName" gives TagName, and a numeric string such as "1" also gives TagName. A
		/// name such as "xpath" makes Enum.Parse throw ArgumentException.
		/// </summary>
		public XmlDataLocatorType ValueLocatorType
		{
			get
			{
				// The fallback passed here is the name "XPath", so an unset entry parses to XPath.
				String storedValue = InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_LOCATOR_TYPE, XmlDataLocatorType.XPath.ToString());
				// If the store still yields null, XPath is returned without parsing.
				if (storedValue != null)
					return (XmlDataLocatorType)Enum.Parse(typeof(XmlDataLocatorType), storedValue);
				return XmlDataLocatorType.XPath;
			}
			// The value is stored through ToString. An undefined value such as
			// (XmlDataLocatorType)5 is saved as "5", which Enum.Parse reads back as 5 without
			// error.
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_LOCATOR_TYPE, value.ToString()); }
		}
		public DataSourceValueDateSourceType ValueDateSrc
		{
			get
			{
				// This works the same way as ValueLocatorType, with FileCreated as the fallback
				// name.
				String storedValue = InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE, DataSourceValueDateSourceType.FileCreated.ToString());
				if (storedValue != null)
					return (DataSourceValueDateSourceType)Enum.Parse(typeof(DataSourceValueDateSourceType), storedValue);
				return DataSourceValueDateSourceType.FileCreated;
			}
			set { InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_DATE_SOURCE, value.ToString()); }
		}
		/// <summary>
		/// The result is always a new StandardXmlDataSource, because XmlDataSource is abstract.
		/// Values move from ds into it by property name, and ds itself is only read.
		/// </summary>
		public static XmlDataSource GetTypedXmlDataSource(DataSource ds)
		{
			XmlDataSource typedDataSource = new StandardXmlDataSource();
			// Only public instance properties are taken; with BindingFlags.Instance |
			// BindingFlags.Public this includes inherited ones.
			PropertyInfo[] propertiesInDataSource = typeof(DataSource).GetProperties(BindingFlags.Instance | BindingFlags.Public);
			PropertyInfo[] propertiesInTypedDataSource = typedDataSource.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Properties are matched by name alone, with ordinal case-sensitive string equality.
			// The property types are not compared here.
			PropertyInfo[] sharedProperties = propertiesInDataSource
				.Where(property => propertiesInTypedDataSource.Any(innerProperty => innerProperty.Name.Equals(property.Name)))
				.ToArray();

			foreach (PropertyInfo property in sharedProperties)
			{
				// CanWrite is checked on the DataSource property, so read-only properties of the
				// source are skipped.
				if (property.CanWrite)
				{
					// A null ds makes GetValue throw TargetException as soon as one writable
					// shared property is reached.
					object value = typeof(DataSource).GetProperty(property.Name).GetValue(ds, null);
					// The target property is looked up on the runtime type of the new object, so
					// members declared in StandardXmlDataSource or XmlDataSource are found.
					typedDataSource.GetType().GetProperty(property.Name).SetValue(typedDataSource, value, null);
				}
			}
			return typedDataSource;
		}
		/// <summary>
		/// Unlike the other settings, this one has no fallback. It must be set before it is read.
		/// </summary>
		public Boolean DeleteWhenRead
		{
			get
			{
				bool? storedValue = InternalParamStore.GetBoolParamValue(DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ, default(bool?));
				if (storedValue.HasValue)
					return storedValue.Value;
				// A missing entry throws EntityDataException, and the message names the
				// DeleteWhenRead key.
				throw new WelreRel.Common.Exceptions.EntityDataException(String.Format("Missing argument for {0}. Needs a boolean value.", DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ));
			}
			set { InternalParamStore.SetBoolParamValue(DATASOURCE_PARAMETER_NAME__DELETE_WHEN_READ, new bool?(value)); }
		}
    }
    /// <summary>
    /// Adds no members. It exists as the concrete type that GetTypedXmlDataSource can instantiate.
    /// </summary>
    public sealed class StandardXmlDataSource : XmlDataSource {
    }
}
namespace WelreRel.Common.Entities.DataSources.FlatFiles {
	public enum FlatFileType
	{
		CharSeparated,
		PositionBased
	}
}
namespace WelreRel.Common.Entities.DataSources.Xml {
	/// <summary>
	/// ValueLocatorType stores these members by name, so renaming one breaks parsing of stored
	/// settings.
	/// </summary>
	public enum XmlDataLocatorType
	{
		XPath,
		TagName
	}
}
namespace WelreRel.Common.Entities {
	public enum CoordinateType
	{
		Longitude,
		Latitude
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="DayRule", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum DayRule
	{
		[EnumMember]
		Normal,
		[EnumMember]
		TreatHolidayAsSaturday,
		[EnumMember]
		TreatHolidayAsSunday
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// Values are single bits from 2 to 262144, and no member has the value 1 or 0. The enum is not
	/// marked [Flags], so a combination such as TurnOn | TurnOff (48) prints as "48". The data
	/// contract serializer rejects it, since 48 matches no member.
	/// </summary>
	[DataContract(Name="DeviceFeature", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum DeviceFeature
	{
		[EnumMember]
		Dim = 2,
		[EnumMember]
		DimPercent = 4,
		[EnumMember]
		Bell = 8,
		[EnumMember]
		TurnOn = 16,
		[EnumMember]
		TurnOff = 32,
		[EnumMember]
		Learn = 64,
		[EnumMember]
		Execute = 128,
		[EnumMember]
		Up = 256,
		[EnumMember]
		Down = 512,
		[EnumMember]
		Stop = 1024,
		[EnumMember]
		Toggle = 2048,
		[EnumMember]
		RGB = 4096,
		[EnumMember]
		Thermostat = 8192,
		[EnumMember]
		DirectSend = 16384,
		[EnumMember]
		NativeReceivable = 32768,
		[EnumMember]
		CustomGui = 65536,
		[EnumMember]
		StateLock = 131072,
		[EnumMember]
		StateFadeIn = 262144
	}
}
namespace WelreRel.Common.Entities.DeviceTypes.Abstract
{
    // The interfaces that we use in our device types
    public interface IDeviceTypeDefined { DeviceTypeDefined.RegKeyIdentificationType RegKeyIdentification { get; } int RegKeyCount { get; } }
    /// <summary>
    /// This interface and the interfaces below narrow IDeviceTypeDefined with the code ranges a
    /// device type accepts: unit, house letter or remote code.
    /// </summary>
    public interface IUnitFocusedDeviceType : IDeviceTypeDefined { int MinUnitCode { get; } int MaxUnitCode { get; } }
    public interface IHouseAndUnitFocusedDeviceType : IDeviceTypeDefined { char MinHouseCode { get; } char MaxHouseCode { get; } int MinUnitCode { get; } int MaxUnitCode { get; } }
    /// <summary>
    /// Unlike its neighbours, this interface does not extend IDeviceTypeDefined. A type
    /// implementing only it cannot serve as DT for GetDeviceCodeDelegate.
    /// </summary>
    public interface IHouseFocusedDeviceType { char MinHouseCode { get; } char MaxHouseCode { get; } }
    public interface IRemoteAndUnitFocusedDeviceType : IDeviceTypeDefined { int MinRemoteCode { get; } int MaxRemoteCode { get; } int MinUnitCode { get; } int MaxUnitCode { get; } }
    /// <summary>
    /// Neither marker interface here adds members. Each only tags a device type while inheriting
    /// RegKeyIdentification and RegKeyCount.
    /// </summary>
    public interface IBinarySpecifiedFocusedDeviceType : IDeviceTypeDefined { }
    public interface ISystemBinaryAndDimModeFocusedDeviceType : IDeviceTypeDefined { }
}
namespace WelreRel.Common.Entities.DeviceTypes.Handlers
{
	/// <summary>
	/// The constraint lets a handler read RegKeyIdentification and RegKeyCount from dt. The handler
	/// builds the returned string from codeData and paramSeparator.
	/// </summary>
	public delegate String GetDeviceCodeDelegate<DT>(DT dt, String[] codeData, Char paramSeparator) where DT : global::WelreRel.Common.Entities.DeviceTypes.Abstract.IDeviceTypeDefined;
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="DeviceModeType", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum DeviceModeType
	{
		[EnumMember]
		NotApplicable,
		[EnumMember]
		ScheduleDriven,
		[EnumMember]
		ScenarioDriven,
		[EnumMember]
		ScheduleAndRuleDriven,
		[EnumMember]
		SemiAuto,
		[EnumMember]
		Manual
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// GeneratedBy is a List, so copying this struct copies the reference and both copies share one
	/// list. A default instance has State null, so IsUndefined is true.
	/// </summary>
	[DataContract(Name="DeviceStateContainer", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public struct DeviceStateContainer
	{
		[DataMember(IsRequired=true, Name="Forced", Order=0)]
		public Boolean Forced;
		[DataMember(IsRequired=true, Name="GeneratedBy", Order=1)]
		public List<EntityMetadataContainer> GeneratedBy;
		[DataMember(IsRequired=true, Name="State", Order=2)]
		public DeviceState State;
		/// <summary>
		/// IsRequired on a nullable member means the element must appear when deserializing, though
		/// it may be nil.
		/// </summary>
		[DataMember(IsRequired=true, Name="DimLevel", Order=3)]
		public int? DimLevel;
		/// <summary>
		/// Where the expected state came from. Not a data member.
		/// </summary>
		public ActionMetadata Metadata;
		/// <summary>
		/// True when no state is given, or the state is the "not defined" state with id -1.
		/// </summary>
		public bool IsUndefined { get { return State == null || State.ID == -1; } }
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// The EnumMember Value strings ("CS", "SLR" and so on) are what appears on the wire. The
	/// number 10000 on Dynamic matters only in code.
	/// </summary>
	[DataContract(Name="DeviceTypeCategory", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum DeviceTypeCategory
	{
		[EnumMember(Value="CS")]
		CodeSwitch,
		[EnumMember(Value="SLR")]
		SelfLearningRelay,
		[EnumMember(Value="SLD")]
		SelfLearningDimmer,
		[EnumMember(Value="BELL")]
		Bell,
		[EnumMember(Value="DYN")]
		Dynamic = 10000
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// default(DeviceTypeProtocol) is Arctech (0), not Unsupported (-1). An unset field therefore
	/// reads as a real protocol.
	/// </summary>
	[DataContract(Name="DeviceTypeProtocol", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum DeviceTypeProtocol
	{
		[EnumMember(Value="arctech")]
		Arctech,
		[EnumMember(Value="risingsun")]
		RisingSun,
		[EnumMember(Value="waveman")]
		Waveman,
		[EnumMember(Value="sartano")]
		Sartano,
		[EnumMember(Value="upm")]
		UPM,
		[EnumMember(Value="brateck")]
		Brateck,
		[EnumMember(Value="ikea")]
		Ikea,
		[EnumMember(Value="fuhaote")]
		Fuhaote,
		[EnumMember(Value="everflourish")]
		Everflourish,
		[EnumMember(Value="x10")]
		X10,
		[EnumMember(Value="yidong")]
		Yidong,
		[EnumMember(Value="silvanchip")]
		Silvanchip,
		[EnumMember(Value="group")]
		Group,
		[EnumMember(Value="dynamic")]
		Dynamic = 100000,
		[EnumMember(Value="unsupported")]
		Unsupported = -1
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="FallbackMode", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum EntityFallbackMode
	{
		[EnumMember(Value="Default")]
		Default
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// No member is marked IsRequired, so a missing element deserializes to null or 0.
	/// </summary>
	[DataContract(Name="EntityMetadataContainer", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public struct EntityMetadataContainer
	{
		[DataMember]
		public String EntityTypeName;
		[DataMember]
		public int EntityId;
		[DataMember]
		public List<EntityRuleSet> EntityRuleSets;
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="Operator", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum EntityRuleOperator
	{
		[EnumMember(Value="Equal")]
		Equal,
		[EnumMember(Value="NotEqual")]
		NotEqual,
		[EnumMember(Value="LessThan")]
		LessThan,
		[EnumMember(Value="LessThanOrEqual")]
		LessThanOrEqual,
		[EnumMember(Value="GreaterThan")]
		GreaterThan,
		[EnumMember(Value="GreaterThanOrEqual")]
		GreaterThanOrEqual,
		[EnumMember(Value="Between")]
		Between,
		[EnumMember(Value="In")]
		In,
		[EnumMember(Value="NotIn")]
		NotIn
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// This type is non-generic, so it does not clash with the generic KeyValuePair in
	/// System.Collections.Generic. Both members must be present when deserializing.
	/// </summary>
	[DataContract(Name="KeyValuePair", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public struct KeyValuePair
	{
		[DataMember(IsRequired=true)]
		public String Key;
		[DataMember(IsRequired=true)]
		public String Value;
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="LatDirection", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum LatitudeDirection
	{
		[EnumMember(Value="N")]
		North,
		[EnumMember(Value="S")]
		South
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// NotFound is implicitly 0, so it is the default value. Valid is 1, and the failure states are
	/// negative.
	/// </summary>
	[DataContract(Name="LicenseStatus", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum LicenseStatus
	{
		[EnumMember]
		NotFound,
		[EnumMember]
		Valid = 1,
		[EnumMember]
		Invalid = -1,
		[EnumMember]
		OutOfDate = -2
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// ExclusiveOr serializes as "Xor", so the wire text differs from the C# name.
	/// </summary>
	[DataContract(Name="LogOp", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum LogicalOperation
	{
		[EnumMember(Value="Or")]
		Or,
		[EnumMember(Value="Xor")]
		ExclusiveOr,
		[EnumMember(Value="And")]
		And
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="LongDirection", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum LongitudeDirection
	{
		[EnumMember(Value="E")]
		East,
		[EnumMember(Value="W")]
		West
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// The contract name is MappingPair. Unlike KeyValuePair, neither member is required.
	/// </summary>
	[DataContract(Name="MappingPair", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public struct MappingKeyValuePair
	{
		[DataMember]
		public String Key;
		[DataMember]
		public String Value;
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="PeripheralInterfaceType", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum PeripheralInterfaceType
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		USB
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="RegistryMode", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum RegistryMode
	{
		[EnumMember]
		RegistryKeyNotFound,
		[EnumMember]
		PrivateDevices,
		[EnumMember]
		SharedDevices
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="Duration", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum ScenarioDuration
	{
		[EnumMember]
		NotYetDefined,
		[EnumMember]
		Infinite,
		[EnumMember]
		TimeSpan,
		[EnumMember]
		SpecificTime,
		[EnumMember]
		UntilEventIsTriggered
	}
}
namespace WelreRel.Common.Entities {
	/// <summary>
	/// Implicit numbering continues from -1, so AllAutomatic is 0 and the default value, AllManual
	/// is 1, and the last two jump to 10 and 11.
	/// </summary>
	[DataContract(Name="ScenarioSuccessor", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum ScenarioSuccessor
	{
		[EnumMember]
		NoSuccessor = -1,
		[EnumMember]
		AllAutomatic,
		[EnumMember]
		AllManual,
		[EnumMember]
		PreviousScenario = 10,
		[EnumMember]
		SpecificScenario = 11
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="ScheduleCalculationMode", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum ScheduleCalculationMode
	{
		[EnumMember]
		Default,
		[EnumMember]
		SkipSunCalc
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="SyncStatus", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum SyncStatus
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		OutOfSync,
		[EnumMember]
		InSync
	}
}
namespace WelreRel.Common.Entities {
	[DataContract(Name="TypeOfDay", Namespace="http://WelreRel.Common/Entities/2010/01")]
	public enum TypeOfDay
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		Weekday,
		[EnumMember]
		Holiday
	}
}
namespace WelreRel.Common.Entities.Abstract
{
	public interface IEntityParameterContainerHolder
	{
		EntityParameterContainer InternalParamStore { get; }
	}
}
namespace WelreRel.Common.Entities.Abstract
{
	/// <summary>
	/// ParameterDelimiter and UseUrlEncoding are getter-only, so each implementer fixes them.
	/// </summary>
	public interface IEntityParameterContainer
	{
		List<EntityParameter> Parameters { get; set; }
		String ParameterDelimiter { get; }
		Boolean UseUrlEncoding { get; }
		List<String> GetSupportedParameters();
		void SetParameter(EntityParameter p);
		EntityParameter GetParameter(String name);
	}
}
namespace WelreRel.Common.Entities.Abstract
{
	public interface ISortable { int Index { get; set; } }
	public interface ILightweightable { Boolean IsLightweight { get; set; } }
}
namespace WelreRel.Common.Entities.Monitoring.Abstract
{
	public interface IMonitorable
	{
		String Source { get; set; }
	}
}
namespace WelreRel.Common.Entities.Monitoring {
	/// <summary>
	/// The Monitoring enums use the 2011/05 contract namespace and start at Unknown = -1. In this
	/// enum no member is 0, so default(EntityCategory) holds an unnamed value.
	/// </summary>
	[DataContract(Name="EntityCategory", Namespace="http://WelreRel.Common/Entities/2011/05")]
	public enum EntityCategory
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		Device = 1,
		[EnumMember]
		Group = 2
	}
}
namespace WelreRel.Common.Entities.Monitoring {
	[DataContract(Name="EntityChangePropertyType", Namespace="http://WelreRel.Common/Entities/2011/05")]
	public enum EntityChangePropertyType
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		Name = 1,
		[EnumMember]
		Protocol = 2,
		[EnumMember]
		Model = 3
	}
}
namespace WelreRel.Common.Entities.Monitoring {
	[DataContract(Name="EntityOperationType", Namespace="http://WelreRel.Common/Entities/2011/05")]
	public enum EntityOperationType
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		Add = 1,
		[EnumMember]
		Modify = 2,
		[EnumMember]
		Delete = 3,
		[EnumMember]
		StateChange = 4
	}
}
namespace WelreRel.Common.Entities.Monitoring {
	/// <summary>
	/// Here None follows Unknown (-1) implicitly, so None is 0 and is the default value.
	/// </summary>
	[DataContract(Name="EventProcessingConditionType", Namespace="http://WelreRel.Common/Entities/2011/05")]
	public enum EventProcessingConditionType
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		None,
		[EnumMember]
		ChildCountReached,
		[EnumMember]
		PointInTimeReached
	}
}
namespace WelreRel.Common.Entities.Monitoring {
	[DataContract(Name="SensorType", Namespace="http://WelreRel.Common/Entities/2011/05")]
	public enum SensorType
	{
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		Temperature = 1,
		[EnumMember]
		Humidity = 2
	}
}
namespace WelreRel.Common.Licensing {
	/// <summary>
	/// A struct that represents the most basic information about a License.
	/// </summary>
	public struct LicenseDataContainer
	{
		/// <summary>
		/// Unlike most structs here, it carries no DataContract attribute.
		/// </summary>
		public String Name;
		public String Key;
	}
}
