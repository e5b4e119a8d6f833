/*
 * Reads, saves and deletes rows of the DeviceActions table through the strongly typed
 * DeviceData_V11 dataset. Each public method logs, takes the shared
 * AbstractDataAccess.DatabaseLock and then hands the work to the nested InternalAccessor, whose
 * static methods build parameterized SQL commands. Saving opens one connection and passes it
 * through the existence check, the duplicate-name check and the insert or update, so those steps
 * run one after another on that connection while the lock is held. Reading opens its own
 * connection and rebuilds each row column by column, turning database NULLs into the typed row's
 * null flags.
 */
namespace WelreRel.Server.DataAccess.Devices
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Reflection;

    using WelreRel.Common.Helpers;
    using WelreRel.Server.DataAccess.Factories;
    using WelreRel.Server.DataAccess.Schemas;

    /// <summary>
    /// DataAccess object for Device Action datatable created via the type-safe DataSet.
    /// <remarks>
    /// Specifically includes the insert/update/delete/select methods for the DeviceActions table of SQLite3
    /// </remarks>
    /// </summary>
    public sealed class DeviceActionDataAccess
    {
        #region Public methods

        /// <summary>
        /// Gets all actions stored in the DeviceActions table and populates a strong typed DeviceData_V11 dataset.
        /// </summary>
        /// <returns>
        /// The <see cref="DeviceData_V11"/>, strong typed populated DataSet.
        /// </returns>
        public DeviceData_V11 GetDeviceActions()
        {
            // The "taken" entry is written before the lock statement runs, so it marks the attempt
            // to take the lock, not the moment it is granted; a thread blocked on the lock has
            // already logged it.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            // The lock sits inside this try, so the finally below logs the release only after the
            // lock has been exited, whether Get returned or threw.
            try
            {
                // Every public method in this class locks on the same static object, and so does
                // DevicePowerConsumptionDataAccess, so reads, saves and deletes through either
                // class never run at the same time.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Get opens, uses and closes its own connection, so nothing from this call
                    // stays open after the lock is released.
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Saves the specified strong typed DeviceActions instance.
        /// </summary>
        /// <param name="dr">
        /// The DeviceAction DataRow containing all information to be persisted.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>, returns the ID of the inserted/updated DeviceAction.
        /// </returns>
        public int SaveDeviceAction(DeviceData_V11.DeviceActionsRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The null check runs inside the lock, so the lock is taken and released, with
                    // both log entries, even when the call fails with ArgumentException.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "DeviceAction is NULL. Can not save DeviceAction.");

                        throw new ArgumentException("DeviceAction is NULL. Can not save DeviceAction.");
                    }

                    // One connection is shared by the existence check and by Insert or Update,
                    // which in turn run their own checks and the last-ID query on it; no other
                    // thread can use the database in between because the lock is held.
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // The base-class check on the row's ID picks the path: an ID found in
                            // the table means overwrite that row, otherwise a new row is inserted
                            // and the database assigns a new ID.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                            {
                                InternalAccessor.Update(conn, ref dr);
                            }
                            else
                            {
                                InternalAccessor.Insert(conn, ref dr);
                            }
                        }
                        finally
                        {
                            // Closing only when the state is Open avoids calling Close on a
                            // connection that failed to open; the using block still disposes the
                            // connection afterwards.
                            if (conn != null && conn.State == ConnectionState.Open)
                            {
                                conn.Close();
                            }
                        }
                    }

                    // Insert writes the database-assigned ID back into the same row object, so
                    // after an insert this returns the new ID, not whatever ID the row held when
                    // it was passed in.
                    return dr.DeviceActionID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes the DeviceAction identified by the specified ID.
        /// </summary>
        /// <param name="id">
        /// The DeviceAction ID.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>, returns True if the DeviceAction is found and deleted, False otherwise. 
        /// </returns>
        public bool DeleteDeviceActionById(int id)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The delete runs under the same lock; the bool comes straight from the
                    // inherited DeleteById helper, which is given the table name, the key column
                    // and the ID.
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Internal access class

        /// <summary>
        /// Internal collection of DataAccess functionality specific to Device Action entities.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
