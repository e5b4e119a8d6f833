using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System;


namespace WelreRel.Common.Entities.RESTSimplified
{
    /// <summary>
    /// A lightweight entity describing the value of a data source.
    /// </summary>
    [DataContract(Name="RESTDataSourceValue",Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTDataSourceValue
    {
        private Int32 id;

        /// <summary>
        /// Member names in this class form the wire contract under the fixed DataContract
        /// namespace. Renaming a property changes its element name and breaks clients built against
        /// the current contract.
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
        private Int32 dataSourceId;

        /// <summary>
        /// The data source that this value is a measurement from.
        /// </summary>
        [DataMember]
        public Int32 DataSourceID
        {
            get
            {
                return dataSourceId;
            }
            set
            {
                dataSourceId = value;
            }
        }
        /// <summary>
        /// DateTime is a value type, so an Expires that was never set is still serialized, as
        /// DateTime.MinValue. A reader cannot tell "never set" apart from that minimum date.
        /// </summary>
        private System.DateTime expires;

        /// <summary>
        /// The expiry time of this data source value -- that is, when the value
        /// should be disregarded completely and considered unknown, since it has not
        /// been updated.
        /// </summary>
        [DataMember]
        public System.DateTime Expires
        {
            get
            {
                return expires;
            }
            set
            {
                expires = value;
            }
        }
        /// <summary>
        /// LocalTimestamp and Timestamp are set independently and nothing here orders them. A
        /// consumer must not assume one is later than the other.
        /// </summary>
        private System.DateTime localTimestamp;

        /// <summary>
        /// The local time at which this value was captured. Note that this is NOT related to the expiry time.
        /// The expiry time is used to filter out values that might be stale, whereas the local timestamp
        /// is the time at which the value measured was current. This can be disregarded when looking at events.
        /// This is mainly useful for determining the age of a measurement.
        /// </summary>
        [DataMember]
        public System.DateTime LocalTimestamp
        {
            get
            {
                return localTimestamp;
            }
            set
            {
                localTimestamp = value;
            }
        }
        private System.DateTime timestamp;

        /// <summary>
        /// The time the data source value was last updated.
        /// </summary>
        [DataMember]
        public System.DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                timestamp = value;
            }
        }
        /// <summary>
        /// Value keeps the default EmitDefaultValue, so a null Value is still written as an
        /// explicit nil element rather than left out.
        /// </summary>
        private String currentValue;

        /// <summary>
        /// The up-conveted value. That is, if the original value was 5.1, it might
        /// be transformed to 5.100000 and reformatted in the server's locale, so that
        /// each value has the same number of decimal places. 
        /// </summary>
        [DataMember]
        public String Value
        {
            get
            {
                return currentValue;
            }
            set
            {
                currentValue = value;
            }
        }
        /// <summary>
        /// Raw is omitted from the message when null, and IsRequired=false lets a reader accept a
        /// message without it. Consumers must treat a missing Raw as null.
        /// </summary>
        private String raw;

        /// <summary>
        /// The orginal (raw) value. This might need to be parsed into a time, date, number, etc. when consumed.
        /// </summary>
        [DataMember(IsRequired=false,EmitDefaultValue=false)]
        public String Raw
        {
            get
            {
                return raw;
            }
            set
            {
                raw = value;
            }
        }
        /// <summary>
        /// A false IsFailureValue is always emitted, so every message states the flag explicitly.
        /// </summary>
        private bool isFailureValue;

        [DataMember]
        public bool IsFailureValue
        {
            get
            {
                return isFailureValue;
            }
            set
            {
                isFailureValue = value;
            }
        }
    }
}
