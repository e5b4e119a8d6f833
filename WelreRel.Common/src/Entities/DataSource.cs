/*
 * Holds the setup and latest state of one measured source: its address, kind, poll schedule, value
 * limits, last read and used values, storage rules and grouping, all serialized as a data
 * contract. Many settings have no field of their own. They are entries in a parameter container
 * that is created on first use, read through typed properties, and serialized together as the
 * Parameters list. Static helpers map raw readings through key/value pairs and copy public
 * properties by reflection between a plain DataSource and a typed subclass. ShallowClone gives the
 * copy its own parameter container, so a copy and its source do not share parameter state.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Entities.DataSources.EventDriven;
using WelreRel.Common.Entities.DataSources.FlatFiles;
using WelreRel.Common.Entities.DataSources.ValueInjected;
using WelreRel.Common.Entities.DataSources.Xml;
using WelreRel.Common.Helpers;

#endregion

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// The KnownType list lets the serializer accept each named subclass wherever a DataSource is
    /// declared. Data sent or stored under the contract name "ExternalSource" and its namespace
    /// depends on these strings, not on the class name.
    /// </summary>
    [DataContract(Name = "ExternalSource", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    [KnownType(typeof (CharSeparatedFlatFileDataSource))]
    [KnownType(typeof (PositionBasedFlatFileDataSource))]
    [KnownType(typeof (TelldusDataSource))]
    [KnownType(typeof (TelldusDeviceEventDataSource))]
    [KnownType(typeof (TelldusSensorEventDataSource))]
    [KnownType(typeof(TelldusRawEventDataSource))]
    [KnownType(typeof (StandardXmlDataSource))]
    [KnownType(typeof (TemperaturNuXmlDataSource))]
    [KnownType(typeof (ValueInjectedDataSource))]
    public class DataSource : DescribableEntity<int>, IEntityParameterContainerHolder, ICloneable
    {
        /// <summary>
        /// These strings, and the private ones below, are keys in the parameter store, so changing
        /// one leaves previously stored values unreadable under the new key.
        /// </summary>
        public const string PARAMETER_NAME__SPECIFIED_COLLECTOR = "SpecifiedCollector";
        public const string PARAMETER_NAME__POLL_WITH_FILE_SYSTEM_WATCHER = "UseFileSysWatcher";
        public const string PARAMETER_NAME__MAX_VALUE_DIFF_BTW_TWO_READS = "MaxDiffBtwTwoReads";

        private const string PARAMETER_NAME__SHOW_OTHER_CLIENTS = "ShowInOtherClients";
        private const string PARAMETER_NAME__EVALUATE_MIN_MAX = "EvalMinMax";
        private const string PARAMETER_NAME__IMPERSONATE = "Impersonate";
        private const string PARAMETER_NAME__IMPERSONATE_USER = "ImpersonateUser";
        private const string PARAMETER_NAME__IMPERSONATE_PASS = "ImpersonatePass";
        private const string PARAMETER_NAME__IMPERSONATE_DOMAIN = "ImpersonateDomain";
        private const string PARAMETER_NAME__FAILURE_VALUE = "FailureVal";
        private const string PARAMETER_NAME__CREATED_IN_VERSION = "CV";
        private const string PARAMETER_NAME__UPDATED_IN_VERSION = "UV";
        /// <summary>
        /// Handed to the parameter container when it is created, and returned in the container's
        /// own form by GetSupportedParameters.
        /// </summary>
        private static readonly string[] _supportedParameters = { "SpecifiedCollector" };
        /// <summary>
        /// Created lazily by InternalParamStore, and reset to null by ShallowClone so the copy
        /// builds its own.
        /// </summary>
        private EntityParameterContainer _internalParameters;

        [DataMember(IsRequired = true, Name = "TypeName", Order = 4)]
        public string TypeName { get; set; }

        [DataMember(IsRequired = true, Name = "SourceType", Order = 5)]
        public DataSourceType SourceType { get; set; }

        [DataMember(IsRequired = true, Name = "Address", Order = 6)]
        public Uri Address { get; set; }

        [DataMember(IsRequired = true, Name = "EngineeringUnit", Order = 7)]
        public string EngineeringUnit { get; set; }

        [DataMember(IsRequired = true, Name = "PollScheduleValue", Order = 8)]
        public TimeSpan? PollScheduleValue { get; set; }

        [DataMember(IsRequired = true, Name = "PollScheduleType", Order = 9)]
        public DataSourcePollScheduleType PollScheduleType { get; set; }

        [DataMember(IsRequired = true, Name = "PollScheduleRate", Order = 9)]
        public TimeSpan? PollScheduleRate { get; set; }

        [DataMember(IsRequired = false, Name = "MinValue", Order = 10)]
        public string MinValue { get; set; }

        [DataMember(IsRequired = false, Name = "MaxValue", Order = 11)]
        public string MaxValue { get; set; }

        [DataMember(IsRequired = true, Name = "ExpirationLimit", Order = 12)]
        public TimeSpan ExpirationLimit { get; set; }

        [DataMember(IsRequired = true, Name = "Status", Order = 13)]
        public DataSourceStatus Status { get; set; }

        [DataMember(IsRequired = false, Name = "LastRun", Order = 14)]
        public DateTime? LastRun { get; set; }

        [DataMember(IsRequired = false, Name = "NextRun", Order = 15)]
        public DateTime? NextRun { get; set; }

        /// <summary>
        /// This property has no backing field. Both accessors go through InternalParamStore, which
        /// creates the container when needed. A list set here, for example during deserialization,
        /// is therefore what the parameter properties below read.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Parameters", Order = 16)]
        public List<EntityParameter> Parameters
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

        [DataMember(IsRequired = true, Name = "Enabled", Order = 17)]
        public bool Enabled { get; set; }

        // Felstatus för senaste hanterade värde
        [DataMember(IsRequired = true, Name = "LastValueStatus", Order = 18)]
        public DataSourceValueStatus LastValueStatus { get; set; }

        [DataMember(IsRequired = false, Name = "LastValue", Order = 19)]
        public DataSourceValue LastValue { get; set; }

        // Felstatus för senaste använda värde
        [DataMember(IsRequired = true, Name = "UsedValueStatus", Order = 20)]
        public DataSourceValueStatus UsedValueStatus { get; set; }

        [DataMember(IsRequired = false, Name = "UsedValue", Order = 21)]
        public DataSourceValue UsedValue { get; set; }

        [DataMember(IsRequired = false, Name = "ValueStringMappings", Order = 22)]
        public List<MappingKeyValuePair> ValueStringMappings { get; set; }

        [DataMember(IsRequired = false, Name = "ValueMappingContent", Order = 23)]
        public ValueMappingContent ValueMappingContent { get; set; }

        [DataMember(IsRequired = false, Name = "Polling", Order = 24)]
        public DataSourcePollingConfiguration Polling { get; set; }

        [DataMember(IsRequired = false, Name = "Impersonation", Order = 25)]
        public ImpersonationConfiguration Impersonation { get; set; }

        [DataMember(IsRequired = false, Name = "Group", Order = 26)]
        public DataSourceGroup Group { get; set; }

        [DataMember(IsRequired = false, Name = "GraphConfigurations", Order = 27)]
        public List<GraphConfiguration> GraphConfigurations { get; set; }

        [DataMember(IsRequired = false, Name = "StorageLimitType", Order = 28)]
        public StorageLimitType StorageLimitType { get; set; }

        /// <summary>
        /// The storage limit as stored: a count of values, or a time span, depending on StorageLimitType.
        /// </summary>
        [DataMember(IsRequired = false, Name = "StorageLimitData", Order = 29)]
        public string StorageLimitDataString { get; set; }

        /// <summary>
        /// The storage limit as an int for MaxCount and a TimeSpan for Timespan; null for any other type.
        /// </summary>
        public object StorageLimitData
        {
            get
            {
                if (string.IsNullOrEmpty(StorageLimitDataString))
                    return null;
                switch (StorageLimitType)
                {
                    case StorageLimitType.MaxCount:
                        return Int32.Parse(StorageLimitDataString);
                    case StorageLimitType.Timespan:
                        return TimeSpan.Parse(StorageLimitDataString);
                    default:
                        return null;
                }
            }
            // The value is stored through ToString, so TimeSpan.FromDays(7) becomes "7.00:00:00",
            // which TimeSpan.Parse reads back unchanged.
            set { StorageLimitDataString = value == null ? null : value.ToString(); }
        }

        /// <summary>
        /// When a value of this source was last stored.
        /// </summary>
        [DataMember(IsRequired = false, Name = "LastValueStored", Order = 30)]
        public DateTime? LastValueStored { get; set; }

        /// <summary>
        /// The least time between two stored values; null for no limit.
        /// </summary>
        [DataMember(IsRequired = false, Name = "MinStorageInterval", Order = 31)]
        public TimeSpan? MinStorageInterval { get; set; }

        /// <summary>
        /// True unless a value was stored less than MinStorageInterval before the given time.
        /// </summary>
        public bool AllowedToStoreValuesAt(DateTime time)
        {
            // With LastValueStored at 12:00 and MinStorageInterval at 5 minutes, 12:04 gives false
            // and 12:05 gives true, because the test is >=. A missing interval or no earlier
            // stored value allows storing at once.
            return !MinStorageInterval.HasValue || !LastValueStored.HasValue || time >= LastValueStored.Value.Add(MinStorageInterval.Value);
        }

        public bool CanBeDeleted
        {
            get { return true; }
        }

        public bool ReadOnly
        {
            get { return false; }
        }


        #region Parameters

        /// <summary>
        /// GetRangeData treats both null and zero as "no limit on the difference between two
        /// reads".
        /// </summary>
        public decimal? MaxValueDiffBtwTwoReads
        {
            get
            {
                return InternalParamStore.GetDecimalParamValue(PARAMETER_NAME__MAX_VALUE_DIFF_BTW_TWO_READS);
            }
            set
            {
                InternalParamStore.SetDecimalParamValue(PARAMETER_NAME__MAX_VALUE_DIFF_BTW_TWO_READS, value);
            }
        }

        /// <summary>
        /// Passes true as the fallback, so a source with no stored entry reads as shown.
        /// </summary>
        public bool ShowInOtherClients
        {
            get
            {
                return InternalParamStore.GetBoolParamValue(PARAMETER_NAME__SHOW_OTHER_CLIENTS, true).Value;
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__SHOW_OTHER_CLIENTS, value);
            }
        }

        /// <summary>
        /// Also falls back to true. When this is false, GetRangeData ignores MinValue and MaxValue
        /// and reports the widest range.
        /// </summary>
        public bool EvaluateMinMaxValues
        {
            get
            {
                return InternalParamStore.GetBoolParamValue(PARAMETER_NAME__EVALUATE_MIN_MAX, true).Value;
            }
            set
            {
                InternalParamStore.SetBoolParamValue(PARAMETER_NAME__EVALUATE_MIN_MAX, value);
            }
        }

        // IMPERSONATION
        public bool Impersonate {
            // Falls back to false, so impersonation stays off until it is set explicitly.
            get { return InternalParamStore.GetBoolParamValue(PARAMETER_NAME__IMPERSONATE, false).Value; }
            set { InternalParamStore.SetBoolParamValue(PARAMETER_NAME__IMPERSONATE, value); }
        }

        public string ImpersonateUser
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__IMPERSONATE_USER); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__IMPERSONATE_USER, value); }
        }

        public string ImpersonatePassword
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__IMPERSONATE_PASS); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__IMPERSONATE_PASS, value); }
        }

        public string ImpersonateDomain
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__IMPERSONATE_DOMAIN); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__IMPERSONATE_DOMAIN, value); }
        }

        /// <summary>
        /// Version strings are stored under the short names "CV" and "UV", as for devices.
        /// </summary>
        public string CreatedInVersion
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__CREATED_IN_VERSION); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__CREATED_IN_VERSION, value); }
        }

        public string UpdatedInVersion
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__UPDATED_IN_VERSION); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__UPDATED_IN_VERSION, value); }
        }

        public string FailureValue
        {
            get { return InternalParamStore.GetStringParamValue(PARAMETER_NAME__FAILURE_VALUE); }
            set { InternalParamStore.SetStringParamValue(PARAMETER_NAME__FAILURE_VALUE, value); }
        }
        #endregion

        /// <summary>
        /// Turns the text limits into decimals for range checks. Each contains flag says whether
        /// its bound is real. A missing or unparsable bound is replaced by the matching decimal
        /// extreme.
        /// </summary>
        public void GetRangeData(out bool containsMinV, out bool containsMaxV, out bool containsMaxDiff,
                                                     out decimal minV, out decimal maxV)
        {
            #region ".. maxV & minV"
            maxV = 0; minV = 0;
            containsMaxV = false;
            containsMinV = false;
            // A stored difference of 0 counts the same as none.
            containsMaxDiff = MaxValueDiffBtwTwoReads.HasValue && MaxValueDiffBtwTwoReads.Value != 0;

            // When evaluation is off, both contains flags stay false and the extremes below apply.
            if (EvaluateMinMaxValues)
            {
                if (!string.IsNullOrEmpty(MaxValue))
                    containsMaxV = MaxValue.TryParseAsDecimal(out maxV);
                else containsMaxV = false;

                if (!string.IsNullOrEmpty(MinValue))
                    containsMinV = MinValue.TryParseAsDecimal(out minV);
                else containsMinV = false;
            }

            // Vid maskinell läsning med parse av talvärden här, måste minV t.ex bindas till Decimal.Minvalue för att hamna längst ned i sorteringsordningen
            if (!containsMinV)
                minV = Decimal.MinValue;
            // For example, MaxValue "30" with an empty MinValue gives containsMaxV true, maxV 30,
            // containsMinV false and minV Decimal.MinValue, provided "30" parses.
            if (!containsMaxV)
                maxV = Decimal.MaxValue;
            #endregion
        }

        #region ICloneable Members

        /// <summary>
        /// Callers that go through the interface get NotSupportedException. Only shallow copies are
        /// available.
        /// </summary>
        object ICloneable.DeepClone()
        {
            throw new NotSupportedException();
        }
        object ICloneable.ShallowClone()
        {
            return ShallowClone();
        }

        /// <summary>
        /// Copies every field, then rebuilds the parameters from their string form so that the copy
        /// owns a separate container. Each failure is wrapped in an exception that carries the
        /// source ID.
        /// </summary>
        public DataSource ShallowClone()
        {
            DataSource ds = null;
            // MemberwiseClone copies the container reference. Without clearing it, parameter edits
            // on either object would show up in both. The assignment below then makes
            // InternalParamStore create a new container for the copy.
            try
            { ds = (DataSource) MemberwiseClone(); ds._internalParameters = null; }
            catch (Exception thr)
            { throw new Exception(string.Format("Memberwise clone failed for source with id {0}.", ID), thr); }
            // The parameters are written out as a string from this instance and parsed back into
            // new EntityParameter objects owned by the copy.
            try 
            { ds.Parameters = ParameterHelper.Parse(ParameterHelper.GetParametersString(this, true), ds, typeof(EntityParameter), true); }
            catch (Exception thr)
            {
                string ps = "<n/a>";
                // Formatting is retried only to build the message. A second failure is swallowed
                // so that it cannot hide the original exception.
                try { ps = ParameterHelper.GetParametersString(this, true); }
                catch { }
                string msg = string.Format("Parameter cloning failed for source with id {0}. Parameter string is [{1}].", ID, ps);
                throw new Exception(msg, thr); 
            }
            return ds;
        }

        #endregion


        public List<string> GetSupportedParameters()
        {
            return InternalParamStore.GetSupportedParameters();
        }

        #region IEntityParameterContainerHolder Members


        /// <summary>
        /// Builds the container on first access with the supported-parameter list. Every parameter
        /// property and the Parameters list reach it through here.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get 
            {
                if (_internalParameters == null)
                    _internalParameters = new EntityParameterContainer(_supportedParameters.ToList());
                return _internalParameters;
            }
        }


        #endregion

        /// <summary>
        /// Returns the value of the first pair whose key equals originalValue and whose value is
        /// not empty. Otherwise it returns the input unchanged. With ("1","On") and ("0","Off"),
        /// "1" gives "On" and "2" gives "2". A null or empty list also returns the input.
        /// </summary>
        public static string GetMappedValue(List<MappingKeyValuePair> mappings, string originalValue)
        {
            if(mappings == null || mappings.Count == 0)
                return originalValue;

            // With duplicate keys, the first pair in list order wins. Pairs with a null key or an
            // empty value never match.
            var result = (from pair in mappings
                                     where pair.Key != null && !string.IsNullOrEmpty(pair.Value) && pair.Key.Equals(originalValue)
                                     select pair.Value).FirstOrDefault();

            if(result != null)
                return result;

            return originalValue;
        }

        /// <summary>
        /// As above, over the pairs of the given content only: MappingData takes the pairs that map
        /// to a text (a state name), CalibrationData the pairs that map to a number, Undefined all.
        /// </summary>
        public static string GetMappedValue(List<MappingKeyValuePair> mappings, ValueMappingContent content, string originalValue)
        {
            decimal number;
            if (mappings != null && content != ValueMappingContent.Undefined)
                mappings = mappings.Where(pair => (pair.Value != null && pair.Value.TryParseAsDecimal(out number)) == (content == ValueMappingContent.CalibrationData)).ToList();

            return GetMappedValue(mappings, originalValue);
        }

        /// <summary>
        /// Copies, by name, each public instance property of DataSource that the typed object also
        /// has and that DataSource can write. The value is read through DataSource's property and
        /// written through the typed type's property.
        /// </summary>
        protected static void TransferPropertiesFromGenericToTyped(DataSource dsGeneric, DataSource dsTyped)
        {
            var genericProps = (from property in typeof(DataSource).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                  select property).ToArray();

            var propertiesInTypedDataSource = (from property in dsTyped.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                        select property).ToArray();

            // Keeps a DataSource property only when the typed type has a property with the same
            // name. Matching is by name only, not by declaring type.
            var propertiesInBothClasses = (from property in genericProps
                                           where property.Name == (from innerProperty in propertiesInTypedDataSource
                                                                   where innerProperty.Name.Equals(property.Name)
                                                                   select innerProperty.Name).FirstOrDefault()
                                           select property).ToArray();

            for (int i = 0; i < propertiesInBothClasses.Length; i++)
            {
                var genericDSType = typeof (DataSource);
                var typedDSType = dsTyped.GetType();

                // Properties without a setter on DataSource, such as CanBeDeleted, ReadOnly and
                // InternalParamStore, are skipped.
                if (propertiesInBothClasses[i].CanWrite)
                {
                    // The value read is passed as it is. This method makes no copy of its own, so
                    // a reference such as a list or a mapping object may end up shared between the
                    // two objects.
                    var value = genericDSType.GetProperty(propertiesInBothClasses[i].Name).GetValue(dsGeneric, null);
                    typedDSType.GetProperty(propertiesInBothClasses[i].Name).SetValue(dsTyped, value, null);
                }
            }
        }

        /// <summary>
        /// Same copy as TransferPropertiesFromGenericToTyped, into a new TDS created here. Since
        /// Parameters is copied, a typed property such as StationID reads its value from the
        /// transferred parameter list.
        /// </summary>
        public static TDS GetTypedDataSource<TDS>(DataSource ds) where TDS : new()
        {
            var typedDS = new TDS();
            
            var genericDSProperties = (from property in typeof(DataSource).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                  select property).ToArray();

            var propertiesInTypedDataSource = (from property in typedDS.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                               select property).ToArray();

            var propertiesInBothClasses = (from property in genericDSProperties
                                           where property.Name == (from innerProperty in propertiesInTypedDataSource
                                                                   where innerProperty.Name.Equals(property.Name)
                                                                   select innerProperty.Name).FirstOrDefault()
                                           select property).ToArray();

            for (int i = 0; i < propertiesInBothClasses.Length; i++)
            {
                var genericDSType = typeof(DataSource);
                var typedDSType = typedDS.GetType();

                if (propertiesInBothClasses[i].CanWrite)
                {
                    var value = genericDSType.GetProperty(propertiesInBothClasses[i].Name).GetValue(ds, null);
                    typedDSType.GetProperty(propertiesInBothClasses[i].Name).SetValue(typedDS, value, null);
                }
            }

            return typedDS;
        }
    }
}
