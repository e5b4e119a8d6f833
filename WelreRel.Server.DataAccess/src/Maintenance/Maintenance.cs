/*
 * Compacts the database file on demand. The public Shrink logs, takes the shared static database
 * lock and checks the configured engine. Only for SQLite does it open a connection and have the
 * nested accessor run VACUUM on it. Other engines do nothing, though the lock is still taken,
 * released and logged.
 */
using System.Data;
using System.Reflection;
using System.Data.Common;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.DataAccess.Maintenance
{
    /// <summary>
    /// Data accessor for maintenance
    /// </summary>
    public sealed class Maintenance : AbstractDataAccess
    {
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            internal static void Shrink(DbConnection conn)
            {
                using (DbCommand dbCmd = DataObjectFactory.GetCommand(conn))
                {
                    // VACUUM rebuilds the SQLite file and frees its unused pages; it needs no
                    // parameters.
                    dbCmd.CommandText = @"VACUUM;";
                    dbCmd.CommandType = System.Data.CommandType.Text;
                    dbCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Shrinks the datafile
        /// </summary>
        public void Shrink()
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            // Holding the shared lock stops other accessors using it from sending requests while
            // the file is rebuilt.
            lock (AbstractDataAccess.DatabaseLock)
            {
                if (WelreRel.Server.DataAccess.Factories.DataObjectFactory.DatabaseEngine == DatabaseEngineType.SQLite)
                {

                    using (var dbConn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            InternalAccessor.Shrink(dbConn);
                        }
                        finally
                        {
                            // Closes the connection even when VACUUM throws; the using block then
                            // disposes it.
                            if (dbConn != null && dbConn.State == ConnectionState.Open)
                                dbConn.Close();
                        }
                    }
                }
            }
            // Reached only on a normal exit. If Shrink throws, the lock is still freed but no
            // release is logged.
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
        }
    }
}
