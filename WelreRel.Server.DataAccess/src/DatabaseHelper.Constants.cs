/*
 * Holds the data layer's shared strings: the category labels passed to the logger, and the name
 * under which database lock use is logged.
 */
namespace WelreRel.Server.DataAccess
{
    // --- CONSTANTS ---
    public static class Constants
    {

        public const string LOG_CATEGORY__ENTITY_POOL = "DataAccess - Entity Pool";
        public const string LOG_CATEGORY__ENTITY_STORAGE = "DataAccess - Entity Storage";
        public const string LOG_CATEGORY__SYSTEM_STORAGE = "DataAccess - System Storage";
        public const string LOG_CATEGORY__LOG_STORAGE = "DataAccess - Log Storage";
        public const string LOG_CATEGORY__UPGRADE = "DataAccess - Upgrade";
        /// <summary>
        /// Label logged when AbstractDataAccess.DatabaseLock is taken and released.
        /// </summary>
        public const string LOCK_NAME = "DatabaseLock";
    }
}
