/*
 * Data-contract enum giving the outcome of a server registration, carried on the wire by member
 * name in the same namespace as the other CentralHub entities.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.CentralHub.Entities
{
    [DataContract(Name = "RegistrationStatus", Namespace = "http://WelreRel.Common/Entities/CentralHub/2010/01")]
    public enum RegistrationStatus
    {
        /// <summary>
        /// Unknown is 0, so it is also the default value of an unset field of this type.
        /// </summary>
        [EnumMember]
        Unknown                     = 0,
        [EnumMember]
        Registered                  = 1,
        [EnumMember]
        ServerIdentityInvalid       = 2,
        [EnumMember]
        ServerIdentityInUse         = 3,
        [EnumMember]
        LicenseInvalid              = 4,
        [EnumMember]
        LicenseExpired              = 5,
        [EnumMember]
        InternalError               = 6,
        /// <summary>
        /// NotRegistered comes last with 7, leaving the existing numbers unchanged.
        /// </summary>
        [EnumMember]
        NotRegistered               = 7,
    }
}
