/*
 * Reads, adds and removes links between a schedule mode ID and a schedule ID in the
 * ScheduleModesSchedules table. Each public method logs, takes the shared
 * AbstractDataAccess.DatabaseLock, and hands off to the nested InternalAccessor, which runs
 * parameterized SQL on a connection from DataObjectFactory. Query results come back as a new
 * DeviceData_V11 dataset filled one row per record. Saving checks for an existing link before
 * inserting, so a duplicate pair is reported as false instead of being written twice. The
 * lock-released log sits in finally blocks, so it is written even when the database call throws.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Modes
{
    /// <summary>
    /// Public entry point for the link table; it serializes every operation through the
    /// process-wide DatabaseLock shared with other data access classes.
    /// </summary>
    public sealed class ScheduleModesSchedulesDataAccess
    {
        /// <summary>
        /// Returns every stored link; an empty table yields a dataset whose ScheduleModesSchedules
        /// table has no rows.
        /// </summary>
        public DeviceData_V11 GetScheduleModesSchedules()
        {
            // The "taken" entry is written before the lock statement runs, so it marks the attempt
            // to enter the lock rather than the moment it is acquired.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                // Runs after the lock statement has exited, whether the read returned normally or
                // threw.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns only links whose ScheduleID equals id; when none match, the returned table is
        /// empty rather than null.
        /// </summary>
        public DeviceData_V11 GetScheduleModesSchedulesByScheduleId(Int32 id)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.GetByScheduleId(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns only links whose ScheduleModeID equals id; when none match, the returned table
        /// is empty.
        /// </summary>
        public DeviceData_V11 GetScheduleModesSchedulesByScheduleModeId(Int32 id)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.GetByScheduleModeId(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns true when a new link was inserted and false when the same pair already exists; a
        /// null row throws ArgumentException after the error is logged.
        /// </summary>
        public Boolean SaveScheduleModesSchedules(DeviceData_V11.ScheduleModesSchedulesRow dr)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Checked inside the lock, so the error log and the exception both happen
                    // while DatabaseLock is held; the outer finally still logs the release.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "ScheduleModesSchedules is NULL. Can not save ScheduleModesSchedules.");
                        throw new ArgumentException("ScheduleModesSchedules is NULL. Can not save ScheduleModesSchedules.");
                    }

                    // One connection serves both the existence check and the insert, so both steps
                    // run on the same open connection while the lock is held.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // For example, if mode 3 and schedule 7 are already linked, saving
                            // another row with those two IDs logs a warning and returns false
                            // without touching the table.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                            {
                                LogHelper.Logger.LogWarning("DataAccess - System Storage",
                                    $"An attempt was made to save a connection between a schedule mode ({dr.ScheduleModeID}) and a schedule ({dr.ScheduleID}) but the connection already exists.");
                                return false;
                            }

                            // Insert only reads the row's two IDs; exceptions from the command
                            // propagate to the caller after the inner finally closes the
                            // connection.
                            InternalAccessor.Insert(conn, ref dr);
                            return true;
                        }
                        finally
                        {
                            // Closes the connection only when it is still open; the surrounding
                            // using then disposes it.
                            if (conn != null && conn.State == ConnectionState.Open)
                            {
                                conn.Close();
                            }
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
        /// Removes the single link identified by both IDs together; the Boolean is passed through
        /// unchanged from AbstractEntityDataAccessor.DeleteById.
        /// </summary>
        public Boolean DeleteScheduleModesSchedulesById(Int32 scheduleModeId, Int32 scheduleId)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteById(scheduleModeId, scheduleId);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        #region Data Access Helper Classes

        /// <summary>
        /// Does no locking of its own; each of its calls in this file is made from an outer method
        /// that already holds DatabaseLock.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region Get

            #region Public

            /// <summary>
            /// Opens its own connection, copies each result record into a new row, and closes the
            /// connection in finally even if reading fails.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                var retVal = new DeviceData_V11();
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // Selects all columns, but only ScheduleModeID and ScheduleID are
                            // copied into the returned rows.
                            command.CommandText = "SELECT * FROM ScheduleModesSchedules";

                            using (var dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    var newRow = retVal.ScheduleModesSchedules.NewScheduleModesSchedulesRow();
                                    // Convert.ToInt32 throws InvalidCastException on a DBNull
                                    // value, so a NULL in either column aborts the whole read.
                                    newRow.ScheduleModeID = Convert.ToInt32(dr["ScheduleModeID"]);
                                    newRow.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);
                                    // The row is added only after both IDs are set, so the table
                                    // never holds a half-filled link.
                                    retVal.ScheduleModesSchedules.Rows.Add(newRow);
                                }
                            }
                        }

                        return retVal;
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }

            /// <summary>
            /// Same reading loop as Get but filtered by mode; the dataset is returned after the
            /// finally block has closed the connection.
            /// </summary>
            internal static DeviceData_V11 GetByScheduleModeId(Int32 id)
            {
                var retVal = new DeviceData_V11();
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            command.CommandText = "SELECT * FROM ScheduleModesSchedules WHERE ScheduleModeID=@ScheduleModeID";
                            // The ID is bound as a parameter, so its value never becomes part of
                            // the SQL text.
                            var param = command.CreateParameter();
                            param.ParameterName = "@ScheduleModeID";
                            param.Value = id;
                            command.Parameters.Add(param);

                            using (var dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    var newRow = retVal.ScheduleModesSchedules.NewScheduleModesSchedulesRow();
                                    newRow.ScheduleModeID = Convert.ToInt32(dr["ScheduleModeID"]);
                                    newRow.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);
                                    retVal.ScheduleModesSchedules.Rows.Add(newRow);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }

                return retVal;
            }

            /// <summary>
            /// Same reading loop as Get, filtered to links whose ScheduleID matches the given id.
            /// </summary>
            internal static DeviceData_V11 GetByScheduleId(Int32 id)
            {
                var retVal = new DeviceData_V11();
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            command.CommandText = "SELECT * FROM ScheduleModesSchedules WHERE ScheduleID=@ScheduleID";
                            var param = command.CreateParameter();
                            param.ParameterName = "@ScheduleID";
                            param.Value = id;
                            command.Parameters.Add(param);

                            using (var dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    var newRow = retVal.ScheduleModesSchedules.NewScheduleModesSchedulesRow();
                                    newRow.ScheduleModeID = Convert.ToInt32(dr["ScheduleModeID"]);
                                    newRow.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);
                                    retVal.ScheduleModesSchedules.Rows.Add(newRow);
                                }
                            }
                        }

                        return retVal;
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }

            #endregion Public

            #endregion Get

            #region Insert

            /// <summary>
            /// Uses the caller's connection and neither opens nor closes it; the caller owns its
            /// lifetime and must pass it in a usable state.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.ScheduleModesSchedulesRow dr)
            {
                using (var command = DataObjectFactory.GetCommand(conn))
                {
                    // Only the two ID columns are written; this pair is also what
                    // SaveScheduleModesSchedules checks for duplicates before calling here.
                    command.CommandText = @"INSERT INTO ScheduleModesSchedules
                                (ScheduleModeID, ScheduleID)
                                VALUES
                                (@ScheduleModeID, @ScheduleID)
                                ";
                    var param1 = command.CreateParameter();
                    var param2 = command.CreateParameter();

                    param1.ParameterName = "@ScheduleModeID";
                    param2.ParameterName = "@ScheduleID";

                    // Values are read from the row at call time, so a row with mode 3 and schedule
                    // 7 inserts exactly the pair (3, 7).
                    param1.Value = dr.ScheduleModeID;
                    param2.Value = dr.ScheduleID;

                    command.Parameters.Add(param1);
                    command.Parameters.Add(param2);

                    // Any database error raised here, such as a constraint violation, propagates
                    // unchanged to the caller.
                    command.ExecuteNonQuery();
                }
            }

            #endregion Insert

            #region Delete

            #region Public

            internal static Boolean DeleteById(Int32 scheduleModeId, Int32 scheduleId)
            {
                // The column-name array and the value array are parallel: ScheduleModeID pairs
                // with scheduleModeId and ScheduleID with scheduleId, so their order must match.
                return AbstractEntityDataAccessor.DeleteById("ScheduleModesSchedules", new[] { "ScheduleModeID", "ScheduleID" }, new Object[] { scheduleModeId, scheduleId });
            }

            #endregion Public

            #endregion Delete
        }

        #endregion Data Access Helper Classes
    }
}
