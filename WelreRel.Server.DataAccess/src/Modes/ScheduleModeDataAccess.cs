/*
 * Reads, saves, deletes and activates schedule-mode rows in the ScheduleModes table and returns
 * them as rows of the typed DeviceData_V11 dataset. ScheduleModeDataAccess wraps each call in the
 * shared AbstractDataAccess.DatabaseLock, logs the lock, and passes the work to the nested
 * InternalAccessor, which holds the SQL. Saving picks Update or Insert by whether the row's ID is
 * already stored and returns the resulting ID. SetScheduleModeActive is the one path that makes a
 * mode the only active one: activating a mode clears the flag on every other row in the same
 * transaction. Insert and Update write ScheduleModeActive exactly as it is given on the row.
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

namespace WelreRel.Server.DataAccess.Modes
{
    /// <summary>
    /// Holds no state of its own; all instances share the static accessor and the one database
    /// lock.
    /// </summary>
    public sealed class ScheduleModeDataAccess
    {
        #region Members

        #region Public Methods

        /// <summary>
        /// Returns a new dataset whose ScheduleModes table holds every stored mode, read while the
        /// lock is held, so no save, delete or activation under the same lock can run in between.
        /// </summary>
        public DeviceData_V11 GetScheduleModes()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                // Logged after the lock statement has exited, on both the normal and the exception
                // path.
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Inserts or updates one mode and returns its ScheduleModeID. A null row is logged and
        /// rejected with ArgumentException before a connection is opened.
        /// </summary>
        public int SaveScheduleMode(DeviceData_V11.ScheduleModesRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "ScheduleMode is NULL. Can not save ScheduleMode.");
                        throw new ArgumentException("ScheduleMode is NULL. Can not save ScheduleMode.");
                    }

                    // The existence check and the write share this connection, which the finally
                    // closes even if the write throws.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Only an ID that is already stored leads to Update. Any other ID goes
                            // to Insert, which ignores dr's ID and reads the new one back.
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
                    // After an insert this is the key that Insert wrote into dr; after an update
                    // it is the ID the caller passed in.
                    return dr.ScheduleModeID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Returns the base accessor's result for deleting the mode with this ID, under the shared
        /// lock.
        /// </summary>
        public bool DeleteScheduleModeById(int id)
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
        /// <summary>
        /// Sets or clears the active flag for one mode under the shared lock.
        /// InternalAccessor.SetScheduleModeActive decides how the other rows are affected.
        /// </summary>
        public void SetScheduleModeActive(int id, bool active)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            lock (AbstractDataAccess.DatabaseLock)
            {
                InternalAccessor.SetScheduleModeActive(id, active);
            }
            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Static SQL helpers for ScheduleModes. The public methods call them only while
        /// DatabaseLock is held.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region DB methods

            /// <summary>
            /// Opens its own connection, reads every row into a fresh dataset, and closes the
            /// connection in the finally even if a row fails to convert.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                DeviceData_V11 ds = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT * FROM ScheduleModes";
                            using (DbDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    DeviceData_V11.ScheduleModesRow row = ds.ScheduleModes.NewScheduleModesRow();
                                    // The abbreviation is read with a plain cast, so a NULL
                                    // abbreviation fails here.
                                    row.ScheduleModeAbbreviation = (String)dr["ScheduleModeAbbreviation"];
                                    // Convert.ToBoolean turns a stored 0 into false and any other
                                    // number into true. The same holds for the other three flags.
                                    row.ScheduleModeActive = Convert.ToBoolean(dr["ScheduleModeActive"]);
                                    row.ScheduleModeCanBeDeleted = Convert.ToBoolean(dr["ScheduleModeCanBeDeleted"]);
                                    row.ScheduleModeEnabled = Convert.ToBoolean(dr["ScheduleModeEnabled"]);
                                    // Convert accepts any integer type the provider returns for
                                    // the key.
                                    row.ScheduleModeID = Convert.ToInt32(dr["ScheduleModeID"]);
                                    row.ScheduleModeReadOnly = Convert.ToBoolean(dr["ScheduleModeReadOnly"]);
                                    // Index, name and parameters are the nullable columns: a NULL
                                    // marks the row field as null instead of failing on
                                    // conversion.
                                    if (dr.IsDBNull("ScheduleModeIndex"))
                                        row.SetScheduleModeIndexNull();
                                    else row.ScheduleModeIndex = Convert.ToInt32(dr["ScheduleModeIndex"]);
                                    if (dr.IsDBNull("ScheduleModeName"))
                                        row.SetScheduleModeNameNull();
                                    else row.ScheduleModeName = (String)dr["ScheduleModeName"];
                                    if (dr.IsDBNull("ScheduleModeParameters"))
                                        row.SetScheduleModeParametersNull();
                                    else row.ScheduleModeParameters = (String)dr["ScheduleModeParameters"];

                                    ds.ScheduleModes.AddScheduleModesRow(row);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Close the current connection.
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }

                return ds;
            }
            /// <summary>
            /// Each branch runs in one transaction on a private connection, so either every UPDATE
            /// of a call takes effect or none does.
            /// </summary>
            internal static void SetScheduleModeActive(int id, bool active)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbTransaction tran = conn.BeginTransaction())
                        {
                            try
                            {
                                // Activation makes this mode the only active one. Example: with
                                // rows 1 (active), 2 and 3, calling with id 2 and true sets rows 1
                                // and 3 to 0 and row 2 to 1. With an id that matches no row, every
                                // mode ends up inactive.
                                if (active)
                                {
                                    // Other rows are cleared first, so after the next UPDATE only
                                    // the requested row can be active.
                                    using (var cmd = DataObjectFactory.GetCommand(conn))
                                    {
                                        cmd.CommandText = @"UPDATE ScheduleModes 
                                SET ScheduleModeActive = 0
                                WHERE ScheduleModeID <> @ScheduleModeID;";

                                        // Add some parameters.
                                        DbParameter parm1 = cmd.CreateParameter();
                                        parm1.ParameterName = "@ScheduleModeID";
                                        parm1.Value = id;
                                        cmd.Parameters.Add(parm1);

                                        cmd.ExecuteNonQuery();
                                    }

                                    using (var cmd = DataObjectFactory.GetCommand(conn))
                                    {
                                        cmd.CommandText = @"UPDATE ScheduleModes 
                                SET ScheduleModeActive = 1
                                WHERE ScheduleModeID = @ScheduleModeID;";

                                        // Add some parameters.
                                        DbParameter parm1 = cmd.CreateParameter();
                                        parm1.ParameterName = "@ScheduleModeID";
                                        parm1.Value = id;
                                        cmd.Parameters.Add(parm1);

                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // Deactivating touches only this row and leaves the others as
                                    // they are, so afterwards no mode may be active.
                                    using (var cmd = DataObjectFactory.GetCommand(conn))
                                    {
                                        cmd.CommandText = @"UPDATE ScheduleModes 
                                SET ScheduleModeActive = 0
                                WHERE ScheduleModeID = @ScheduleModeID;";

                                        // Add some parameters.
                                        DbParameter parm1 = cmd.CreateParameter();
                                        parm1.ParameterName = "@ScheduleModeID";
                                        parm1.Value = id;
                                        cmd.Parameters.Add(parm1);

                                        cmd.ExecuteNonQuery();
                                    }
                                }

                                // Commit comes after every UPDATE of the chosen branch, so a
                                // failure in the second activation UPDATE also undoes the first.
                                tran.Commit();
                            }
                            catch
                            {
                                // Any failure is rolled back and rethrown, and the outer finally
                                // still closes the connection.
                                tran.Rollback();
                                tran.Dispose();
                                throw;
                            }
                        }
                    }
                    finally
                    {
                        // Close the current connection.
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }
            /// <summary>
            /// Adds dr as a new mode and writes the generated key back into it. No duplicate-name
            /// check runs, and the active flag is stored as given, so inserting an active mode
            /// leaves the other modes' flags unchanged.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.ScheduleModesRow dr)
            {
                #region Insert 

                // ScheduleModeID is not in the column list, so the key comes from the database.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText = @"INSERT INTO ScheduleModes 
                        (ScheduleModeName, ScheduleModeAbbreviation, ScheduleModeIndex, ScheduleModeCanBeDeleted, ScheduleModeReadOnly, ScheduleModeActive, ScheduleModeParameters, ScheduleModeEnabled)
                        VALUES
                        (@ScheduleModeName, @ScheduleModeAbbreviation, @ScheduleModeIndex, @ScheduleModeCanBeDeleted, @ScheduleModeReadOnly, @ScheduleModeActive, @ScheduleModeParameters, @ScheduleModeEnabled)
                        ";

                    // Add some parameters.
                    DbParameter parm1 = cmd.CreateParameter();
                    DbParameter parm2 = cmd.CreateParameter();
                    DbParameter parm3 = cmd.CreateParameter();
                    DbParameter parm4 = cmd.CreateParameter();
                    DbParameter parm5 = cmd.CreateParameter();
                    DbParameter parm6 = cmd.CreateParameter();
                    DbParameter parm7 = cmd.CreateParameter();
                    DbParameter parm8 = cmd.CreateParameter();

                    #region Parameters setup

                    // Parameters are matched by name, so creating the abbreviation parameter first
                    // while the SQL lists the name first does not affect binding.
                    parm1.ParameterName = "@ScheduleModeAbbreviation";
                    parm2.ParameterName = "@ScheduleModeName";
                    parm3.ParameterName = "@ScheduleModeIndex";
                    parm4.ParameterName = "@ScheduleModeCanBeDeleted";
                    parm5.ParameterName = "@ScheduleModeReadOnly";
                    parm6.ParameterName = "@ScheduleModeActive";
                    parm7.ParameterName = "@ScheduleModeParameters";
                    parm8.ParameterName = "@ScheduleModeEnabled";



                    parm1.Value = dr.ScheduleModeAbbreviation;
                    // A null name or null parameters value is passed as DBNull, so those columns
                    // stay NULL.
                    parm2.Value = dr.IsScheduleModeNameNull() ? DBNull.Value : (Object)dr.ScheduleModeName;
                    // A null index is written as 0, so Get reads such a row back with
                    // ScheduleModeIndex 0 instead of a null index.
                    parm3.Value = dr.IsScheduleModeIndexNull() ? 0 : dr.ScheduleModeIndex;
                    parm4.Value = dr.ScheduleModeCanBeDeleted;
                    parm5.Value = dr.ScheduleModeReadOnly;
                    parm6.Value = dr.ScheduleModeActive;
                    parm7.Value = dr.IsScheduleModeParametersNull() ? DBNull.Value : (Object)dr.ScheduleModeParameters;
                    parm8.Value = dr.ScheduleModeEnabled;

                    #endregion

                    cmd.Parameters.Add(parm1);
                    cmd.Parameters.Add(parm2);
                    cmd.Parameters.Add(parm3);
                    cmd.Parameters.Add(parm4);
                    cmd.Parameters.Add(parm5);
                    cmd.Parameters.Add(parm6);
                    cmd.Parameters.Add(parm7);
                    cmd.Parameters.Add(parm8);

                    // Execute the query.
                    cmd.ExecuteNonQuery();
                }

                #endregion
                #region Get last inserted ID

                // Runs on the same connection right after the INSERT. The result becomes
                // dr.ScheduleModeID, which SaveScheduleMode returns.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText = GetLastIdQuery();

                    // Execute the query.
                    dr.ScheduleModeID = Convert.ToInt32(cmd.ExecuteScalar());
                }

                #endregion

            }
            /// <summary>
            /// Overwrites all eight data columns of the row with dr's ID, on the caller's
            /// connection and without a transaction. Throws DataException when the ID is not
            /// stored.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.ScheduleModesRow dr)
            {

                #region Validate

                // Attempt to load the entity, if it exists.
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException("ScheduleMode with supplied ID does not exist. Invalid ID " + dr.ScheduleModeID + ".");
                }

                #endregion

                #region Update ScheduleMode

                // ScheduleModeActive is written for this row only; other rows keep their flags,
                // unlike with SetScheduleModeActive.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Set the CommandText property to a query.
                    cmd.CommandText =
                        "UPDATE ScheduleModes SET ScheduleModeName=@ScheduleModeName, ScheduleModeAbbreviation=@ScheduleModeAbbreviation, ScheduleModeIndex=@ScheduleModeIndex, ScheduleModeCanBeDeleted=@ScheduleModeCanBeDeleted, ScheduleModeReadOnly=@ScheduleModeReadOnly, ScheduleModeActive=@ScheduleModeActive, ScheduleModeParameters=@ScheduleModeParameters, ScheduleModeEnabled=@ScheduleModeEnabled WHERE ScheduleModeID=@ScheduleModeID";

                    // Add some parameters.
                    DbParameter parm1 = cmd.CreateParameter();
                    DbParameter parm2 = cmd.CreateParameter();
                    DbParameter parm3 = cmd.CreateParameter();
                    DbParameter parm4 = cmd.CreateParameter();
                    DbParameter parm5 = cmd.CreateParameter();
                    DbParameter parm6 = cmd.CreateParameter();
                    DbParameter parm7 = cmd.CreateParameter();
                    DbParameter parm8 = cmd.CreateParameter();
                    DbParameter parm9 = cmd.CreateParameter();

                    #region Parameters setup

                    parm1.ParameterName = "@ScheduleModeAbbreviation";
                    parm2.ParameterName = "@ScheduleModeName";
                    parm3.ParameterName = "@ScheduleModeIndex";
                    parm4.ParameterName = "@ScheduleModeCanBeDeleted";
                    parm5.ParameterName = "@ScheduleModeReadOnly";
                    parm6.ParameterName = "@ScheduleModeActive";
                    parm7.ParameterName = "@ScheduleModeParameters";
                    parm8.ParameterName = "@ScheduleModeEnabled";
                    parm9.ParameterName = "@ScheduleModeID";



                    parm1.Value = dr.ScheduleModeAbbreviation;
                    parm2.Value = dr.IsScheduleModeNameNull() ? DBNull.Value : (Object)dr.ScheduleModeName;
                    // Same rule as Insert: a null index is stored as 0.
                    parm3.Value = dr.IsScheduleModeIndexNull() ? 0 : dr.ScheduleModeIndex;
                    parm4.Value = dr.ScheduleModeCanBeDeleted;
                    parm5.Value = dr.ScheduleModeReadOnly;
                    parm6.Value = dr.ScheduleModeActive;
                    parm7.Value = dr.IsScheduleModeParametersNull() ? DBNull.Value : (Object)dr.ScheduleModeParameters;
                    parm8.Value = dr.ScheduleModeEnabled;
                    parm9.Value = dr.ScheduleModeID;

                    #endregion

                    cmd.Parameters.Add(parm1);
                    cmd.Parameters.Add(parm2);
                    cmd.Parameters.Add(parm3);
                    cmd.Parameters.Add(parm4);
                    cmd.Parameters.Add(parm5);
                    cmd.Parameters.Add(parm6);
                    cmd.Parameters.Add(parm7);
                    cmd.Parameters.Add(parm8);
                    cmd.Parameters.Add(parm9);

                    // Execute the query.
                    cmd.ExecuteNonQuery();

                }

                #endregion
            }

            /// <summary>
            /// Deletes by key through the base accessor. It passes the table name with parallel
            /// arrays of key column names and key values, here one of each.
            /// </summary>
            internal static bool DeleteById(Int32 id)
            {
                // Table name of the entity.
                const String tableName = "ScheduleModes";

                // Primary key(s).
                var pkId = new[] { "ScheduleModeId" };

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
