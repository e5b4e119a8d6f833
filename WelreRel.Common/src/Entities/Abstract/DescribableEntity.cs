using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.Abstract
{
    /// <summary>
    /// Abstract entity. Describable entities include Name and Description 
    /// fields aside from identifiable and filterable properties.
    /// </summary>
    [DataContract()]
    public abstract class DescribableEntity<Key> : IdentifiableEntity<Key>
    {
        /// <summary>
        /// Name of this entity.
        /// </summary>
        [DataMember( IsRequired = true, Name = "Name", Order = 2 )]
        public string Name { get; set; }

        /// <summary>
        /// Description of this entity.
        /// </summary>
        [DataMember(IsRequired = false, Name = "Description", Order = 3)]
        public string Description { get; set; }

        /// <summary>
        /// Only null is replaced by a placeholder. An empty Name or Description prints nothing
        /// after its colon, for example "[ID:3, Name:, Description:&lt;No description&gt;]".
        /// </summary>
        public override string ToString()
        {
            return "[ID:" + 
                ID + 
                ", Name:" + (Name == null ? "<No name>" : Name) + 
                ", Description:" + (Description == null ? "<No description>" : Description) + 
                "]";
        }
    }
}
