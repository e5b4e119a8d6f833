using System;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess
{
	/// <summary>
	/// Abstract implementation of AbstractEntityAccess adding entity event storage operation broadcasting.
	/// </summary>
	/// <typeparam name="TEntity">Type of entity involved in the event business logic.</typeparam>
	public abstract class AbstractEventAwareEntityAccess<TEntity> : AbstractEntityAccess where TEntity : ILightweightable
	{
		/// <summary>
		/// Event that fires whenever a TEntity instance is saved.
		/// </summary>
		public event EventHandler<EntityStorageEventArgs<TEntity>> EntitySaved;

		/// <summary>
		/// Fires the EntitySaved event
		/// </summary>
		/// <param name="entity">Entity in event</param>
		/// <param name="operation">Event storage operation</param>
		protected void FireEntitySaved(TEntity entity, EntityStorageOperation operation)
		{
			if (EntitySaved != null) EntitySaved(this, new EntityStorageEventArgs<TEntity>(entity, operation));
		}
	}
}
