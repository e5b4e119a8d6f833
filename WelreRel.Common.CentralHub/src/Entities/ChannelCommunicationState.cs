/*
 * Data-contract enum for a channel's communication state; with no explicit Value, each member goes
 * on the wire by its name, so renaming one changes the serialized text.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.CentralHub.Entities
{
    [DataContract(Name = "CommunicationState", Namespace = "http://WelreRel.Common/Entities/CentralHub/2010/01")]
    public enum ChannelCommunicationState    
    {
        [EnumMember]
        Created    = 0,
        [EnumMember]
        Opening    = 1,
        [EnumMember]
        Opened     = 2,
        [EnumMember]
        Closing    = 3,
        [EnumMember]
        Closed     = 4,
        [EnumMember]
        Faulted    = 5,
        /// <summary>
        /// Disabled and Unknown take negative values, keeping them apart from the 0 to 5 sequence
        /// above.
        /// </summary>
        [EnumMember]
        Disabled   = -1,
        [EnumMember]
        Unknown    = -2,
    }
}
