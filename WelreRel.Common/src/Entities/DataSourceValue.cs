using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a value that was the result of a request to a <see cref="DataSource"/>.
    /// </summary>
    [DataContract(Name = "ExternalValue", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class DataSourceValue : IdentifiableEntity<int>, IEntityParameterContainerHolder
    {
        #region Private properties
        /// <summary>
        /// Stores parameters.
        /// </summary>
        private EntityParameterContainer _internalParameters;
        #endregion

        #region Data holding properties.
        /// <summary>
        /// The value for the <see cref="DataSourceID"/> property.
        /// </summary>
        private int _dataSourceID;
        /// <summary>
        /// The value for the <see cref="Value"/> property.
        /// </summary>
        private string _value;
        /// <summary>
        /// The value for the <see cref="Timestamp"/> property.
        /// </summary>
        private DateTime _timestamp;
        /// <summary>
        /// The value for the <see cref="LocalTimestamp"/> property.
        /// </summary>
        private DateTime _localTimestamp;
        /// <summary>
        /// The value for the <see cref="Expires"/> property.
        /// </summary>
        private DateTime _expires;
        #endregion
        /// <summary>
        /// Supported parameters.
        /// </summary>
        private static readonly string[] _supportedParameters = new string[]
        {
            PARAMETER_NAME__ADDITIONAL_DATA, PARAMETER_NAME__DEBUG_INFO
        };
        /// <summary>
        /// Gets or sets the id for the source that returned the value in <see cref="Value"/>.
        /// </summary>
        [DataMember(IsRequired = true, Name = "DataSourceID", Order = 2)]
        public int DataSourceID { get { return _dataSourceID; } set { _dataSourceID = value; } }
        /// <summary>
        /// Gets or sets the value retreived from data source.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Value", Order = 3)]
        public string Value { get { return _value; } set { _value = value; } }
        /// <summary>
        /// Gets or sets the value as read from the data source, before cleaning and mapping.
        /// </summary>
        [DataMember(IsRequired = false, Name = "RawValue", Order = 8)]
        public string RawValue { get; set; }
        /// <summary>
        /// Gets or sets the source timestamp for this value.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Timestamp", Order = 4)]
        public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
        /// <summary>
        /// Gets or sets the local timestamp for this value as when the WelreRel node received the value.
        /// </summary>
        [DataMember(IsRequired = true, Name = "LocalTimestamp", Order = 5)]
        public DateTime LocalTimestamp { get { return _localTimestamp; } set { _localTimestamp = value; } }
        /// <summary>
        /// Gets or sets the DateTime value for when this value expires and gets invalid.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Expires", Order = 6)]
        public DateTime Expires { get { return _expires; } set { _expires = value; } }
        /// <summary>
        /// Gets or sets a list containing string entries for all parameters attached to this instance.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Parameters", Order = 7)]
        public List<EntityParameter> Parameters { get { return this.InternalParamStore.Parameters; } set { this.InternalParamStore.Parameters = value; } }
        /// <summary>
        /// "AdditionalData" is value for an <see cref="EntityParameter"/> for <see cref="DataSourceValue"/>.
        /// </summary>
        private const string PARAMETER_NAME__ADDITIONAL_DATA = "AdditionalData";
        /// <summary>
        /// Gets or sets the property for the EntityParameter with name <see cref="PARAMETER_NAME__ADDITIONAL_DATA"/>.
        /// </summary>
        public string AdditionalData 
        {
            get
            {
                // The null test repeats the lookup; either way an unset parameter gives null.
                return this.InternalParamStore.GetStringParamValue(PARAMETER_NAME__ADDITIONAL_DATA, null) == null
                    ? null : this.InternalParamStore.GetStringParamValue(PARAMETER_NAME__ADDITIONAL_DATA, null);
            }
            set
            {
                this.InternalParamStore.SetStringParamValue(PARAMETER_NAME__ADDITIONAL_DATA, value);
            } 
        }
        /// <summary>
        /// Specifies the parameter name for indicating the serverside parsing process. Use this to verify that the parsing worked as expected.
        /// </summary>
        private const string PARAMETER_NAME__DEBUG_INFO = "DebugInfo";
        /// <summary>
        /// Gets or sets the debug info for this value.
        /// </summary>
        public string DebugInfo
        {
            get
            {
                return this.InternalParamStore.GetStringParamValue(PARAMETER_NAME__DEBUG_INFO, null) == null
                    ? null : this.InternalParamStore.GetStringParamValue(PARAMETER_NAME__DEBUG_INFO, null);
            }
            set
            {
                this.InternalParamStore.SetStringParamValue(PARAMETER_NAME__DEBUG_INFO, value);
            } 
        }

        /// <summary>
        /// Specifies the parameter name used to indicate whether or not this is a failure entry.
        /// </summary>
        private const string PARAMETER_NAME__FAILURE_VALUE = "FaliureValue";
        /// <summary>
        /// Gets or sets whether or not this object holds a failure value for the related data source.
        /// </summary>
        public bool IsFailureValue
        {
            // The parameter name is "FaliureValue" as stored; changing the spelling would hide
            // values already saved under that name.
            get { return this.InternalParamStore.GetBoolParamValue(PARAMETER_NAME__FAILURE_VALUE, false).Value; }
            set { this.InternalParamStore.SetBoolParamValue(PARAMETER_NAME__FAILURE_VALUE, value); }
        }

        /// <summary>
        /// Gets whether or not this instance has a value that is convertable to a decimal and possibly within certain boundaries.
        /// </summary>
        /// <param name="minValue">Optional min boundary. Set to null to ignore.</param>
        /// <param name="maxValue">Optional max boundary. Set to null to ignore.</param>
        /// <returns>True when the value in this instance has the characteristics specified by arguments.</returns>
        public bool IsValidAsDecimalValue(decimal? minValue, decimal? maxValue)
        {
            // Null or empty text is never valid; the range test itself is done by the string
            // extension.
            string value = this.Value;
            if(string.IsNullOrEmpty(value))
                return false;
            return value.IsValidAsDecimalValue(minValue, maxValue);
        }

        /// <summary>
        /// Gets a string list of all supported parameters.
        /// </summary>
        /// <returns>Strings describing supproted parameters. It contains Key/Value Description/model string like: [ParamName="in seconds",]</returns>
        public List<string> GetSupportedParameters()
        {
            return this.InternalParamStore.GetSupportedParameters();
        }

        /// <summary>
        /// Gets a <see cref="EntityParameterContainer"/> for all additional parameters in this entity.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                // Built on first use so a deserialized instance also gets a store, since field
                // initializers do not run during data contract deserialization.
                if (_internalParameters == null)
                    _internalParameters = new EntityParameterContainer(_supportedParameters.ToList());
                return _internalParameters;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(100);
            sb.Append("Value:");
            // Null value shows as empty text; the timestamps use the current culture's format.
            sb.Append(string.IsNullOrEmpty(this.Value) ? String.Empty : this.Value);
            sb.Append(", ");
            sb.Append("Timestamp:");
            sb.Append(this.Timestamp);
            sb.Append(", ");
            sb.Append("LocalTimestamp:");
            sb.Append(this.LocalTimestamp);
            sb.Append(", ");
            sb.Append("IsFailureValue:");
            sb.Append(this.IsFailureValue);
            sb.Append(", ");
            sb.Append("Expires:");
            sb.Append(this.Expires);
            sb.Append(", ");
            sb.Append("DataSourceID:");
            sb.Append(this.DataSourceID);
            return sb.ToString();
        }
    }
}