#pragma warning disable 1591
            /// <summary>
            /// Tells whether a row other than the given ID already uses the name. Example: the
            /// table holds ID 3 named "Open"; asking for ID 7 and name "Open" finds row 3 and
            /// returns true, while asking for ID 3 and name "Open" excludes row 3 and returns
            /// false.
            /// </summary>
            internal static bool EntityWithNameButDifferentIdExists(
                DbConnection conn, 
                int id, 
                string name)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = 
                        "SELECT * FROM DeviceActions " 
                        + "WHERE DeviceActionName=@DeviceActionName " 
                        + "AND DeviceActionID <> @DeviceActionID";
                
                    DbParameter idParam = cmd.CreateParameter();
                    DbParameter nameParam = cmd.CreateParameter();
                    idParam.ParameterName = "@DeviceActionID";
                    nameParam.ParameterName = "@DeviceActionName";
                    idParam.Value = id;
                    nameParam.Value = name;
                    cmd.Parameters.Add(idParam);
                    cmd.Parameters.Add(nameParam);

                    // ExecuteScalar yields the first column of the first matching row, or null
                    // when no row matches, so a non-null result means at least one other row
                    // carries the name.
                    return cmd.ExecuteScalar() != null;
                }
            }

            /// <summary>
            /// Builds a fresh dataset and fills its DeviceActions table from every database row; no
            /// filter or ordering is applied, so rows come back in whatever order the database
            /// returns them.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                DeviceData_V11 deviceData = new DeviceData_V11();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT * FROM DeviceActions";
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    DeviceData_V11.DeviceActionsRow deviceActions = deviceData.DeviceActions.NewDeviceActionsRow();
                                    // Booleans are read through Convert.ToBoolean, so a numeric
                                    // column value maps to true when nonzero and false when zero.
                                    deviceActions.DeviceActionCanBeDeleted = Convert.ToBoolean(reader["DeviceActionCanBeDeleted"]);
                                    deviceActions.DeviceActionID = Convert.ToInt32(reader["DeviceActionID"]);
                                    deviceActions.DeviceActionIndex = Convert.ToInt32(reader["DeviceActionIndex"]);
                                    // ID, index, name and the two flags are read without a null
                                    // check; a NULL in any of them makes the cast or Convert call
                                    // throw and ends the whole read.
                                    deviceActions.DeviceActionName = (string)reader["DeviceActionName"];
                                    deviceActions.DeviceActionReadOnly = Convert.ToBoolean(reader["DeviceActionReadOnly"]);

                                    // Only the parameters text and the resulting device state ID
                                    // are optional; for them a database NULL sets the row's null
                                    // flag instead of a value, which the Insert and Update methods
                                    // turn back into DBNull.
                                    if (reader.IsDBNull("DeviceActionParameters"))
                                    {
                                        deviceActions.SetDeviceActionParametersNull();
                                    }
                                    else
                                    {
                                        deviceActions.DeviceActionParameters = (string)reader["DeviceActionParameters"];
                                    }

                                    if (reader.IsDBNull("DeviceActionResultingDeviceStateID"))
                                    {
                                        deviceActions.SetDeviceActionResultingDeviceStateIDNull();
                                    }
                                    else
                                    {
                                        deviceActions.DeviceActionResultingDeviceStateID = 
                                            Convert.ToInt32(reader["DeviceActionResultingDeviceStateID"]);
                                    }
                                    
                                    // NewDeviceActionsRow only creates a detached row; adding it
                                    // attaches it to the table. No AcceptChanges is called, so the
                                    // returned rows keep the Added row state.
                                    deviceData.DeviceActions.Rows.Add(deviceActions);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open) { conn.Close(); }
                    }
                }

                return deviceData;
            }

            /// <summary>
            /// The duplicate-name check runs before the INSERT, using the row's current ID; a clash
            /// is logged and throws InvalidOperationException, and nothing is written.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.DeviceActionsRow dr)
            {
                // Example: a row named "Open" already has ID 3. Saving a new row named "Open"
                // whose ID is not 3 finds that row, and the insert is refused.
                if (EntityWithNameButDifferentIdExists(conn, dr.DeviceActionID, dr.DeviceActionName))
                {
                    string message =
                        $"An attempt was made to insert a new entity with the same name as an already existing entity. "
                        + $"Tried to insert name {dr.DeviceActionName}.";

                    LogHelper.Logger.LogError("DataAccess - Entity Storage", message);
                    throw new InvalidOperationException(message);
                }
                
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // The ID column is left out of the column list, so the database assigns it;
                    // the row's own ID value is not stored by this statement.
                    cmd.CommandText =
                        "INSERT INTO DeviceActions \r\n" +
                        "                                (DeviceActionName, DeviceActionIndex, DeviceActionCanBeDeleted, DeviceActionReadOnly, DeviceActionParameters, DeviceActionResultingDeviceStateID)\r\n" +
                        "                                VALUES\r\n" +
                        "                                (@DeviceActionName, @DeviceActionIndex, @DeviceActionCanBeDeleted, @DeviceActionReadOnly, @DeviceActionParameters, @DeviceActionResultingDeviceStateID)\r\n" +
                        "                                ";

                    DbParameter deviceActionNameParam = cmd.CreateParameter();
                    DbParameter deviceActionCanBeDeletedParam = cmd.CreateParameter();
                    DbParameter deviceActionReadOnlyParam = cmd.CreateParameter();
                    DbParameter deviceActionParametersParam = cmd.CreateParameter();
                    DbParameter deviceActionResultingDeviceStateIDParam = cmd.CreateParameter();
                    DbParameter deviceActionIndexParam = cmd.CreateParameter();

                    deviceActionNameParam.ParameterName = "@DeviceActionName";
                    deviceActionCanBeDeletedParam.ParameterName = "@DeviceActionCanBeDeleted";
                    deviceActionReadOnlyParam.ParameterName = "@DeviceActionReadOnly";
                    deviceActionParametersParam.ParameterName = "@DeviceActionParameters";
                    deviceActionResultingDeviceStateIDParam.ParameterName = "@DeviceActionResultingDeviceStateID";
                    deviceActionIndexParam.ParameterName = "@DeviceActionIndex";

                    deviceActionNameParam.Value = dr.DeviceActionName;
                    deviceActionCanBeDeletedParam.Value = dr.DeviceActionCanBeDeleted;
                    deviceActionReadOnlyParam.Value = dr.DeviceActionReadOnly;
                    // The typed row raises an exception when a null column's getter is read, so
                    // the null flag is tested first and DBNull is sent in its place; the cast to
                    // object gives both branches of the conditional one type.
                    deviceActionParametersParam.Value = dr.IsDeviceActionParametersNull() ? DBNull.Value : (object)dr.DeviceActionParameters;
                    deviceActionResultingDeviceStateIDParam.Value = dr.IsDeviceActionResultingDeviceStateIDNull() ? DBNull.Value : (object)dr.DeviceActionResultingDeviceStateID;
                    deviceActionIndexParam.Value = dr.DeviceActionIndex;

                    cmd.Parameters.Add(deviceActionNameParam);
                    cmd.Parameters.Add(deviceActionCanBeDeletedParam);
                    cmd.Parameters.Add(deviceActionReadOnlyParam);
                    cmd.Parameters.Add(deviceActionParametersParam);
                    cmd.Parameters.Add(deviceActionResultingDeviceStateIDParam);
                    cmd.Parameters.Add(deviceActionIndexParam);

                    cmd.ExecuteNonQuery();
                }

                // A second command on the same connection runs the base class's last-ID query
                // straight after the INSERT and stores the result as the row's ID, which
                // SaveDeviceAction then returns.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = GetLastIdQuery();

                    dr.DeviceActionID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// The ID is checked again even though SaveDeviceAction already found it; a missing ID
            /// throws DataException before any command runs. Unlike Insert, no duplicate-name check
            /// is made here.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.DeviceActionsRow dr)
            {
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException($"DeviceAction with supplied ID does not exist. Invalid ID {dr.DeviceActionID}.");
                }

                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Every column except the ID is overwritten from the row, so the row must
                    // carry all values, not just the changed ones; null-flagged optional columns
                    // are written as NULL.
                    cmd.CommandText =
                        "UPDATE DeviceActions SET "
                        + "DeviceActionName=@DeviceActionName, "
                        + "DeviceActionIndex=@DeviceActionIndex, "
                        + "DeviceActionCanBeDeleted=@DeviceActionCanBeDeleted, "
                        + "DeviceActionReadOnly=@DeviceActionReadOnly, "
                        + "DeviceActionParameters=@DeviceActionParameters, "
                        + "DeviceActionResultingDeviceStateID" 
                        + "=@DeviceActionResultingDeviceStateID"
                        + " WHERE "                        
                        + "DeviceActionID=@DeviceActionID";

                    DbParameter deviceActionNameParam = cmd.CreateParameter();
                    DbParameter deviceActionIdParam = cmd.CreateParameter();
                    DbParameter deviceActionCanBeDeletedParam = cmd.CreateParameter();
                    DbParameter deviceActionReadOnlyParam = cmd.CreateParameter();
                    DbParameter deviceActionParametersParam = cmd.CreateParameter();
                    DbParameter deviceActionResultingDeviceStateIDParam = cmd.CreateParameter();
                    DbParameter deviceActionIndexParam = cmd.CreateParameter();

                    deviceActionNameParam.ParameterName = "@DeviceActionName";
                    deviceActionIdParam.ParameterName = "@DeviceActionID";
                    deviceActionCanBeDeletedParam.ParameterName = "@DeviceActionCanBeDeleted";
                    deviceActionReadOnlyParam.ParameterName = "@DeviceActionReadOnly";
                    deviceActionParametersParam.ParameterName = "@DeviceActionParameters";
                    deviceActionResultingDeviceStateIDParam.ParameterName = "@DeviceActionResultingDeviceStateID";
                    deviceActionIndexParam.ParameterName = "@DeviceActionIndex";

                    deviceActionNameParam.Value = dr.DeviceActionName;
                    deviceActionIdParam.Value = dr.DeviceActionID;
                    deviceActionCanBeDeletedParam.Value = dr.DeviceActionCanBeDeleted;
                    deviceActionReadOnlyParam.Value = dr.DeviceActionReadOnly;
                    deviceActionParametersParam.Value = dr.IsDeviceActionParametersNull() ? DBNull.Value : (object)dr.DeviceActionParameters;
                    deviceActionResultingDeviceStateIDParam.Value = dr.IsDeviceActionResultingDeviceStateIDNull() ? DBNull.Value : (object)dr.DeviceActionResultingDeviceStateID;
                    deviceActionIndexParam.Value = dr.DeviceActionIndex;

                    cmd.Parameters.Add(deviceActionNameParam);
                    cmd.Parameters.Add(deviceActionIdParam);
                    cmd.Parameters.Add(deviceActionCanBeDeletedParam);
                    cmd.Parameters.Add(deviceActionReadOnlyParam);
                    cmd.Parameters.Add(deviceActionParametersParam);
                    cmd.Parameters.Add(deviceActionResultingDeviceStateIDParam);
                    cmd.Parameters.Add(deviceActionIndexParam);

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// The key column name is passed to the inherited helper, which performs the delete and
            /// reports the result.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                string tableName = "DeviceActions";
                string[] columns = { "DeviceActionId" };
                object[] identifiers = { id };

                return DeleteById(tableName, columns, identifiers);
            }
#pragma warning restore 1591

            #endregion
        }
    }
}
