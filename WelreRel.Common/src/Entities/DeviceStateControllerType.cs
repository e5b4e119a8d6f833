using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// The types of state-controller
    /// </summary>
    [DataContract(Name = "StateControllerType", Namespace = "http://WelreRel.Common/Entities/External/2010/01")]
    [Flags]
    public enum DeviceStateControllerType
    {
        /// <summary>
        /// Nothing is -1, every bit set; Device.CanBeControlledBy excludes it from every flag test.
        /// </summary>
        [EnumMember]
        Nothing = -1,

        /// <summary>
        /// Undefined is 7, the same value as All, so the two cannot be told apart after a cast.
        /// </summary>
        [EnumMember]
        Undefined = 7,

        /// <summary>
        /// Defined by a schedule
        /// </summary>
        [EnumMember]
        Schedule = 1,

        /// <summary>
        /// Defined by a specific scenario
        /// </summary>
        [EnumMember]
        Scenario = 2,

        /// <summary>
        /// Defined by a certain user request
        /// </summary>
        [EnumMember]
        ManualReq = 4,

        [EnumMember]
        All = Schedule | Scenario | ManualReq
    }
}
