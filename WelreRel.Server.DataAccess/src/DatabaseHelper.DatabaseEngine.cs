namespace WelreRel.Server.DataAccess
{
    #region Enumerations

    /// <summary>
    /// The supported database engines
    /// </summary>
    public enum DatabaseEngineType
    {
        /// <summary>
        /// Unknown is the first member and so the default value of an unset field.
        /// </summary>
        Unknown,
        SQLite,
        MySQL
    }

    #endregion
}
