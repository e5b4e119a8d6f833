using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// The platform store provider. It contains all current sub-stores.
    /// </summary>
    [DataContract(Name = "PlatformStoreProvider", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    [Flags]
    public enum PlatformStoreProvider
    {
        /// <summary>
        /// The serialized names are the EnumMember values, not the member names, so renaming a
        /// member keeps the wire format but changing a Value breaks it.
        /// </summary>
        [EnumMember(Value = "SK")]
        WelreRel = 1,

        [EnumMember(Value = "TC")]
        TelldusCenter = 2,

        /// <summary>
        /// With no Value given, All travels under its own name; combined flags like 3 serialize as
        /// a space-separated list of member values.
        /// </summary>
        [EnumMember]
        All = WelreRel | TelldusCenter,
    }
}
