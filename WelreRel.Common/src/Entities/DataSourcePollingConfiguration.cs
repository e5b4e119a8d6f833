using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Provides information about the polling schedule of a data source
    /// </summary>
    [DataContract(Name = "DSPollingConfig", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class DataSourcePollingConfiguration
    {
        #region Members

        /// <summary>
        /// Value and Rate are both optional time spans; how each is used depends on Type.
        /// </summary>
        private TimeSpan? _value;
        /// <summary>
        /// Gets or sets the value for polling
        /// </summary>
        [DataMember(IsRequired = true, Name = "Value")]
        public TimeSpan? Value
        {
            get { return _value; }
            set { _value = value; }
        }

        private DataSourcePollScheduleType _type;
        /// <summary>
        /// Gets or sets the type of the polling schedule
        /// </summary>
        [DataMember(IsRequired = true, Name = "Type")]
        public DataSourcePollScheduleType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        private TimeSpan? _rate;
        /// <summary>
        /// Gets or sets the rate for polling
        /// </summary>
        [DataMember(IsRequired = true, Name = "Rate")]
        public TimeSpan? Rate
        {
            get { return _rate; }
            set { _rate = value; }
        }

        #endregion
    }
}
