using System;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
        {
    /// <summary>
    /// The list of available deleting options.
    /// </summary>
    [DataContract(Name = "DelOption", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    [Flags]
    public enum DeletionOption
                {
        /// <summary>
        /// None is zero, so a flag test against None always succeeds and cannot detect it.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// This entity should be deleted from the Platform Store
        /// </summary>
        [EnumMember]
        PlatformStore = 1,

        /// <summary>
        /// This entity should've its parent removed if it becomes childless.
        /// </summary>
        [EnumMember]
        ParentEntitiesBecomingChildless = 2,

        /// <summary>
        /// Child entities losing their parent should be deleted.
        /// </summary>
        [EnumMember]
        ChildEntitiesLosingTheirParent = 4,

        /// <summary>
        /// This entity should have its related entity deleted.
        /// </summary>
        [EnumMember]
        EntitiesLinkedOneToOne = 8,

        /// <summary>
        /// Default is all four flags combined (15), so every cascade applies unless a caller clears
        /// bits.
        /// </summary>
        [EnumMember]
        Default = PlatformStore | ParentEntitiesBecomingChildless | ChildEntitiesLosingTheirParent | EntitiesLinkedOneToOne,
    }
}
