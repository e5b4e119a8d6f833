/*
 * Reads, saves and deletes device-state rows in the DeviceStates table and hands them to callers
 * as rows of the typed DeviceData_V11 dataset. Each public method on DeviceStateDataAccess takes
 * the shared AbstractDataAccess.DatabaseLock, logs when the lock is taken and released, and passes
 * the work to the nested InternalAccessor, whose static methods hold the SQL. Saving picks update
 * or insert by asking the base accessor whether the row's ID is already stored. It then returns
 * the ID the row ends up with, so an insert gives back the key read from the database. Get and the
 * save path each open their own connection from DataObjectFactory and close it before returning.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;
using System.Reflection;

namespace WelreRel.Server.DataAccess.Devices
{
    /// <summary>
    /// Holds no state of its own: every instance uses the same static accessor and the same lock,
    /// so separate instances give no isolation from each other.
    /// </summary>
    public sealed class DeviceStateDataAccess
    {
        #region Members

        #region Public Methods

        /// <summary>
        /// Returns a new dataset whose DeviceStates table holds every stored row. The lock is held
        /// for the whole read, so no save or delete that takes the same lock can run in between.
        /// </summary>
        public DeviceData_V11 GetDeviceStates()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                // DatabaseLock is the same lock used by ScheduleModeDataAccess and
                // DataObjectFactory.RunScript, so this read waits for any of them that holds it.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                // This runs after the lock statement has already exited, so the release is logged
                // once the lock is free, on both the normal and the exception path.
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Inserts or updates one row and returns its DeviceStateID: the unchanged ID after an
        /// update, or the ID read back from the database after an insert. A null row is logged and
        /// rejected with ArgumentException before any connection is opened.
        /// </summary>
        public int SaveDeviceState(DeviceData_V11.DeviceStatesRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "DeviceState is NULL. Can not save DeviceState.");
                        throw new ArgumentException("DeviceState is NULL. Can not save DeviceState.");
                    }

                    // The existence check and the write run on this one connection, which is
                    // opened here and closed in the finally even when Update or Insert throws.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Update is chosen only when a row with this ID is already stored. Any
                            // other ID goes to Insert, which leaves the ID out of the INSERT and
                            // reads the new one back.
                            if (InternalAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            // Close the current connection.
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    // Insert writes the new key into dr, so this returns the database's ID for a
                    // new row and the caller's ID for an updated one.
                    return dr.DeviceStateID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Returns whatever the base accessor's DeleteById reports, under the same shared lock as
        /// reads and saves.
        /// </summary>
        public bool DeleteDeviceStateById(int id)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Static SQL helpers for DeviceStates. The public methods call them only while holding
        /// DatabaseLock, and the helpers that take a connection expect it to be open already.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region DB methods

            /// <summary>
            /// Reports whether another row already uses this name, skipping the row with the given
            /// ID so a row keeping its own name is not counted. Example: with rows (1, "A") and (2,
            /// "B"), name "A" with id 1 gives false and name "A" with id 5 gives true.
            /// </summary>
            internal static bool EntityWithNameButDifferentIdExists(DbConnection conn, Int32 id, String name)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText = "SELECT * FROM DeviceStates WHERE DeviceStateName=@DeviceStateName AND DeviceStateID <> @DeviceStateID";

                    // Add some parameters.
                    DbParameter parm1 = cmd.CreateParameter();
                    DbParameter parm2 = cmd.CreateParameter();

                    #region Parameters setup

                    // Parameters bind by name, so the order they are created and added in need not
                    // follow the SQL text.
                    parm1.ParameterName = "@DeviceStateID";
                    parm2.ParameterName = "@DeviceStateName";
                    parm1.Value = id;
                    parm2.Value = name;

                    #endregion

                    cmd.Parameters.Add(parm1);
                    cmd.Parameters.Add(parm2);

                    // Execute the query.
                    Object res = cmd.ExecuteScalar();

                    // ExecuteScalar gives null only when no row matches. A matching row still
                    // counts as found even if its first column is NULL, because that comes back as
                    // DBNull.Value.
                    return (res != null);
                }
            }
            /// <summary>
            /// Builds a fresh dataset on every call, so callers get a snapshot; changes made to it
            /// reach the table only if a row is passed to SaveDeviceState.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                DeviceData_V11 ds = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                    {
                        cmd.CommandText = "SELECT * FROM DeviceStates";
                        using (DbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                DeviceData_V11.DeviceStatesRow row = ds.DeviceStates.NewDeviceStatesRow();
                                // Convert is used instead of a cast, so any integer type the
                                // provider returns for the key is accepted.
                                row.DeviceStateID = Convert.ToInt32(dr["DeviceStateID"]);
                                // The name is read with a plain cast, so a NULL name in the table
                                // fails here with an invalid cast.
                                row.DeviceStateName = (String)dr["DeviceStateName"];
                                // The index is put on the row as text through ToString, so a
                                // numeric 0 in the column comes back as "0".
                                if (dr.IsDBNull("DeviceStateIndex"))
                                    row.SetDeviceStateIndexNull();
                                else row.DeviceStateIndex = dr["DeviceStateIndex"].ToString();
                                // A NULL parameters column marks the row field as null instead of
                                // throwing on the cast.
                                if (dr.IsDBNull("DeviceStateParameters"))
                                    row.SetDeviceStateParametersNull();
                                else row.DeviceStateParameters = (String)dr["DeviceStateParameters"];

                                ds.DeviceStates.Rows.Add(row);
                            }
                        }
                    }

                    // Close the current connection.
                    if (conn != null && conn.State == ConnectionState.Open)
                        conn.Close();
                }

                return ds;
            }
            /// <summary>
            /// Adds dr as a new row and writes the generated key back into it. If another row
            /// already has the same name, it logs and throws InvalidOperationException.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.DeviceStatesRow dr)
            {
                // When this is reached from SaveDeviceState, dr's ID is not stored yet, so any
                // existing row with the same name blocks the insert.
                if (EntityWithNameButDifferentIdExists(conn, dr.DeviceStateID, dr.DeviceStateName))
                {
                    String msg = string.Format("An attempt was made to insert a new entity with the same name as an already existing entity. Tried to insert name {0}.", dr.DeviceStateName);
                    LogHelper.Logger.LogError("DataAccess - Entity Storage", msg);
                    throw new InvalidOperationException(msg);
                }

                #region Insert 

                // DeviceStateID is left out of the column list, so the key comes from the database
                // and not from dr.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText = @"INSERT INTO DeviceStates 
                                (DeviceStateName, DeviceStateIndex, DeviceStateParameters)
                                VALUES
                                (@DeviceStateName, @DeviceStateIndex, @DeviceStateParameters)
                                ";

                    // Add some parameters.
                    DbParameter parm1 = cmd.CreateParameter();
                    DbParameter parm2 = cmd.CreateParameter();
                    DbParameter parm3 = cmd.CreateParameter();

                    #region Parameters setup

                    parm1.ParameterName = "@DeviceStateName";
                    parm2.ParameterName = "@DeviceStateIndex";
                    parm3.ParameterName = "@DeviceStateParameters";



                    parm1.Value = dr.DeviceStateName;
                    // A null index is written as 0, not as NULL. When Get reads such a row back,
                    // its DeviceStateIndex is "0" rather than null.
                    parm2.Value = dr.IsDeviceStateIndexNull() ? (Object)0 : dr.DeviceStateIndex;
                    // Unlike the index, a null parameters value is kept as DBNull, so that column
                    // stays NULL.
                    parm3.Value = dr.IsDeviceStateParametersNull() ? DBNull.Value : (Object)dr.DeviceStateParameters;

                    #endregion

                    cmd.Parameters.Add(parm1);
                    cmd.Parameters.Add(parm2);
                    cmd.Parameters.Add(parm3);

                    // Execute the query.
                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region Get last inserted ID

                // Runs on the same connection right after the INSERT and stores the result in dr;
                // this is how SaveDeviceState learns the new ID.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText = GetLastIdQuery();

                    // Execute the query.
                    dr.DeviceStateID = Convert.ToInt32(cmd.ExecuteScalar());
                }

                #endregion

            }
            /// <summary>
            /// Overwrites the name, index and parameters of the row with dr's ID, inside a
            /// transaction on conn. Throws DataException when no row with that ID exists.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.DeviceStatesRow dr)
            {
                // If this block is left before Commit, because of the missing-ID exception or a
                // failing UPDATE, the transaction is disposed without being committed.
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    #region Validate

                    // Attempt to load the entity, if it exists.
                    if (!EntityWithIdExists(conn, dr))
                    {
                        throw new DataException("DeviceState with supplied ID does not exist. Invalid ID " + dr.DeviceStateID + ".");
                    }

                    #endregion

                    #region Update DeviceState

                    using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                    {
                        // Set the CommandText property to a query.
                        cmd.CommandText =
                            "UPDATE DeviceStates SET DeviceStateName=@DeviceStateName, DeviceStateIndex=@DeviceStateIndex, DeviceStateParameters=@DeviceStateParameters WHERE DeviceStateID=@DeviceStateID";

                        // Add some parameters.
                        DbParameter parm1 = cmd.CreateParameter();
                        DbParameter parm2 = cmd.CreateParameter();
                        DbParameter parm3 = cmd.CreateParameter();
                        DbParameter parm4 = cmd.CreateParameter();

                        #region Parameters setup

                        parm1.ParameterName = "@DeviceStateID";
                        parm2.ParameterName = "@DeviceStateName";
                        parm3.ParameterName = "@DeviceStateIndex";
                        parm4.ParameterName = "@DeviceStateParameters";



                        parm1.Value = dr.DeviceStateID;
                        parm2.Value = dr.DeviceStateName;
                        // Same null-index rule as Insert: a null index is written as 0.
                        parm3.Value = dr.IsDeviceStateIndexNull() ? (Object)0 : dr.DeviceStateIndex;
                        parm4.Value = dr.IsDeviceStateParametersNull() ? DBNull.Value : (Object)dr.DeviceStateParameters;

                        #endregion

                        cmd.Parameters.Add(parm1);
                        cmd.Parameters.Add(parm2);
                        cmd.Parameters.Add(parm3);
                        cmd.Parameters.Add(parm4);

                        // Execute the query.
                        cmd.ExecuteNonQuery();
                        // Commit comes last and is reached only if the UPDATE ran without
                        // throwing.
                        tran.Commit();

                    }
                }

                #endregion
            }

            /// <summary>
            /// Deletes by key through the base accessor. The table name, key column names and key
            /// values are passed as parallel values, here one key column paired with the single id.
            /// </summary>
            internal static bool DeleteById(Int32 id)
            {
                // Table name of the entity.
                const String tableName = "DeviceStates";

                // Primary key(s).
                var pkId = new[] { "DeviceStateId" };

                // Entity ID(s) that the caller supplied.
                var idList = new Object[] { id };

                return AbstractEntityDataAccessor.DeleteById(tableName, pkId, idList);
            }

            #endregion
        }

        #endregion

        #endregion
    }
}
