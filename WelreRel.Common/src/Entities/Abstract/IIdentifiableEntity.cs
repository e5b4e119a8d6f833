using System;

namespace WelreRel.Common.Entities.Abstract
{
    /// <summary>
    /// General interface for entities that should be possible to identify by their ID-property.
    /// </summary>
    /// <typeparam name="TKey">The type of the entity's ID, (e.g. int for most cases but Guid for the others).</typeparam>
    public interface IIdentifiableEntity<TKey>
    {
        /// <summary>
        /// Implementers choose the key type; most use int, some Guid.
        /// </summary>
        TKey ID { get; set; }
    }
}
