/*
 * Same three values as DataLimitationType, but serialized under the contract name
 * StorageThresholdType rather than its C# name.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Storage limitation type
    /// </summary>
    [DataContract(Name = "StorageThresholdType", Namespace = "http://WelreRel.Common/Entities/External/2010/01")]
    public enum StorageLimitType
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
