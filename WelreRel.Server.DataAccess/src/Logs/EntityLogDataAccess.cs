/*
 * Stores and trims an entity operation log in the EntityLogs table through a public facade whose
 * methods all take the shared AbstractDataAccess.DatabaseLock before calling the nested
 * InternalAccessor. Reads load every row into a typed LogData_V10 table ordered by EntityLogID.
 * Trimming uses that ascending order to delete rows from the front one by one. Inserts go through
 * a connection supplied by the caller, and date-based pruning runs as a single DELETE inside a
 * transaction. Every accessor method opens its own connection from DataObjectFactory and closes it
 * in a finally block, so no connection is shared between calls.
 */
#region Usings

using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

#endregion

namespace WelreRel.Server.DataAccess.Logs
{
    #region EntityLogDataAccess

    /// <summary>
    /// EntityLog Data Access operations a service contract.
    /// </summary>
    /// <remarks>
    /// The set of Entity Logs, logging operations to selected entities.
    /// </remarks>
    public sealed class EntityLogDataAccess
    {
        #region Accessors

        /// <summary>
        /// Internal accessor. Provides translation between data-layer and database-layer
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region Get

            /// <summary>
            /// Gets all of the EntityLog ordered by EntityLogID
            /// </summary>
            internal static LogData_V10 Get(
                )
            {
                // The dataset is filled row by row from a forward-only reader rather than by an
                // adapter, so each column is mapped to the typed row by hand.
                var ds = new LogData_V10();
                // No Open call follows, so GetConnection(true) is expected to return an already
                // open connection; the command and reader below depend on that.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Ascending EntityLogID order is relied on by DeleteFirstEntries,
                            // which treats index 0 as the entry to delete first.
                            cmd.CommandText = "SELECT * FROM EntityLogs ORDER BY EntityLogID";
                            using (DbDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Columns read without a null check are treated as required; a
                                    // database NULL in any of them makes the cast or Convert call
                                    // throw, and the whole read fails.
                                    var dr = ds.EntityLogs.NewEntityLogsRow();
                                    dr.EntityLogDate = Convert.ToDateTime(rdr["EntityLogDate"]);
                                    dr.EntityLogEntityID = Convert.ToInt32(rdr["EntityLogEntityID"]);
                                    dr.EntityLogEntityType = (string)rdr["EntityLogEntityType"];
                                    dr.EntityLogID = Convert.ToInt32(rdr["EntityLogID"]);
                                    dr.EntityLogOperation = (string)rdr["EntityLogOperation"];
                                    // Optional columns are mapped to the typed row's null flag
                                    // instead of being assigned, because reading a DBNull into the
                                    // string property would throw.
                                    if (rdr.IsDBNull("EntityLogAdditionalInfo")) dr.SetEntityLogAdditionalInfoNull();
                                    else dr.EntityLogAdditionalInfo = (string)rdr["EntityLogAdditionalInfo"];
                                    if (rdr.IsDBNull("EntityLogOperationRelatedID")) dr.SetEntityLogOperationRelatedIDNull();
                                    else dr.EntityLogOperationRelatedID = (string)rdr["EntityLogOperationRelatedID"];
                                    // The row is only attached to the table after every field is
                                    // set, so a failed conversion leaves no half-filled row in the
                                    // result.
                                    ds.EntityLogs.AddEntityLogsRow(dr);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Closing in finally runs even when a reader or conversion throws; the
                        // using block then disposes the connection.
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                
                return ds;
            }

            #endregion

            #region DeleteFirstEntries

            /// <summary>
            /// Deletes EntityLog entries in the database. Keeps the newest the amount specified to keep.
            /// </summary>
            /// <param name="entriesToKeep"></param>
            internal static void DeleteFirstEntries(
                int entriesToKeep)
                {
                // Loads the full table first, on its own connection, to learn the row count and
                // the IDs in ascending order; deletions then run on a second connection.
                LogData_V10 ds = Get();

                // The count is tracked locally rather than re-queried, so rows inserted by other
                // code between the read and the deletes are not counted.
                var remainingRows = ds.EntityLogs.Count;
                int toDelete;
                int cur = 0;

                // Runs under the caller's DatabaseLock, and every facade method in this class
                // takes that lock, so none of them can insert or delete rows between Get and these
                // deletes.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // One parameter is created once and reused; each iteration only
                            // changes its Value.
                            DbParameter pEntityLogID = cmd.CreateParameter();
                            pEntityLogID.ParameterName = "@EntityLogID";
                            cmd.Parameters.Add(pEntityLogID);
                            // The loop stops once entriesToKeep + 1 rows remain. With 10 rows and
                            // entriesToKeep 3 it runs while the count is above 4, deleting indices
                            // 0 to 5 (six rows) and leaving 4. With 4 or fewer rows nothing is
                            // deleted, and entriesToKeep of -1 deletes every row.
                            while (remainingRows > (entriesToKeep + 1))
                            {
                                // cur grows by one as remainingRows shrinks by one, so the index
                                // never passes the loaded row count.
                                toDelete = ds.EntityLogs[cur++].EntityLogID;
                                cmd.CommandText = "DELETE FROM EntityLogs WHERE EntityLogID=@EntityLogID";
                                // Each DELETE targets one ID, so with N rows to remove this issues
                                // N separate statements with no transaction around them. A failure
                                // partway leaves the earlier deletes in place.
                                pEntityLogID.Value = toDelete;
                                cmd.ExecuteNonQuery();
                                remainingRows--;
                            }

                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                
            }

            #endregion

            #region Insert, Update

            /// <summary>
            /// Insert a new EntityLog.
            /// </summary>
            /// <param name="conn">The conn.</param>
            /// <param name="dr">The dr.</param>
            internal static void Insert(
                DbConnection conn,
                ref LogData_V10.EntityLogsRow dr)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // EntityLogID is not listed in the column list, so its value is left to the
                    // database; the row's EntityLogID is neither sent nor updated afterwards.
                    cmd.CommandText = @"INSERT INTO EntityLogs 
                        (EntityLogEntityID, EntityLogEntityType, EntityLogDate, EntityLogOperation, EntityLogOperationRelatedID, EntityLogAdditionalInfo)
                        VALUES
                        (@EntityLogEntityID, @EntityLogEntityType, @EntityLogDate, @EntityLogOperation, @EntityLogOperationRelatedID, @EntityLogAdditionalInfo)
                        ";

                    // Parameters are bound by name, so the order they are added below does not
                    // need to match the column order.
                    DbParameter pEntityLogEntityID = cmd.CreateParameter();
                    DbParameter pEntityLogEntityType = cmd.CreateParameter();
                    DbParameter pEntityLogDate = cmd.CreateParameter();
                    DbParameter pEntityLogOperation = cmd.CreateParameter();
                    DbParameter pEntityLogOperationRelatedID = cmd.CreateParameter();
                    DbParameter pEntityLogAdditionalInfo = cmd.CreateParameter();

                    pEntityLogEntityID.ParameterName = "@EntityLogEntityID";
                    pEntityLogEntityType.ParameterName = "@EntityLogEntityType";
                    pEntityLogDate.ParameterName = "@EntityLogDate";
                    pEntityLogOperation.ParameterName = "@EntityLogOperation";
                    pEntityLogOperationRelatedID.ParameterName = "@EntityLogOperationRelatedID";
                    pEntityLogAdditionalInfo.ParameterName = "@EntityLogAdditionalInfo";
                    pEntityLogEntityID.Value = dr.EntityLogEntityID;
                    pEntityLogEntityType.Value = dr.EntityLogEntityType;
                    pEntityLogDate.Value = dr.EntityLogDate;
                    pEntityLogOperation.Value = dr.EntityLogOperation;
                    // The cast to object gives both branches of the conditional one type, and the
                    // row's null flag becomes DBNull.Value so the column is stored as NULL.
                    pEntityLogOperationRelatedID.Value = dr.IsEntityLogOperationRelatedIDNull() ? DBNull.Value : (object)dr.EntityLogOperationRelatedID;
                    pEntityLogAdditionalInfo.Value = dr.IsEntityLogAdditionalInfoNull() ? DBNull.Value : (object)dr.EntityLogAdditionalInfo;
                    cmd.Parameters.Add(pEntityLogEntityID);
                    cmd.Parameters.Add(pEntityLogEntityType);
                    cmd.Parameters.Add(pEntityLogDate);
                    cmd.Parameters.Add(pEntityLogOperation);
                    cmd.Parameters.Add(pEntityLogOperationRelatedID);
                    cmd.Parameters.Add(pEntityLogAdditionalInfo);
                    // Connection lifetime belongs to the caller: this method neither opens nor
                    // closes conn.
                    cmd.ExecuteNonQuery();
                }
            }

