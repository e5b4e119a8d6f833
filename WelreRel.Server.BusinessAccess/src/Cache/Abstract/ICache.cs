/*
 * Generic contract for a flat cache of entities: read all, add one or many, or clear.
 */
using System.Collections;
using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Cache.Abstract
{
	public interface ICache<TCachedEntity> 
	{
		ICollection<TCachedEntity> Get();

		void AddRange(ICollection<TCachedEntity> entities);
		void Add(TCachedEntity entity);

		void Clear();
	}
}
