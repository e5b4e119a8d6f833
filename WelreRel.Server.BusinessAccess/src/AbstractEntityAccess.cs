/*
 * Gives entity-access classes a shared step that pushes freshly loaded entities into the entity
 * pool and reports the resulting pool status, with one overload for integer-keyed and one for
 * string-keyed entities.
 */
namespace WelreRel.Server.BusinessAccess {

	#region System imports

	using System;

	#endregion // System imports

	#region External references

	using WelreRel.Common.Entities.Abstract;
	using WelreRel.Server.BusinessAccess.Cache;

	#endregion // External references

	public abstract class AbstractEntityAccess {

		protected PoolStatus FlagAndUpdatePool(Type entityType, IdentifiableEntity<int>[] entities, PoolStatus status) {

			// Refills only when the status is neither Disabled nor Initializing; those two come
			// back unchanged, while any other status, Uninitialized included, becomes
			// OpenForBusiness after the refill.
			if (status != PoolStatus.Disabled && status != PoolStatus.Initializing) {
				EntityPool.FreeAndRefillPool(entities, entityType);
				return PoolStatus.OpenForBusiness;
			}
			return status;

		}

		/// <summary>
		/// Same rule as the integer-keyed overload.
		/// </summary>
		protected PoolStatus FlagAndUpdatePool(Type entityType, IdentifiableEntity<string>[] entities, PoolStatus status) {

			if (status != PoolStatus.Disabled && status != PoolStatus.Initializing) {
				EntityPool.FreeAndRefillPool(entities, entityType);
				return PoolStatus.OpenForBusiness;
			}
			return status;

		}

	}

}
