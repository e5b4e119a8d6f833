/*
 * Data-contract enum for the general outcome of a request, held in RequestResult.Result.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.CentralHub.Entities
{
    [DataContract(Name = "ResultStatus", Namespace = "http://WelreRel.Common/Entities/CentralHub/2010/01")]
    public enum ResultStatus
    {
        [EnumMember]
        Success                     = 0,
        [EnumMember]
        InternalError               = 1,
        [EnumMember]
        ParamsInvalid               = 2,
        [EnumMember]
        Failure                     = 3,
        /// <summary>
        /// The explicit Value equals the member name, so its wire text is the same as the default
        /// naming used by the other members.
        /// </summary>
        [EnumMember(Value = "NoConnection")]
        NoConnection                = 4,
        [EnumMember]
        CommunicationDisabled       = 5,
    }
}
