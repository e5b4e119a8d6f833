/*
 * Serializable base for entities keyed by an ID of any type that carry a lightweight flag.
 * ToString renders ID 7 as "[ID:7]".
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.Abstract
{
    [DataContract]
    public abstract class IdentifiableEntity<Key> : ILightweightable, IIdentifiableEntity<Key>
    {
        #region "Properties"
        /// <summary>
        /// Orders 0 and 1 here begin the member order that derived contracts continue from 2.
        /// </summary>
        [DataMember(Order=0, IsRequired = true, Name = "Id")]
        public Key ID { get; set; }

        [DataMember(Order = 1, IsRequired = true, Name = "IsLightweight")]
        public virtual bool IsLightweight { get; set; }
        #endregion

        /// <summary>
        /// Returns a simple string representation summarizing this instance's content.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // ID must be non-null when Key is a reference type, because ToString is called on it.
            return "[ID:" + ID.ToString() + "]";
        }
    }
}
