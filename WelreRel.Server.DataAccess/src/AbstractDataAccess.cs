namespace WelreRel.Server.DataAccess
{
    /// <summary>
    /// Base for data accessors; all share one static lock, so requests from every subclass are
    /// serialized together.
    /// </summary>
    public abstract class AbstractDataAccess
    {
        /// <summary>
        /// Lock for any database request
        /// </summary>
        public static readonly object DatabaseLock = new object();
    }
}
