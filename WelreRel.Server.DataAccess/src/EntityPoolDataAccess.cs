/*
 * Keeps one row per entity name in the EntityPoolStatus table, holding the time of the entity's
 * last update both as a date value and as ticks. Each public method logs the lock being taken,
 * holds AbstractDataAccess.DatabaseLock while it works, and logs the release in a finally block.
 * Inside the lock it opens a connection from DataObjectFactory and passes that connection to a
 * private helper, then closes it. Callers hold a tick value and pass it to EntityMarkerValid,
 * which reports whether it still equals the stored ticks. When a read finds no row,
 * GetEntityMarker and EntityMarkerValid insert one on the same connection before returning.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;

namespace WelreRel.Server.DataAccess
{
    /// <summary>
    /// Provides an interface for accessing the entity pool data.
    /// </summary>
    public sealed class EntityPoolDataAccess : IEntityPoolDataAccessor
    {
        #region IEntityPoolDataAccess Members

        /// <summary>
        /// Stamps the marker with the current local time. The nested overload takes the same lock
        /// again, which works because C# lock (Monitor) is reentrant on the same thread, so the log
        /// gets a second take/release pair.
        /// </summary>
        public DateTime UpdateEntityMarker(Type t)
        {
            // This is logged before the lock statement runs, so the entry appears even while the
            // thread is still waiting for the lock.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return UpdateEntityMarker(t, DateTime.Now);
                }
            }
            finally
            {
                // The release is logged after the lock block has exited, and it is logged even
                // when the update throws.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Only Type.Name is used as the key, so types with the same simple name in different
        /// namespaces share one row.
        /// </summary>
        public DateTime UpdateEntityMarker(Type t, DateTime markerValue)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return UpdateEntityMarker(t.Name, markerValue);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// The UPDATE only changes an existing row. If no row matches the name, nothing is written
        /// and no error is raised. Rows are created only through InsertEntityMarker.
        /// </summary>
        private DateTime UpdateEntityMarker(string entityName, DateTime markerValue)
        {
            //// close the connection properly
            using (DbConnection conn = DataObjectFactory.GetConnection(true))
            {
                try
                {
                    using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                    {
                        cmd.CommandText = @"UPDATE EntityPoolStatus SET EntityUpdatedTicks=@EntityUpdatedTicks, EntityUpdatedDateTime=@EntityUpdatedDateTime WHERE EntityName=@EntityName";

                        DbParameter nameParameter = cmd.CreateParameter();
                        DbParameter markerParameter = cmd.CreateParameter();
                        DbParameter ticksParameter = cmd.CreateParameter();

                        nameParameter.ParameterName = "@EntityName";
                        markerParameter.ParameterName = "@EntityUpdatedDateTime";
                        ticksParameter.ParameterName = "@EntityUpdatedTicks";

                        nameParameter.Value = entityName;
                        // The date column gets the culture-formatted text of the value here. Only
                        // the ticks column is ever read back by this class.
                        markerParameter.Value = markerValue.ToString();
                        // Ticks are the value that GetEntityMarker returns and that
                        // EntityMarkerValid compares for exact equality.
                        ticksParameter.Value = markerValue.Ticks;

                        cmd.Parameters.Add(nameParameter);
                        cmd.Parameters.Add(markerParameter);
                        cmd.Parameters.Add(ticksParameter);

                        // The affected-row count is discarded, so a zero-row update cannot be told
                        // apart from a success.
                        cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // close the connection properly
                    if (conn != null && conn.State == System.Data.ConnectionState.Open)
                        conn.Close();
                }
            }

            // The caller's input is returned as-is, not a value read back from the table.
            return markerValue;
        }

        public bool EntityMarkerExists(string entityName)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    //// close the connection properly
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // The return value is taken inside try, so the finally block closes
                            // the connection before using disposes it and before the lock is
                            // released.
                            return this.EntityMarkerExists(conn, entityName);
                        }
                        finally
                        {
                            // close the connection properly
                            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                                conn.Close();
                        }
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// This is the Type-based overload, keyed by t.Name like the update methods.
        /// </summary>
        public long GetEntityMarker(Type t)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return GetEntityMarker(t.Name);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        public long GetEntityMarker(string entityName)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // This connection is not in a using block, so closing it in the finally block
                    // is its only cleanup.
                    var conn = DataObjectFactory.GetConnection(true);
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // LIMIT 1 makes the read take a single row even if the name appears
                            // more than once.
                            cmd.CommandText = @"SELECT EntityUpdatedTicks FROM EntityPoolStatus WHERE EntityName=@EntityName LIMIT 1";

                            var nameParam = cmd.CreateParameter();
                            nameParam.ParameterName = "@EntityName";
                            nameParam.Value = entityName;

                            cmd.Parameters.Add(nameParam);

                            // ExecuteScalar yields null when no row matches the name, and that
                            // null is the cue to create the marker.
                            var obj = cmd.ExecuteScalar();

                            if (obj == null)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - Entity Pool", String.Format("No entity marker for {0} exists. If the database is about to be set up or if this is the first time that entity pooling for the entity of type {0} is enabled, this is nothing to be concerned about.\nIf none of the above statements are true, there might be a problem with the entity pooling functionality. An entity marker for {0} will be created.", entityName));

                                // in case that none exists, create one
                                this.InsertEntityMarker(conn, entityName);

                                // The inserted row holds the current ticks, not this value. So a
                                // caller that keeps DateTime.MaxValue.Ticks and later passes it to
                                // EntityMarkerValid gets false.
                                return DateTime.MaxValue.Ticks;
                            }

                            // Convert.ToInt64 turns the boxed integer the provider returns into a
                            // long.
                            return Convert.ToInt64(obj);
                        }
                    }
                    finally
                    {
                        // close the connection properly
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns true only when the stored ticks exactly equal containerMarker. For example, if
        /// the stored value is 638000000000000000 and that same value is passed in, the result is
        /// true. Passing any other value, including one tick later, gives false.
        /// </summary>
        public bool EntityMarkerValid(string entityName, long containerMarker)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    var conn = DataObjectFactory.GetConnection(true);
                    try
                    {
                        // Zero is treated as "caller holds no marker" and returns false without
                        // querying. The connection has already been opened at this point and is
                        // still closed by the finally block.
                        if (containerMarker == 0) return false;
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // There is no LIMIT here, so ExecuteScalar takes the first column of
                            // the first row returned.
                            cmd.CommandText =
                                @"SELECT EntityUpdatedTicks FROM EntityPoolStatus WHERE EntityName=@EntityName";

                            var nameParam = cmd.CreateParameter();
                            nameParam.ParameterName = "@EntityName";
                            nameParam.Value = entityName;

                            cmd.Parameters.Add(nameParam);

                            var obj = cmd.ExecuteScalar();

                            if (obj == null)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - Entity Pool", String.Format("No entity marker for {0} exists. If the database is about to be set up or if this is the first time that entity pooling for the entity of type {0} is enabled, this is nothing to be concerned about.\nIf none of the above statements are true, there might be a problem with the entity pooling functionality. An entity marker for {0} will be created.", entityName));

                                // in case that none exists, create one
                                this.InsertEntityMarker(conn, entityName);

                                // A missing row is created with the current ticks. Since the
                                // caller's marker cannot have matched a row that did not exist,
                                // the method reports invalid.
                                return false;
                            }

                            var dbMarker = Convert.ToInt64(obj);

                            return dbMarker == containerMarker;
                        }
                    }
                    finally
                    {
                        // close the connection properly
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Inserts without first checking for an existing row, so whether a duplicate name fails
        /// depends on the table's constraints.
        /// </summary>
        public DateTime InsertEntityMarker(string entityName)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    //// close the connection properly
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            return this.InsertEntityMarker(conn, entityName);
                        }
                        finally
                        {
                            // close the connection properly
                            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                                conn.Close();
                        }
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Runs the single INSERT in a transaction on the connection the caller passes in. Callers
        /// already hold the database lock and close the connection themselves.
        /// </summary>
        private DateTime InsertEntityMarker(DbConnection conn, string entityName)
        {
                using (var trans = conn.BeginTransaction())
                {
                    // One timestamp feeds both columns, so the stored date and ticks describe the
                    // same instant, and that same instant is returned.
                    var timestamp = DateTime.Now;
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {                            
                            cmd.CommandText = 
                                @"INSERT INTO EntityPoolStatus 
                        (EntityName, EntityUpdatedDateTime, EntityUpdatedTicks)
                        VALUES
                        (@EntityName, @EntityUpdatedDateTime, @EntityUpdatedTicks)
                        ";

                            var nameParam = cmd.CreateParameter();
                            var markerParam = cmd.CreateParameter();
                            var ticksParam = cmd.CreateParameter();

                            nameParam.ParameterName = "@EntityName";
                            markerParam.ParameterName = "@EntityUpdatedDateTime";
                            ticksParam.ParameterName = "@EntityUpdatedTicks";

                            nameParam.Value = entityName;
                            // The DateTime object itself is passed here, unlike the text that the
                            // update writes into this column.
                            markerParam.Value = timestamp;
                            ticksParam.Value = timestamp.Ticks;

                            cmd.Parameters.Add(nameParam);
                            cmd.Parameters.Add(markerParam);
                            cmd.Parameters.Add(ticksParam);

                            cmd.ExecuteNonQuery();
                        }

                        // The timestamp is returned only after the commit succeeds.
                        trans.Commit();

                        return timestamp;
                    }
                    catch
                    {
                        // Any failure in the command or the commit rolls the insert back, and the
                        // bare throw rethrows the original exception with its stack.
                        trans.Rollback();
                        trans.Dispose();
                        throw;
                    }
                }
        }

        /// <summary>
        /// The query counts matching rows. The unboxing cast to long fits the 64-bit integer that
        /// SQLite returns for COUNT.
        /// </summary>
        private bool EntityMarkerExists(System.Data.Common.DbConnection conn, string entityName)
        {                
            using (var cmd = DataObjectFactory.GetCommand(conn))
            {
                cmd.CommandText = @"SELECT COUNT(1) FROM EntityPoolStatus WHERE EntityName=@EntityName";

                var nameParam = cmd.CreateParameter();
                nameParam.Value = entityName;
                nameParam.ParameterName = "@EntityName";
                cmd.Parameters.Add(nameParam);

                // Any count above zero gives true, so duplicate rows for a name still read as
                // existing.
                return (long)cmd.ExecuteScalar() > 0;
            }
        }
        #endregion
    }
}
