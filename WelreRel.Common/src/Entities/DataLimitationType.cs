/*
 * Data contract enum naming how stored data is limited; each value is a single choice, not a
 * combinable flag.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Storage limitation type
    /// </summary>
    [DataContract(Name = "DataLimitationType", Namespace = "http://WelreRel.Common/Entities/External/2010/01")]
    public enum DataLimitationType
    {
        /// <summary>
        /// Zero is the default, so an unassigned value reads as Undefined.
        /// </summary>
        [EnumMember]
        Undefined = 0,

        [EnumMember]
        MaxCount = 1,

        [EnumMember]
        Timespan = 2
    }
}
