/*
 * Persists scheduled scenario rows in the ScheduledScenarios table. A public facade wraps each
 * call in the shared AbstractDataAccess.DatabaseLock and writes lock-taken and lock-released
 * entries around it. Reads fill a typed DeviceData_V11 table. Saves decide between update and
 * insert by asking the base AbstractEntityDataAccessor whether the row's ID already exists.
 * Inserts read the generated ID back into the row so the caller gets it as the return value.
 * Deletes either clear the whole table inside a transaction or remove one row by ID through the
 * base class helper. Each facade call opens its own connection and closes it in a finally block.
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

namespace WelreRel.Server.DataAccess.Scenarios
{
    #region ScheduledScenarioDataAccess

    /// <summary>
    /// ScheduledScenario Data Access operations a service contract.
    /// </summary>
    public sealed class ScheduledScenarioDataAccess  
    {
        #region Accessors
            
        /// <summary>
        /// Internal accessor. Provides translation between data-layer and database-layer
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        { 
            #region Delete


            /// <summary>
            /// Deletes all ScheduledScenarios from the database.
            /// </summary>
            internal static int Delete(
                )
            {
                // GetConnection(true) is used without an Open call, so the transaction below
                // expects an already open connection.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        // The transaction is begun and disposed alongside the command; if
                        // ExecuteNonQuery throws, Commit is skipped and disposing the transaction
                        // ends it without committing.
                        using (DbTransaction txn = conn.BeginTransaction())
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "DELETE FROM ScheduledScenarios;";

                            // Returns the provider's count of deleted rows, 0 for an empty table.
                            int rowsActioned = cmd.ExecuteNonQuery();

                            txn.Commit();
                            return rowsActioned;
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

            #region Get

            /// <summary>
            /// Gets all of the ScheduledScenarios
            /// </summary>
            internal static DeviceData_V11 Get(
                )
            {
                // Every row is copied into a fresh typed dataset, so callers receive a snapshot
                // detached from the connection.
                DeviceData_V11 ds = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // No ORDER BY is given, so row order is whatever the database returns
                            // and callers must not rely on it.
                            cmd.CommandText = "SELECT * FROM ScheduledScenarios";
                            using (DbDataReader rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    var dr = ds.ScheduledScenarios.NewScheduledScenariosRow();
                                    // Both scenario IDs are read without a null check and are
                                    // treated as required; a NULL there makes Convert.ToInt32
                                    // throw.
                                    dr.ScheduledScenarioID = Convert.ToInt32(rdr["ScheduledScenarioID"]);
                                    dr.ScheduledScenarioScenarioID = Convert.ToInt32(rdr["ScheduledScenarioScenarioID"]);
                                    // The previous and next scenario links and both timestamps may
                                    // be NULL; each is mapped to the typed row's null flag rather
                                    // than converted.
                                    if (rdr.IsDBNull("ScheduledScenarioNextScenarioID")) dr.SetScheduledScenarioNextScenarioIDNull();
                                    else dr.ScheduledScenarioNextScenarioID = Convert.ToInt32(rdr["ScheduledScenarioNextScenarioID"]);
                                    if (rdr.IsDBNull("ScheduledScenarioPreviousScenarioID")) dr.SetScheduledScenarioPreviousScenarioIDNull();
                                    else dr.ScheduledScenarioPreviousScenarioID = Convert.ToInt32(rdr["ScheduledScenarioPreviousScenarioID"]);
                                    if (rdr.IsDBNull("ScheduledScenarioStarted")) dr.SetScheduledScenarioStartedNull();
                                    else dr.ScheduledScenarioStarted = Convert.ToDateTime(rdr["ScheduledScenarioStarted"]);
                                    if (rdr.IsDBNull("ScheduledScenarioEnds")) dr.SetScheduledScenarioEndsNull();
                                    else dr.ScheduledScenarioEnds = Convert.ToDateTime(rdr["ScheduledScenarioEnds"]);
                                    ds.ScheduledScenarios.AddScheduledScenariosRow(dr);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                return ds;
            }

            #endregion

            #region Insert, Update

            /// <summary>
            /// Insert a new ScheduledScenario.
            /// </summary>
            /// <param name="conn">The conn.</param>
            /// <param name="dr">The dr.</param>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.ScheduledScenariosRow dr)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // ScheduledScenarioID is left out of the column list, so the database
                    // generates it; the second command below reads it back.
                    cmd.CommandText = @"INSERT INTO ScheduledScenarios 
                                    (ScheduledScenarioScenarioID, ScheduledScenarioPreviousScenarioID, ScheduledScenarioNextScenarioID, ScheduledScenarioStarted, ScheduledScenarioEnds)
                                    VALUES
                                    (@ScheduledScenarioScenarioID, @ScheduledScenarioPreviousScenarioID, @ScheduledScenarioNextScenarioID, @ScheduledScenarioStarted, @ScheduledScenarioEnds)
                                    ";

                    DbParameter pScheduledScenarioScenarioID = cmd.CreateParameter();
                    DbParameter pScheduledScenarioPreviousScenarioID = cmd.CreateParameter();
                    DbParameter pScheduledScenarioNextScenarioID = cmd.CreateParameter();
                    DbParameter pScheduledScenarioStarted = cmd.CreateParameter();
                    DbParameter pScheduledScenarioEnds = cmd.CreateParameter();

                    pScheduledScenarioScenarioID.ParameterName = "@ScheduledScenarioScenarioID";
                    pScheduledScenarioPreviousScenarioID.ParameterName = "@ScheduledScenarioPreviousScenarioID";
                    pScheduledScenarioNextScenarioID.ParameterName = "@ScheduledScenarioNextScenarioID";
                    pScheduledScenarioStarted.ParameterName = "@ScheduledScenarioStarted";
                    pScheduledScenarioEnds.ParameterName = "@ScheduledScenarioEnds";
                    pScheduledScenarioScenarioID.Value = dr.ScheduledScenarioScenarioID;
                    // Each nullable field is checked on the typed row first, because reading an
                    // unset nullable property would throw; unset fields are sent as DBNull.Value.
                    pScheduledScenarioPreviousScenarioID.Value = dr.IsScheduledScenarioPreviousScenarioIDNull() ? DBNull.Value : (object)dr.ScheduledScenarioPreviousScenarioID;
                    pScheduledScenarioNextScenarioID.Value = dr.IsScheduledScenarioNextScenarioIDNull() ? DBNull.Value : (object)dr.ScheduledScenarioNextScenarioID;
                    pScheduledScenarioStarted.Value = dr.IsScheduledScenarioStartedNull() ? DBNull.Value : (object)dr.ScheduledScenarioStarted;
                    pScheduledScenarioEnds.Value = dr.IsScheduledScenarioEndsNull() ? DBNull.Value : (object)dr.ScheduledScenarioEnds;
                    cmd.Parameters.Add(pScheduledScenarioScenarioID);
                    cmd.Parameters.Add(pScheduledScenarioPreviousScenarioID);
                    cmd.Parameters.Add(pScheduledScenarioNextScenarioID);
                    cmd.Parameters.Add(pScheduledScenarioStarted);
                    cmd.Parameters.Add(pScheduledScenarioEnds);
                    cmd.ExecuteNonQuery();
                }

                //Assign ScheduledScenario ID to added row.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // GetLastIdQuery comes from the base accessor and runs on the same connection
                    // straight after the INSERT, with no other statement issued on that connection
                    // in between.
                    cmd.CommandText = GetLastIdQuery();
                    // Writing the ID into dr is how the generated key reaches
                    // SaveScheduledScenario, which returns dr.ScheduledScenarioID after the call.
                    dr.ScheduledScenarioID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// Update an existing ScheduledScenario.
            /// </summary>
            /// <param name="conn">The conn.</param>
            /// <param name="dr">The dr.</param>
            internal static void Update(DbConnection conn, ref DeviceData_V11.ScheduledScenariosRow dr)
            {
                // The existence check and the UPDATE share this transaction; if the check throws,
                // the transaction is disposed without committing.
                using (DbTransaction txn = conn.BeginTransaction())
                {
                    // Re-checks existence, even though SaveScheduledScenario only calls Update
                    // after the same check succeeds, so a direct caller with an unknown ID gets a
                    // DataException naming that ID.
                    if (!EntityWithIdExists(conn, dr))
                        throw new DataException(String.Concat("ScheduledScenario with supplied ID does not exist. ",
                                                              "Invalid ID ", dr.ScheduledScenarioID, "."));

                    using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                    {
                        // Every column is overwritten from the row, so a field left null on dr
                        // clears the stored value rather than keeping it.
                        cmd.CommandText = @"UPDATE ScheduledScenarios SET ScheduledScenarioScenarioID=@ScheduledScenarioScenarioID, ScheduledScenarioPreviousScenarioID=@ScheduledScenarioPreviousScenarioID, ScheduledScenarioNextScenarioID=@ScheduledScenarioNextScenarioID, ScheduledScenarioStarted=@ScheduledScenarioStarted, ScheduledScenarioEnds=@ScheduledScenarioEnds WHERE ScheduledScenarioID=@ScheduledScenarioID";


                        DbParameter pScheduledScenarioScenarioID = cmd.CreateParameter();
                        DbParameter pScheduledScenarioPreviousScenarioID = cmd.CreateParameter();
                        DbParameter pScheduledScenarioNextScenarioID = cmd.CreateParameter();
                        DbParameter pScheduledScenarioStarted = cmd.CreateParameter();
                        DbParameter pScheduledScenarioEnds = cmd.CreateParameter();
                        DbParameter pScheduledScenarioID = cmd.CreateParameter();
                        pScheduledScenarioScenarioID.ParameterName = "@ScheduledScenarioScenarioID";
                        pScheduledScenarioPreviousScenarioID.ParameterName = "@ScheduledScenarioPreviousScenarioID";
                        pScheduledScenarioNextScenarioID.ParameterName = "@ScheduledScenarioNextScenarioID";
                        pScheduledScenarioStarted.ParameterName = "@ScheduledScenarioStarted";
                        pScheduledScenarioEnds.ParameterName = "@ScheduledScenarioEnds";
                        pScheduledScenarioID.ParameterName = "@ScheduledScenarioID";
                        pScheduledScenarioScenarioID.Value = dr.ScheduledScenarioScenarioID;
                        pScheduledScenarioPreviousScenarioID.Value = dr.IsScheduledScenarioPreviousScenarioIDNull() ? DBNull.Value : (object)dr.ScheduledScenarioPreviousScenarioID;
                        pScheduledScenarioNextScenarioID.Value = dr.IsScheduledScenarioNextScenarioIDNull() ? DBNull.Value : (object)dr.ScheduledScenarioNextScenarioID;
                        pScheduledScenarioStarted.Value = dr.IsScheduledScenarioStartedNull() ? DBNull.Value : (object)dr.ScheduledScenarioStarted;
                        pScheduledScenarioEnds.Value = dr.IsScheduledScenarioEndsNull() ? DBNull.Value : (object)dr.ScheduledScenarioEnds;
                        // The WHERE key comes from the row's own ID, so Update never changes a
                        // row's ScheduledScenarioID.
                        pScheduledScenarioID.Value = dr.ScheduledScenarioID;
                        cmd.Parameters.Add(pScheduledScenarioScenarioID);
                        cmd.Parameters.Add(pScheduledScenarioPreviousScenarioID);
                        cmd.Parameters.Add(pScheduledScenarioNextScenarioID);
                        cmd.Parameters.Add(pScheduledScenarioStarted);
                        cmd.Parameters.Add(pScheduledScenarioEnds);
                        cmd.Parameters.Add(pScheduledScenarioID);

                        cmd.ExecuteNonQuery();
                        // Commit is the last step; an exception from ExecuteNonQuery skips it, and
                        // disposing the transaction leaves the update uncommitted.
                        txn.Commit();
                    }
                }
            }

            #endregion

            #region DeleteById

            /// <summary cref="ScheduledScenarioDataAccess.DeleteScheduledScenarioById" />
            internal static bool DeleteById(int id)
            {
                // Passes the table name, the key column name and its value as parallel arrays to
                // the base DeleteById, and returns that method's result unchanged.
                return DeleteById("ScheduledScenarios", new[] { "ScheduledScenarioId" }, new object[] { id });
            }

            #endregion

        }

        #endregion

        /// <summary>
        /// Gets all ScheduledScenarios.
        /// </summary>
        /// <returns>ScheduledScenarios</returns>
        public DeviceData_V11 GetScheduledScenarios()
        {
            // Log, lock, delegate and log-release in finally: the release entry is written whether
            // the read returns or throws.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                // Holding DatabaseLock keeps this read from overlapping writes made through any
                // other data access class that uses the same lock.
                lock(AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes all ScheduledScenarios in database
        /// </summary>
        public int DeleteScheduledScenarios(
            )
        {
            // The full-table delete runs under the lock, so a concurrent save through this class
            // cannot interleave with it.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                lock(AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Delete();
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Save a ScheduledScenario
        /// </summary>
        /// <param name="dr">Data Row to Save</param>
        /// <returns>The ScheduledScenario ID of the saved ScheduledScenario.</returns>
        public int SaveScheduledScenario(
            DeviceData_V11.ScheduledScenariosRow dr)
        {
            // The whole check-then-write sequence runs inside one lock, so no other call through
            // DatabaseLock can insert the same ID between the existence check and the write.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                lock(AbstractDataAccess.DatabaseLock)
                {
                    // A null row is logged and rejected with ArgumentException before any
                    // connection is opened.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "ScheduledScenario is NULL. Can not save ScheduledScenario.");
                        throw new ArgumentException("ScheduledScenario is NULL. Can not save ScheduledScenario.");
                    }
            
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // A row whose ID is not in the table takes the insert path and gets a
                            // new database-generated ID; for example, a new row carrying 0 comes
                            // back with whatever ID the database assigned.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    // Read after the connection closes; on the insert path this is the ID Insert
                    // just wrote into dr, on the update path the unchanged existing ID.
                    return dr.ScheduledScenarioID;
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes a ScheduledScenario with the specified ID.
        /// </summary>
        /// <returns>True/False</returns>
        public bool DeleteScheduledScenarioById(int id)
        {
            // Same lock and logging wrapper as the other facade methods; the boolean comes
            // straight from the base DeleteById.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try {
                lock(AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteById(id);
                }
            } finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
            
        }


    }
    #endregion
}
