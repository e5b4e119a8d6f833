/*
 * Reads, saves and deletes rows of the Schedules table, where the ScheduleIsGroupSchedule flag
 * separates group schedules from standard ones, which may carry an owner device ID. The public
 * methods log around the shared AbstractDataAccess.DatabaseLock and pass the work to the static
 * methods of the nested InternalAccessor, which build parameterised SQL and copy columns into
 * DeviceData_V11.SchedulesRow objects. SaveSchedule checks whether a row with the schedule's ID
 * exists, runs Update or Insert accordingly, and returns the ID. The ScheduleType argument decides
 * which rows Get loads.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;

using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Schedules
{
    public sealed class ScheduleDataAccess
    {

        #region Inner Class Data Accessor

        /// <summary>
        /// Static SQL routines for schedules; existence checks, last-ID queries and deletes go
        /// through static helpers of AbstractEntityDataAccessor.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {

            #region Select Methods

            /// <summary>
            /// Returns true only when a row with this ID exists and has the group flag set; an
            /// unknown ID gives false, the same answer as a standard schedule.
            /// </summary>
            internal static bool IsGroupSchedule(int id)
            {
                
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Selecting the constant 1 means the reader has a row exactly when the
                            // filter matches; the row's content is never read.
                            cmd.CommandText = "SELECT 1 FROM Schedules WHERE ScheduleIsGroupSchedule=1 AND ScheduleID=@ScheduleID";

                            DbParameter param1 = cmd.CreateParameter();
                            param1.ParameterName = "@ScheduleID";
                            param1.Value = id;
                            cmd.Parameters.Add(param1);

                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                // Whether Read() finds a row is the answer; the reader is closed
                                // before returning, then the finally closes the connection.
                                bool res = reader.Read();
                                reader.Close();
                                return res;
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null)
                            if (conn.State == ConnectionState.Open)
                                conn.Close();
                    }
                }
            }

            /// <summary>
            /// Loads schedules filtered by kind into a new data set, e.g. GroupSchedule adds only
            /// rows whose flag is 1, and no match yields an empty table.
            /// </summary>
            internal static DeviceData_V11 Get(ScheduleType t)
            {
                DeviceData_V11 ds = new DeviceData_V11();

                
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            switch (t)
                            {
                                case ScheduleType.GroupSchedule:
                                    cmd.CommandText = "SELECT * FROM Schedules WHERE ScheduleIsGroupSchedule=1";
                                    break;
                                case ScheduleType.StdSchedule:
                                    cmd.CommandText = "SELECT * FROM Schedules WHERE ScheduleIsGroupSchedule=0";
                                    break;
                                // Any value outside the two named members, such as
                                // (ScheduleType)5, lands here and loads every schedule of both
                                // kinds.
                                default:
                                    cmd.CommandText = "SELECT * FROM Schedules";
                                    break;
                            }

                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    DeviceData_V11.SchedulesRow schedule = ds.Schedules.NewSchedulesRow();

                                    // Convert.ToBoolean maps a numeric 0 to false and any other
                                    // number to true, so integer flag columns read as booleans.
                                    schedule.ScheduleEnabled = Convert.ToBoolean(reader["ScheduleEnabled"]);
                                    // Convert accepts whatever integer width the provider returns
                                    // for the key, where a direct (int) cast of a boxed long would
                                    // fail.
                                    schedule.ScheduleID = Convert.ToInt32(reader["ScheduleID"]);
                                    schedule.ScheduleIsGroupSchedule = Convert.ToBoolean(reader["ScheduleIsGroupSchedule"]);

                                    // Name and owner device may be NULL and are marked with
                                    // SetXNull, so later readers must check IsScheduleNameNull or
                                    // IsScheduleOwnerDeviceIDNull before using the properties.
                                    if (reader.IsDBNull("ScheduleName"))
                                        schedule.SetScheduleNameNull();
                                    else
                                        schedule.ScheduleName = (string)reader["ScheduleName"];

                                    if (reader.IsDBNull("ScheduleOwnerDeviceID"))
                                        schedule.SetScheduleOwnerDeviceIDNull();
                                    else
                                        schedule.ScheduleOwnerDeviceID = Convert.ToInt32(reader["ScheduleOwnerDeviceID"]);

                                    ds.Schedules.AddSchedulesRow(schedule);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null)
                            if (conn.State == ConnectionState.Open)
                                conn.Close();
                    }

                }


                return ds;
            }

            #endregion

            #region Insert Methods

            /// <summary>
            /// Inserts a new schedule on the caller's connection and writes the generated
            /// ScheduleID back into dr.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.SchedulesRow dr)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // ScheduleID is left out of the column list so the database assigns it.
                    cmd.CommandText = @"INSERT INTO Schedules 
                                    (ScheduleName, ScheduleEnabled, ScheduleIsGroupSchedule, ScheduleOwnerDeviceID)
                                    VALUES
                                    (@ScheduleName, @ScheduleEnabled, @ScheduleIsGroupSchedule, @ScheduleOwnerDeviceID)
                                    ";

                    // Fill in Params list from Row Data
                    DbParameter param1 = cmd.CreateParameter();
                    DbParameter param2 = cmd.CreateParameter();
                    DbParameter param3 = cmd.CreateParameter();
                    DbParameter param4 = cmd.CreateParameter();

                    param1.ParameterName = "@ScheduleName";
                    param2.ParameterName = "@ScheduleEnabled";
                    param3.ParameterName = "@ScheduleIsGroupSchedule";
                    param4.ParameterName = "@ScheduleOwnerDeviceID";
                    param1.Value = dr.IsScheduleNameNull() ? DBNull.Value : (object)dr.ScheduleName;
                    // Booleans are bound as the text "1" or "0", matching the 1 and 0 that the
                    // WHERE filters in Get and IsGroupSchedule compare against.
                    param2.Value = dr.ScheduleEnabled ? "1" : "0";
                    param3.Value = dr.ScheduleIsGroupSchedule ? "1" : "0";
                    // The owner device is stored as the row gives it, whatever the group flag;
                    // only Update forces it to NULL for group schedules.
                    param4.Value = dr.IsScheduleOwnerDeviceIDNull() ? DBNull.Value : (object)dr.ScheduleOwnerDeviceID;

                    // Add the generated parameters to the command.
                    // We need this otherwise command will not know where to insert the values.
                    cmd.Parameters.Add(param1);
                    cmd.Parameters.Add(param2);
                    cmd.Parameters.Add(param3);
                    cmd.Parameters.Add(param4);

                    // Execute
                    cmd.ExecuteNonQuery();
                }

                // Retrieve the ID assigned to the inserted row.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Runs on the same connection right after the INSERT; the scalar becomes the
                    // row's ID, e.g. 12 sets dr.ScheduleID to 12.
                    cmd.CommandText = AbstractEntityDataAccessor.GetLastIdQuery();
                    dr.ScheduleID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            #endregion

            #region Update Methods


            /// <summary>
            /// Rewrites every column of the schedule with this ScheduleID and throws DataException
            /// when the row is missing; it opens no transaction and runs straight on the caller's
            /// connection.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.SchedulesRow dr)
            {
                
                // Check if the record actually exists.
                if (!AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                {
                    throw new System.Data.DataException(String.Format(
                        "Schedule with supplied ID does not exist. Invalid ID {0}.", dr.ScheduleID));
                }

                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = @"UPDATE Schedules SET ScheduleName=@ScheduleName, ScheduleEnabled=@ScheduleEnabled, ScheduleIsGroupSchedule=@ScheduleIsGroupSchedule, ScheduleOwnerDeviceID=@ScheduleOwnerDeviceID WHERE ScheduleID=@ScheduleID";

                    // Fill in Params list from Row Data
                    DbParameter param1 = cmd.CreateParameter();
                    DbParameter param2 = cmd.CreateParameter();
                    DbParameter param3 = cmd.CreateParameter();
                    DbParameter param4 = cmd.CreateParameter();
                    DbParameter param5 = cmd.CreateParameter();
                    // Each parameter is tied to its placeholder by name; they are created in a
                    // different order from the one in the SQL text.
                    param1.ParameterName = "@ScheduleID";
                    param2.ParameterName = "@ScheduleName";
                    param3.ParameterName = "@ScheduleEnabled";
                    param4.ParameterName = "@ScheduleIsGroupSchedule";
                    param5.ParameterName = "@ScheduleOwnerDeviceID";
                    param1.Value = dr.ScheduleID;
                    param2.Value = dr.IsScheduleNameNull() ? DBNull.Value : (object)dr.ScheduleName;
                    param3.Value = dr.ScheduleEnabled ? "1" : "0";
                    param4.Value = dr.ScheduleIsGroupSchedule ? "1" : "0";

                    // A group schedule always gets a NULL owner, e.g. a row with the group flag
                    // true and ScheduleOwnerDeviceID 3 is saved with NULL, while a standard
                    // schedule keeps its owner or NULL.
                    if (dr.ScheduleIsGroupSchedule)
                        param5.Value = DBNull.Value;
                    else
                        param5.Value = dr.IsScheduleOwnerDeviceIDNull() ? DBNull.Value : (object)dr.ScheduleOwnerDeviceID;

                    // Add the generated parameters to the command.
                    // We need this otherwise command will not know where to insert the values.
                    cmd.Parameters.Add(param1);
                    cmd.Parameters.Add(param2);
                    cmd.Parameters.Add(param3);
                    cmd.Parameters.Add(param4);
                    cmd.Parameters.Add(param5);

                    // Execute
                    cmd.ExecuteNonQuery();
                }
            }

            #endregion

            #region Delete Methods

            /// <summary>
            /// Deletes by the ScheduleID key through the shared helper, passing one key column name
            /// and one value.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                string tableName = "Schedules";
                string[] pkFieldNameList = new string[] { "ScheduleID" };

                return AbstractEntityDataAccessor.DeleteById(tableName, pkFieldNameList, new object[] { id });
            }
            #endregion
        }

        #endregion


        #region Select Methods

        /// <summary>
        /// Determines whether the schedule with the supplied id is a Group Schedule
        /// </summary>
        /// <param name="id">Schedule ID</param>
        /// <returns>
        ///   <c>true</c> its a group schedule; otherwise, <c>false</c> if its a Std schedule.
        /// </returns>
        public bool IsGroupSchedule(int id)
        {
            // The "taken" entry is logged before the lock statement, so it may show up while the
            // thread still waits; the "released" entry is logged in finally, even when the query
            // throws.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.IsGroupSchedule(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            }
        }

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="t">The type of schedule to obtain.</param>
        /// <returns></returns>
        public DeviceData_V11 GetSchedules(ScheduleType t)
        {
            // The data set is filled completely while the lock is held, so the caller works on
            // detached rows after it is released.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get(t);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            }

        }
        #endregion

        /// <summary>
        /// Saves the schedule.
        /// </summary>
        /// <param name="dr">The dr.</param>
        /// <returns></returns>
        #region Update Methods
        public int SaveSchedule(DeviceData_V11.SchedulesRow dr)
        {
            // Saves dr as a new or existing schedule and returns its ID; a row whose ID matches
            // nothing in the table is inserted and receives a fresh key.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Check if its valid variable.
                    if (dr == null)
                    {
                        // A null row is logged under the entity-storage category and rejected
                        // inside the lock; the outer finally still writes the release entry.
                        LogHelper.Logger.LogError(Constants.LOG_CATEGORY__ENTITY_STORAGE, "Schedule is NULL. Can not save Schedule.");
                        throw new System.ArgumentException("Schedule is NULL. Can not save Schedule.");
                    }


                    // The existence check and the chosen write share this connection; the finally
                    // closes it even when Insert or Update throws.
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Either insert or update the data and PK Id to the supplied entity
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            if (conn != null)
                                if (conn.State == ConnectionState.Open)
                                    conn.Close();
                        }
                    }
                    
                    // For an insert this is the key just assigned; for an update it is the ID dr
                    // already had.
                    return dr.ScheduleID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            }
        }
        #endregion

        #region Delete Methods


        /// <summary>
        /// Removes a schedule by ID while holding the shared lock and returns the shared delete
        /// helper's result.
        /// </summary>
        public bool DeleteScheduleById(int id)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            }

        }

        #endregion

    }
}
