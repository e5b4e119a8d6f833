/*
 * Contract for a cache that files child entities under a parent key, readable per parent or as one
 * dictionary, and clearable per parent or entirely.
 */
using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Cache.Abstract
{
	public interface IRelationalCache<TParentEntity, TChildEntity> 
	{
		void Clear();
		void Clear(TParentEntity parentEntity);

		void Add(TParentEntity parentEntity, TChildEntity childEntity);
		void AddRange(TParentEntity parentEntity, ICollection<TChildEntity> childEntities);

		ICollection<TChildEntity> GetByParent(TParentEntity parentEntity);
		IDictionary<TParentEntity, ICollection<TChildEntity>> GetAll();
	}
}
