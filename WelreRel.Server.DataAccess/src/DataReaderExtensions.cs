using System.Data;

namespace WelreRel.Server.DataAccess
{
    /// <summary>
    /// Provides extension methods for the IDataReader interface.
    /// </summary>
    public static class DataReaderExtensions
    {
        /// <summary>
        /// A extension method for the IDataReader to check whether a db column value is DBNull not only by index, but also by column name.
        /// </summary>
        /// <param name="dataReader">A data reader.</param>
        /// <param name="columnName">The name of the column to check.</param>
        /// <returns>True if the value is null in the db, else false.</returns>
        public static bool IsDBNull(this IDataReader dataReader, string columnName)
        {
            // Compares the column's value by name against the DBNull singleton, so a column that
            // is absent makes the indexer throw instead of yielding false.
            return dataReader[columnName] == System.DBNull.Value;
        }
    }
}
