using System.Collections.Generic;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Abstract
{
    /// <summary>
    /// Represents a entity repository.
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    /// <typeparam name="TEntityKey">The key type of the entity.</typeparam>
    public interface IEntityRepository<TEntity, TEntityKey> where TEntity : IIdentifiableEntity<TEntityKey>
    {
        /// <summary>
        /// Gets all entities.
        /// </summary>
        /// <returns></returns>
        ICollection<TEntity> GetAll();

        /// <summary>
        /// Returns a list of keys uniquely identifying all <typeparamref name="TEntity"/>
        /// </summary>
        /// <returns></returns>
        ICollection<TEntityKey> GetAllKeys();
    }
}
