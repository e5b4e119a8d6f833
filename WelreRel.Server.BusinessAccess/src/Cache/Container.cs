/*
 * Holds one cached entity set: a name, a type name, a long update value and the list of its keys.
 */
using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Cache
{
	public class Container<TKeyType>
    {
        #region Auto properties

        public string EntityName { get; set; }

        public string EntityTypeName { get; set; }

        public long EntityUpdatedTicks { get; set; }

        /// <summary>
        /// The sorted id's
        /// </summary>
        public List<TKeyType> Entities { get; set; }

        #endregion
    }
}
