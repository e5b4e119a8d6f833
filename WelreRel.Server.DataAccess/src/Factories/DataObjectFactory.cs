/*
 * Creates the database connections and commands used by the data-access classes, and runs raw SQL
 * scripts. The connection string is read once from configuration, adjusted so a relative SQLite
 * data source points at the code base directory, and cached in a static field for every later
 * GetConnection call. Each GetConnection call returns a new SQLiteConnection that the caller owns
 * and must close and dispose. GetCommand only creates a command on a connection the caller
 * supplies.
 */
using System;
using System.Data.Common;
using System.Reflection;
using System.Data.SQLite;
using System.Xml;
using WelreRel.Common.Helpers;
using System.IO;
using System.Data;
using WelreRel.Common;

namespace WelreRel.Server.DataAccess.Factories
{
    public class DataObjectFactory
    {
        #region Fields

        /// <summary>
        /// DatabaseEngine reports this value; GetConnection creates a SQLiteConnection directly
        /// without checking it.
        /// </summary>
        private const DatabaseEngineType _databaseEngine = DatabaseEngineType.SQLite;
        private static string _connectionString;

        #endregion

        #region Properties

        private static String ConnectionString
        {
            get
            {
                // The string is built on first use only. If reading or checking the configuration
                // throws, the field stays null and the next access tries again.
                if (_connectionString == null)
                {
                    XmlNode section = ConfigHelper.GetSection("welreRel.server/welreRel.server.dataLayer");
                    string connectionString = section.GetValue("connectionString");
                    // An empty setting is rejected here, before any connection is attempted.
                    if (connectionString.Length <= 0)
                        throw new ApplicationException("ConnectionString is not configured. Set \"connectionString\" in configuration file.");

                    // Replace the encryption key
                    connectionString = connectionString.Replace("[EncryptionKey]", "<DATABASE_ENCRYPTION_KEY>");

                    // Replace inline data source for SQLite
                    if (connectionString.Contains("Data Source=./"))
                    {
                        string codebasePath = ConfigHelper.GetCodeBasePath();
                        // Rewrites every "Data Source=./" to the code base path plus the platform
                        // separator. For example, "Data Source=./x.db" becomes the code base
                        // directory followed by "/x.db" or "\x.db".
                        connectionString = connectionString.Replace("Data Source=./", "Data Source=" + codebasePath + Path.DirectorySeparatorChar);
                    }
                    _connectionString = connectionString;
                }
                return _connectionString;
            }
        }

        public static DatabaseEngineType DatabaseEngine
        {
            get
            {
                return _databaseEngine;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A new connection is made on every call. With ensureOpenState false it is returned
        /// unopened.
        /// </summary>
        public static DbConnection GetConnection(Boolean ensureOpenState)
        {
            DbConnection conn = new SQLiteConnection(ConnectionString);

            if (ensureOpenState && conn.State != ConnectionState.Open)
                conn.Open();
            return conn;


        }

        /// <summary>
        /// Runs the whole script as one command text under DatabaseLock, so it cannot overlap reads
        /// or saves that take the same lock. The connection is closed in the finally even when
        /// execution throws.
        /// </summary>
        public static void RunScript(String script)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    using (var conn = GetConnection(true))
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.Text;
                                cmd.CommandText = script;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        finally
                        {
                            if (conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// The command is bound to conn but no transaction is set on it; the caller must dispose
        /// it.
        /// </summary>
        public static DbCommand GetCommand(DbConnection conn)
        {
            return conn.CreateCommand();
        }

        #endregion
    }
}
