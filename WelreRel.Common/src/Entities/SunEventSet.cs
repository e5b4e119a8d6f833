using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents results of sunrise/sunset calculation
    /// </summary>
    [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "SunEventSet")]
    public sealed class SunEventSet
    {
        /// <summary>
        /// The often used date of an event (this has actually no meaning here, except it refers to date used to produce the event time values of this instance)
        /// </summary>
        [DataMember(IsRequired = true, Name = "Date", Order = 0)]
        public DateTime Date { get; set; }
        /// <summary>
        /// The last Sunrise (NOAA definition)
        /// </summary>
        [DataMember(IsRequired = true, Name = "Sunrise", Order = 1)]
        public DateTime Sunrise { get; set; }
        /// <summary>
        /// The last Sunset (NOAA definition)
        /// </summary>
        [DataMember(IsRequired = true, Name = "Sunset", Order = 2)]
        public DateTime Sunset { get; set; }
        /// <summary>
        /// Civil dask (Not NOAA definition)
        /// </summary>
        [DataMember(IsRequired = true, Name = "CivilDusk", Order = 3)]
        public DateTime CivilDusk { get; set; }
        /// <summary>
        /// Civil dawn (Not NOAA definition)
        /// </summary>
        [DataMember(IsRequired = true, Name = "CivilDawn", Order = 4)]
        public DateTime CivilDawn { get; set; }
        /// <summary>
        /// Returns true, if calculated event was Sunrise
        /// </summary>
        [DataMember(IsRequired = true, Name = "IsSunrise", Order = 5)]
        public Boolean IsSunrise { get; set; }
        /// <summary>
        /// Returns true, if calculated event was Sunset
        /// </summary>
        [DataMember(IsRequired = true, Name = "IsSunset", Order = 6)]
        public Boolean IsSunset { get; set; }
        /// <summary>
        /// Returns true, if the sunrise/sunset was calculated successfuly
        /// </summary>
        [DataMember(IsRequired = true, Name = "SuccessCalculating", Order = 7)]
        public Boolean SuccessCalculating { get; set; }
        /// <summary>
        /// Returns true, if sun is down all day
        /// </summary>
        [DataMember(IsRequired = true, Name = "IsSunDownAllDay", Order = 8)]
        public bool IsSunDownAllDay { get; set; }
        /// <summary>
        /// Returns true, if sun is up all day
        /// </summary>
        [DataMember(IsRequired = true, Name = "IsSunUpAllDay", Order = 9)]
        public bool IsSunUpAllDay { get; set; }
    }
}
