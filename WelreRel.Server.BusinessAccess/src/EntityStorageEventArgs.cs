using System;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Reports an entity together with the storage operation intended for it; both are set only at
    /// construction.
    /// </summary>
    public class EntityStorageEventArgs<EntityType> : EventArgs where EntityType : ILightweightable
    {
        private EntityType _entity;
        /// <summary>
        /// Gets the operated entity.
        /// </summary>
        public EntityType Entity
        {
            get { return _entity; }
            protected set { _entity = value; }
        }

        private EntityStorageOperation _op;
        /// <summary>
        /// Gets the operation the entity subscriber intend to perform using the entity.
        /// </summary>
        public EntityStorageOperation Operation
        {
            get { return _op; }
            protected set { _op = value; }
        }


        /// <summary>
        /// Constructs a new entity storage event args object.
        /// </summary>
        /// <param name="entity">Entity to be stored.</param>
        /// <param name="operation">Operation to perform using the entity.</param>
        public EntityStorageEventArgs(EntityType entity, EntityStorageOperation operation)
        {
            this.Entity = entity;
            this.Operation = operation;
        }
    }
}
