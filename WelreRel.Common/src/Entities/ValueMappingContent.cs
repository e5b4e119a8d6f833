using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Used for choosing which kinds of data chunks that are important when reading a mapping value.
    /// </summary>
    [DataContract(Name = "ValueMappingContent", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public enum ValueMappingContent
    {
        /// <summary>
        /// Undefined is the zero default, so an unset field means neither kind of data was chosen.
        /// </summary>
        [EnumMember]
        Undefined = 0,

        /// <summary>
        /// Get the raw mapping data, no calibration data.
        /// </summary>
        [EnumMember]
        MappingData = 1,

        /// <summary>
        /// Get the calibration data.
        /// </summary>
        [EnumMember]
        CalibrationData = 2,
    }
}
