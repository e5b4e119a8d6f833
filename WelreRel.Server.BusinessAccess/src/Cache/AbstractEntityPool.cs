using System.Collections;

namespace WelreRel.Server.BusinessAccess.Cache
{
    /// <summary>
    /// Exposes an abstract class for use in cachable services for database entites (hierarchical structure).
    /// </summary>
    public abstract class AbstractEntityPool
    {
        #region Static

        /// <summary>
        /// Gets the pool of cached entities (key-value pair).
        /// </summary>
        public static Hashtable Pool
        {
            // The same table is shared by every subclass and every instance, because the field is
            // static.
            get { return _pool; }
        }

        /// <summary>
        /// Free all elements from cache.
        /// </summary>
        public static void FreeAll()
        {
            // Clears the cache for all entity types at once, not just one subclass.
            Pool.Clear();
        }

        #endregion

        #region Instance

        #region Constructor members

        /// <summary>
        /// Protected so that only subclasses can create an instance.
        /// </summary>
        protected AbstractEntityPool()
        {
        }

        #endregion

        #endregion

        #region Private data members

        // Keep volatile to avoid scheduling issues in multicore cpu's
        private static volatile Hashtable _pool = new Hashtable();

        #endregion
    }
}
