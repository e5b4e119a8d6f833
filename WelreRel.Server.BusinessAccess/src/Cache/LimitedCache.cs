using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Server.BusinessAccess.Cache.Abstract;

namespace WelreRel.Server.BusinessAccess.Cache
{
    /// <summary>
    /// A limited cache of TEntity
    /// </summary>
    public class LimitedCache<TEntity> : ICache<TEntity>
    {
        /// <summary>
        /// All storage and the size limit live in this queue; the cache adds no bound of its own,
        /// so eviction follows whatever LimitedQueue does on overflow.
        /// </summary>
        private readonly LimitedQueue<TEntity> _queue;

        /// <summary>
        /// Create a LimitedCache with the specified limit
        /// </summary>
        public LimitedCache(int limit)
        {
            _queue = new LimitedQueue<TEntity>(limit);
        }

        /// <summary>
        /// Create a LimitedCache with the specified limit and contents
        /// </summary>
        public LimitedCache(int limit, ICollection<TEntity> toCache) : this(limit)
        {
            AddRange(toCache);
        }

        public ICollection<TEntity> Get()
        {
            // Returns an array copy, so callers can enumerate or hold the result while other calls
            // keep changing the queue.
            return _queue.ToArray();
        }

        public void AddRange(ICollection<TEntity> entities)
        {
            // Each item goes through Add one by one, so a batch larger than the limit keeps only
            // what the queue retains.
            foreach (TEntity entity in entities)
            {
                Add(entity);
            }
        }

        public void Add(TEntity entity)
        {
            _queue.Enqueue(entity);
        }

        public void Clear()
        {
            _queue.Clear();
        }

        public int Limit
        {
            get { return _queue.Limit; }
        }
    }
}