            #endregion

            #region DeleteLogEntriesOlderThan

            /// <summary cref="EntityLogDataAccess.DeleteLogEntriesOlderThan" />
            internal static int DeleteLogEntriesOlderThan(
                DateTime dt)
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        // Stays 0 only if ExecuteNonQuery throws; the value returned is the
                        // provider's count of rows removed.
                        int rowsActioned = 0;
                        // The delete is wrapped in a transaction so that a failure rolls back any
                        // rows already removed by the statement.
                        using(DbTransaction txn = conn.BeginTransaction())
                        {
                            try
                            {
                                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                                {
                                    cmd.CommandText = "DELETE FROM EntityLogs WHERE EntityLogDate < @EntityLogDate;";
                                    DbParameter pEntityLogDate = cmd.CreateParameter();
                                    pEntityLogDate.ParameterName = "@EntityLogDate";
                                    pEntityLogDate.Value = dt;
                                    cmd.Parameters.Add(pEntityLogDate);
                                    rowsActioned = cmd.ExecuteNonQuery();
                                }
                                // Commit comes before the return, so the count is only returned
                                // for a delete that has been committed.
                                txn.Commit();
                                return rowsActioned;
                            }
                            catch
                            {
                                // Any exception rolls the transaction back and is rethrown
                                // unchanged, so callers see the original error and no rows are
                                // removed.
                                txn.Rollback();
                                txn.Dispose();
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Gets all EntityLog entries
        /// </summary>
        public LogData_V10 GetEntityLogEntries()
        {
            // The lock-taken entry is written before lock is entered, so it marks the attempt
            // rather than the moment the lock is held.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                // DatabaseLock is a shared object also locked by the other data access classes, so
                // only one database operation in these classes runs at a time.
                lock(AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes EntityLog entries in the database. Keeps the newest the amount specified to keep.
        /// </summary>
        /// <param name="entriesToKeep"></param>
        public void DeleteFirstEntries(
            int entriesToKeep)
        {
            // No try/finally is used here, so if the delete throws, the lock-released entry is not
            // written, although the lock statement still releases the lock.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            lock(AbstractDataAccess.DatabaseLock)
            {
                InternalAccessor.DeleteFirstEntries(entriesToKeep);
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
        }

        /// <summary>
        /// Save a EntityLog
        /// </summary>
        /// <param name="dr">Data Row to Save</param>
        /// <returns>The entity ID of the saved EntityLog.</returns>
        public int SaveEntityLogEntry(
            LogData_V10.EntityLogsRow dr)
        {
            // The null check happens inside the lock, and this method writes no lock-taken or
            // lock-released entries.
            lock(AbstractDataAccess.DatabaseLock)
            {
                // A null row is logged and rejected with ArgumentException before any connection
                // is opened.
                if (dr == null)
                {
                    string message = "EntityLog is NULL. Can not save EntityLog.";
                    LogHelper.Logger.LogError("DataAccess - Log Storage", message);
                    throw new ArgumentException(message);
                }
            
                // Insert only uses the connection, so opening and closing it stays with this
                // method.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        InternalAccessor.Insert(conn, ref dr);
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                // Returns EntityLogEntityID as set on the incoming row, the ID of the entity that
                // was logged; Insert does not write any value back into dr.
                return dr.EntityLogEntityID;
            }
        }

        /// <summary>
        /// Deletes EntityLog entries that are older than a specified <paramref name="dt" />.
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>Number of rows deleted.</returns>
        public int DeleteLogEntriesOlderThan(
            DateTime dt)
        {
            // Same lock pattern as GetEntityLogEntries: the release entry is written in finally,
            // so it is logged whether the delete succeeds or throws.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                lock(AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteLogEntriesOlderThan(dt);
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }
    }

    #endregion
}
