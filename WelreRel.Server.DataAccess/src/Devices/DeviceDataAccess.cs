/*
 * Reads and writes rows of the Devices table through ADO.NET for the device part of the server.
 * Each public method of DeviceDataAccess logs, takes the shared AbstractDataAccess.DatabaseLock,
 * and hands the work to a static method of the nested InternalAccessor. Each InternalAccessor
 * method opens its own connection from DataObjectFactory, except Insert and Update, which use the
 * connection SaveDevice passes in. SaveDevice is the one path that compares a device's stored
 * state with the new one and raises the static DeviceStateChanged event when they differ, while
 * the lock is still held.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Devices
{
    /// <summary>
    /// Holds no instance fields, so every instance shares the same lock and the same static event;
    /// any instance can be used from any thread, and the shared lock keeps these device calls from
    /// running at the same time as each other.
    /// </summary>
    public sealed class DeviceDataAccess
    {
        /// <summary>
        /// Static, so a handler added through any instance receives changes saved through every
        /// instance; it is raised only from SaveDevice, and the other setters below change state
        /// columns without raising it.
        /// </summary>
        public static event DeviceStateChangedDelegate DeviceStateChanged;

        /// <summary>
        /// Builds a new DeviceData_V11 holding one row per device in the table; an empty table
        /// yields a data set whose Devices table has no rows.
        /// </summary>
        public DeviceData_V11 GetDevices()
        {
            // The taken and released log calls bracket the lock, and the finally block makes the
            // release entry appear even when the database call throws.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                // The same DatabaseLock object is used by all methods here, so a read and a write
                // never overlap; C# lock is re-entrant on the same thread, so nested calls on one
                // thread do not block themselves.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Copies the device's current state and dim level into its manual target columns in one
        /// statement; the affected row count returned by the accessor is dropped, so an unknown id
        /// passes silently.
        /// </summary>
        public void CopyCurrentStateAndDimLevelToManualStateAndDimLevelByDeviceId(Int32 deviceId)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.CopyCurrentStateAndDimLevelToManualStateAndDimLevelByDeviceId(deviceId);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Overwrites the current state and dim level; a null dimLvl stores NULL in the dim level
        /// column rather than leaving the old value in place.
        /// </summary>
        public void SetDeviceStateAndDimLevelByDeviceId(Int32 deviceId, Int32 stateId, Int32? dimLvl)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.SetDeviceStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns true only when exactly one row took the new mode, so an id that matches no
        /// device gives false instead of an exception.
        /// </summary>
        public Boolean SetDeviceModeByDeviceId(Int32 deviceId, Int32 modeId)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.SetDeviceModeByDeviceId(deviceId, modeId);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Writes the manual target state and dim level; as with the current state setter, a null
        /// dimLvl clears the stored dim level.
        /// </summary>
        public void SetDeviceManualTargetStateAndDimLevelByDeviceId(Int32 deviceId, Int32 stateId, Int32? dimLvl)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.SetDeviceManualTargetStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Inserts the row when no device with its ID exists, otherwise updates it, and returns the
        /// device's ID; for an insert this is the ID the database generated, written back into dr.
        /// </summary>
        public Int32 SaveDevice(DeviceData_V11.DevicesRow dr)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Checked inside the lock, so a null row still produces the taken and released
                    // log entries before the ArgumentException leaves the method.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage", "Device is NULL. Can not save Device.");
                        throw new ArgumentException("Device is NULL. Can not save Device.");
                    }

                    // This connection is shared by the existence check, Insert and Update, so the
                    // ID lookup after an insert runs on the same connection as the insert itself.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Existence is decided by the inherited EntityWithIdExists for the
                            // row's DeviceID; a row whose ID is not in the table takes the insert
                            // branch.
                            if (InternalAccessor.EntityWithIdExists(conn, dr))
                            {
                                // The old state is read before Update writes the row, through a
                                // separate connection opened by GetDeviceStateIdByDeviceId;
                                // reading after the update would always return the new state and
                                // the event would never fire.
                                var oldState = InternalAccessor.GetDeviceStateIdByDeviceId(dr.DeviceID);
                                var newState = dr.DeviceCurrentDeviceStateID;

                                // Update repeats the existence check inside a transaction and
                                // throws DataException if the device vanished in between, so the
                                // event is not raised in that case.
                                InternalAccessor.Update(conn, ref dr);
                                // Example: stored state 2 and row state 5 give FromDeviceStateId 2
                                // and ToDeviceStateId 5 and raise the event; equal values raise
                                // nothing, and an insert never raises it because there is no old
                                // state.
                                if (oldState != newState)
                                    OnDeviceStateChanged(new DeviceStateChangedArgs
                                    {
                                        DeviceID = dr.DeviceID,
                                        FromDeviceStateId = oldState,
                                        ToDeviceStateId = newState
                                    });
                            }
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            // Runs even when Insert or Update throws; the using block then also
                            // disposes the connection.
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    // Read after the connection is closed, which works because Insert already
                    // copied the generated ID into the row object.
                    return dr.DeviceID;
                }

            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Passes the id with the table and key column names to the inherited generic delete and
        /// returns its result unchanged.
        /// </summary>
        public Boolean DeleteDeviceById(Int32 id)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Called from SaveDevice while DatabaseLock is held, so handlers run inside the lock and a
        /// long handler delays every other device call.
        /// </summary>
        private void OnDeviceStateChanged(DeviceStateChangedArgs args)
        {
            // With no handlers attached the delegate is null, and invoking it would throw, so the
            // check skips the call.
            if (DeviceStateChanged != null)
            {
                DeviceStateChanged(args);
            }
        }

        /// <summary>
        /// Its static methods hold the SQL for the Devices table, and EntityWithIdExists,
        /// GetLastIdQuery and the three-argument DeleteById come from the
        /// AbstractEntityDataAccessor base; callers here take DatabaseLock before calling it.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            /// <summary>
            /// Reads the whole table row by row with a data reader and copies each column into a
            /// new typed row by column name.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                var dataSet = new DeviceData_V11();

                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Selects all columns; the loop below reads them by name, so column
                            // order in the table does not matter, but each named column must be
                            // present.
                            cmd.CommandText = "SELECT * FROM Devices";

                            using (var dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    // NewDevicesRow only creates a detached row with the table's
                                    // schema; it joins the table when added at the end of the loop
                                    // body.
                                    var dr = dataSet.Devices.NewDevicesRow();
                                    // These six columns are read without a DBNull check, so a NULL
                                    // in any of them makes the conversion or cast throw and stops
                                    // the whole read.
                                    dr.DeviceCurrentDeviceStateID = Convert.ToInt32(dataReader["DeviceCurrentDeviceStateID"]);
                                    dr.DeviceEnabled = Convert.ToBoolean(dataReader["DeviceEnabled"]);
                                    dr.DeviceID = Convert.ToInt32(dataReader["DeviceID"]);
                                    dr.DeviceModeID = Convert.ToInt32(dataReader["DeviceModeID"]);
                                    dr.DeviceName = (String)dataReader["DeviceName"];
                                    dr.DeviceTypeID = Convert.ToInt32(dataReader["DeviceTypeID"]);
                                    // For nullable columns a database NULL is recorded with the
                                    // typed row's SetXNull method, because assigning DBNull to the
                                    // typed property is not accepted; these flags are what Insert
                                    // and Update test through IsXNull.
                                    if (dataReader.IsDBNull("DeviceCode")) dr.SetDeviceCodeNull(); else dr.DeviceCode = (String)dataReader["DeviceCode"];
                                    if (dataReader.IsDBNull("DeviceCurrentDimLevel")) dr.SetDeviceCurrentDimLevelNull(); else dr.DeviceCurrentDimLevel = Convert.ToInt32(dataReader["DeviceCurrentDimLevel"]);
                                    if (dataReader.IsDBNull("DeviceDescription")) dr.SetDeviceDescriptionNull(); else dr.DeviceDescription = (String)dataReader["DeviceDescription"];
                                    if (dataReader.IsDBNull("DeviceGroupID")) dr.SetDeviceGroupIDNull(); else dr.DeviceGroupID = Convert.ToInt32(dataReader["DeviceGroupID"]);
                                    if (dataReader.IsDBNull("DeviceManualTargetDeviceStateID")) dr.SetDeviceManualTargetDeviceStateIDNull(); else dr.DeviceManualTargetDeviceStateID = Convert.ToInt32(dataReader["DeviceManualTargetDeviceStateID"]);
                                    if (dataReader.IsDBNull("DeviceManualTargetDimLevel")) dr.SetDeviceManualTargetDimLevelNull(); else dr.DeviceManualTargetDimLevel = Convert.ToInt32(dataReader["DeviceManualTargetDimLevel"]);
                                    if (dataReader.IsDBNull("DeviceNativeID")) dr.SetDeviceNativeIDNull(); else dr.DeviceNativeID = (String)dataReader["DeviceNativeID"];
                                    if (dataReader.IsDBNull("DeviceParameters")) dr.SetDeviceParametersNull(); else dr.DeviceParameters = (String)dataReader["DeviceParameters"];
                                    if (dataReader.IsDBNull("DeviceDayRule")) dr.SetDeviceDayRuleNull(); else dr.DeviceDayRule = (String)dataReader["DeviceDayRule"];
                                    if (dataReader.IsDBNull("DeviceStateControllers")) dr.SetDeviceStateControllersNull(); else dr.DeviceStateControllers = (String)dataReader["DeviceStateControllers"];

                                    // Adds the filled row to dataSet.Devices, so rows keep the
                                    // order in which the reader returned them.
                                    dataSet.Devices.Rows.Add(dr);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs on success and on a failed read, so the connection is closed before
                        // the exception or the data set leaves the method.
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                // Returned after the connection is closed; the data set is disconnected and holds
                // copies of the values.
                return dataSet;
            }

            /// <summary>
            /// Returns the number of rows changed: 1 for a known device, 0 when no device has that
            /// id.
            /// </summary>
            internal static int CopyCurrentStateAndDimLevelToManualStateAndDimLevelByDeviceId(Int32 deviceId)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Done as one UPDATE so the two copied values come from the same row
                            // state; the right-hand columns are read before the assignment, so a
                            // NULL current dim level becomes a NULL manual target dim level.
                            cmd.CommandText = "UPDATE Devices SET DeviceManualTargetDeviceStateID=DeviceCurrentDeviceStateID," +
                                              "DeviceManualTargetDimLevel=DeviceCurrentDimLevel WHERE DeviceID=@DeviceID;";

                            var deviceIdParam = cmd.CreateParameter();
                            deviceIdParam.ParameterName = "@DeviceID";
                            deviceIdParam.Value = deviceId;
                            cmd.Parameters.Add(deviceIdParam);

                            // The count from ExecuteNonQuery is returned to the caller.
                            return cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Changes only the mode column of one device and reports whether exactly that one row
            /// changed.
            /// </summary>
            internal static Boolean SetDeviceModeByDeviceId(Int32 deviceId, Int32 modeId)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "UPDATE Devices SET DeviceModeID=@DeviceModeID WHERE DeviceID=@DeviceID";
                            var deviceIdParam = cmd.CreateParameter();
                            var modeIdParam = cmd.CreateParameter();
                            deviceIdParam.ParameterName = "@DeviceID";
                            modeIdParam.ParameterName = "@DeviceModeID";
                            deviceIdParam.Value = deviceId;
                            modeIdParam.Value = modeId;
                            cmd.Parameters.Add(deviceIdParam);
                            cmd.Parameters.Add(modeIdParam);

                            // Example: a known id updates 1 row and returns true; an unknown id
                            // updates 0 rows and returns false.
                            return cmd.ExecuteNonQuery() == 1;
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Sets the current state and dim level of one device and returns nothing, so a call
            /// with an unknown id leaves the table as it was without any signal.
            /// </summary>
            internal static void SetDeviceStateAndDimLevelByDeviceId(Int32 deviceId, Int32 stateId, Int32? dimLvl)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "UPDATE Devices SET DeviceCurrentDeviceStateID=@DeviceCurrentDeviceStateID, DeviceCurrentDimLevel=@DeviceCurrentDimLevel WHERE DeviceID=@DeviceID";
                            var deviceIdParam = cmd.CreateParameter();
                            var stateIdParam = cmd.CreateParameter();
                            var dimLvlParam = cmd.CreateParameter();
                            deviceIdParam.ParameterName = "@DeviceID";
                            stateIdParam.ParameterName = "@DeviceCurrentDeviceStateID";
                            dimLvlParam.ParameterName = "@DeviceCurrentDimLevel";
                            deviceIdParam.Value = deviceId;
                            stateIdParam.Value = stateId;

                            // A null dim level is sent as DBNull.Value so the column is stored as
                            // NULL; a parameter value of plain null is not turned into a database
                            // NULL by ADO.NET.
                            if (dimLvl.HasValue)
                                dimLvlParam.Value = dimLvl.Value;
                            else
                                dimLvlParam.Value = DBNull.Value;

                            cmd.Parameters.Add(deviceIdParam);
                            cmd.Parameters.Add(stateIdParam);
                            cmd.Parameters.Add(dimLvlParam);

                            // The affected row count is ignored here, unlike in
                            // SetDeviceModeByDeviceId.
                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Same pattern as SetDeviceStateAndDimLevelByDeviceId but writes the two manual target
            /// columns, leaving the current state untouched.
            /// </summary>
            internal static void SetDeviceManualTargetStateAndDimLevelByDeviceId(Int32 deviceId, Int32 stateId, Int32? dimLvl)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "UPDATE Devices SET DeviceManualTargetDeviceStateID=@DeviceManualTargetDeviceStateID,DeviceManualTargetDimLevel=@DeviceManualTargetDimLevel WHERE DeviceID=@DeviceID";
                            var deviceIdParam = cmd.CreateParameter();
                            var stateIdParam = cmd.CreateParameter();
                            var dimLvlParam = cmd.CreateParameter();
                            deviceIdParam.ParameterName = "@DeviceID";
                            stateIdParam.ParameterName = "@DeviceManualTargetDeviceStateID";
                            dimLvlParam.ParameterName = "@DeviceManualTargetDimLevel";
                            deviceIdParam.Value = deviceId;
                            stateIdParam.Value = stateId;

                            // Null maps to DBNull.Value, so passing no dim level clears the stored
                            // manual target dim level.
                            if (dimLvl.HasValue)
                                dimLvlParam.Value = dimLvl.Value;
                            else
                                dimLvlParam.Value = DBNull.Value;

                            cmd.Parameters.Add(deviceIdParam);
                            cmd.Parameters.Add(stateIdParam);
                            cmd.Parameters.Add(dimLvlParam);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Returns the stored current state of one device using its own connection, which
            /// SaveDevice relies on to get the value before its update.
            /// </summary>
            internal static int GetDeviceStateIdByDeviceId(Int32 id)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT DeviceCurrentDeviceStateID FROM Devices WHERE DeviceID=@DeviceID";
                            var p = cmd.CreateParameter();
                            p.ParameterName = "@DeviceID";
                            p.Value = id;
                            cmd.Parameters.Add(p);

                            var result = cmd.ExecuteScalar();
                            // ExecuteScalar gives null when no row matches, and
                            // Convert.ToInt32(null) is 0, so an unknown device reads as state 0.
                            return Convert.ToInt32(result);
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Reads the manual target state of one device in the same way as the current state
            /// reader above.
            /// </summary>
            internal static int GetDeviceManualTargetStateIdByDeviceId(Int32 id)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT DeviceManualTargetDeviceStateID FROM Devices WHERE DeviceID=@DeviceID";
                            var p = cmd.CreateParameter();
                            p.ParameterName = "@DeviceID";
                            p.Value = id;
                            cmd.Parameters.Add(p);

                            // A missing row converts to 0; a stored NULL comes back as
                            // DBNull.Value, which Convert.ToInt32 rejects with an exception.
                            return Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Runs on the caller's connection and does not close it; after the insert it fetches
            /// the new key and stores it in dr.DeviceID.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.DevicesRow dr)
            {
                using (var cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Lists every column except DeviceID, which is left to the database to assign
                    // and is read back by the second command.
                    cmd.CommandText = @"INSERT INTO Devices 
                        (DeviceName, DeviceNativeID, DeviceDescription, DeviceCode, DeviceTypeID, DeviceModeID, DeviceGroupID, DeviceCurrentDeviceStateID, DeviceDayRule, DeviceParameters, DeviceManualTargetDeviceStateID, DeviceEnabled, DeviceCurrentDimLevel, DeviceManualTargetDimLevel, DeviceStateControllers)
                        VALUES
                        (@DeviceName, @DeviceNativeID, @DeviceDescription, @DeviceCode, @DeviceTypeID, @DeviceModeID, @DeviceGroupID, @DeviceCurrentDeviceStateID, @DeviceDayRule, @DeviceParameters, @DeviceManualTargetDeviceStateID, @DeviceEnabled, @DeviceCurrentDimLevel, @DeviceManualTargetDimLevel, @DeviceStateControllers)
                        ";

                    var paramDeviceName = cmd.CreateParameter();
                    var paramDeviceNativeID = cmd.CreateParameter();
                    var paramDeviceDescription = cmd.CreateParameter();
                    var paramDeviceCode = cmd.CreateParameter();
                    var paramDeviceTypeID = cmd.CreateParameter();
                    var paramDeviceModeID = cmd.CreateParameter();
                    var paramDeviceGroupID = cmd.CreateParameter();
                    var paramDeviceCurrentDeviceStateID = cmd.CreateParameter();
                    var paramDeviceManualTargetDeviceStateID = cmd.CreateParameter();
                    var paramDeviceDayRule = cmd.CreateParameter();
                    var paramDeviceParameters = cmd.CreateParameter();
                    var paramDeviceEnabled = cmd.CreateParameter();
                    var paramDeviceCurrentDimLevel = cmd.CreateParameter();
                    var paramDeviceStateControllers = cmd.CreateParameter();
                    var paramDeviceManualTargetDimLevel = cmd.CreateParameter();

                    paramDeviceName.ParameterName = "@DeviceName";
                    paramDeviceNativeID.ParameterName = "@DeviceNativeID";
                    paramDeviceDescription.ParameterName = "@DeviceDescription";
                    paramDeviceCode.ParameterName = "@DeviceCode";
                    paramDeviceTypeID.ParameterName = "@DeviceTypeID";
                    paramDeviceModeID.ParameterName = "@DeviceModeID";
                    paramDeviceGroupID.ParameterName = "@DeviceGroupID";
                    paramDeviceCurrentDeviceStateID.ParameterName = "@DeviceCurrentDeviceStateID";
                    paramDeviceManualTargetDeviceStateID.ParameterName = "@DeviceManualTargetDeviceStateID";
                    paramDeviceDayRule.ParameterName = "@DeviceDayRule";
                    paramDeviceParameters.ParameterName = "@DeviceParameters";
                    paramDeviceEnabled.ParameterName = "@DeviceEnabled";
                    paramDeviceCurrentDimLevel.ParameterName = "@DeviceCurrentDimLevel";
                    paramDeviceStateControllers.ParameterName = "@DeviceStateControllers";
                    paramDeviceManualTargetDimLevel.ParameterName = "@DeviceManualTargetDimLevel";

                    // Columns the row marks as null through IsXNull are sent as DBNull.Value; the
                    // non-nullable columns are read directly from the typed row.
                    paramDeviceName.Value = dr.DeviceName;
                    // The cast to object gives both branches of the conditional one type, since
                    // DBNull and String have no common type otherwise.
                    paramDeviceNativeID.Value = dr.IsDeviceNativeIDNull() ? (object)DBNull.Value : dr.DeviceNativeID;
                    paramDeviceDescription.Value = dr.IsDeviceDescriptionNull() ? (object)DBNull.Value : dr.DeviceDescription;
                    paramDeviceCode.Value = dr.IsDeviceCodeNull() ? (object)DBNull.Value : dr.DeviceCode;
                    paramDeviceTypeID.Value = dr.DeviceTypeID;
                    paramDeviceModeID.Value = dr.DeviceModeID;
                    paramDeviceGroupID.Value = dr.IsDeviceGroupIDNull() ? (object)DBNull.Value : dr.DeviceGroupID;
                    paramDeviceCurrentDeviceStateID.Value = dr.DeviceCurrentDeviceStateID;
                    paramDeviceManualTargetDeviceStateID.Value = dr.IsDeviceManualTargetDeviceStateIDNull() ? (object)DBNull.Value : dr.DeviceManualTargetDeviceStateID;
                    paramDeviceDayRule.Value = dr.IsDeviceDayRuleNull() ? (object)DBNull.Value : dr.DeviceDayRule;
                    paramDeviceParameters.Value = dr.IsDeviceParametersNull() ? (object)DBNull.Value : dr.DeviceParameters;
                    paramDeviceEnabled.Value = dr.DeviceEnabled;
                    paramDeviceCurrentDimLevel.Value = dr.IsDeviceCurrentDimLevelNull() ? (object)DBNull.Value : dr.DeviceCurrentDimLevel;
                    paramDeviceStateControllers.Value = dr.IsDeviceStateControllersNull() ? (object)DBNull.Value : dr.DeviceStateControllers;
                    paramDeviceManualTargetDimLevel.Value = dr.IsDeviceManualTargetDimLevelNull() ? (object)DBNull.Value : dr.DeviceManualTargetDimLevel;

                    cmd.Parameters.Add(paramDeviceName);
                    cmd.Parameters.Add(paramDeviceNativeID);
                    cmd.Parameters.Add(paramDeviceDescription);
                    cmd.Parameters.Add(paramDeviceCode);
                    cmd.Parameters.Add(paramDeviceTypeID);
                    cmd.Parameters.Add(paramDeviceModeID);
                    cmd.Parameters.Add(paramDeviceGroupID);
                    cmd.Parameters.Add(paramDeviceCurrentDeviceStateID);
                    cmd.Parameters.Add(paramDeviceManualTargetDeviceStateID);
                    cmd.Parameters.Add(paramDeviceDayRule);
                    cmd.Parameters.Add(paramDeviceParameters);
                    cmd.Parameters.Add(paramDeviceEnabled);
                    cmd.Parameters.Add(paramDeviceCurrentDimLevel);
                    cmd.Parameters.Add(paramDeviceStateControllers);
                    cmd.Parameters.Add(paramDeviceManualTargetDimLevel);

                    // The insert must finish before the last-id query, because that query returns
                    // the key of the most recent insert on this connection.
                    cmd.ExecuteNonQuery();
                }

                // Uses the same connection as the insert; a different connection would not see
                // this insert as its last one.
                using (var cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = GetLastIdQuery();
                    // The scalar is converted to Int32 and written into the caller's row, so the
                    // returned row carries the new ID.
                    dr.DeviceID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// Overwrites every stored column of the device with the values in dr, matched by
            /// DeviceID.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.DevicesRow dr)
            {
                // Disposing a transaction that was never committed rolls it back, so leaving this
                // block by the exception below or by a failed update leaves no partial change.
                using (var transaction = conn.BeginTransaction())
                {
                    // Repeats the check SaveDevice made; a device deleted in between yields a
                    // DataException naming the missing ID instead of an update that changes
                    // nothing.
                    if (!EntityWithIdExists(conn, dr))
                    {
                        throw new DataException(
                            $"Device with supplied ID does not exist. Invalid ID {dr.DeviceID}.");
                    }

                    using (var cmd = DataObjectFactory.GetCommand(conn))
                    {
                        // Sets all columns but the key, so a value left null in the row through
                        // SetXNull clears the stored value rather than keeping it.
                        cmd.CommandText = "UPDATE Devices SET DeviceName=@DeviceName, "
                        + "DeviceNativeID=@DeviceNativeID, "
                        + "DeviceDescription=@DeviceDescription, "
                        + "DeviceCode=@DeviceCode, "
                        + "DeviceTypeID=@DeviceTypeID, "
                        + "DeviceModeID=@DeviceModeID, "
                        + "DeviceGroupID=@DeviceGroupID, "
                        + "DeviceCurrentDeviceStateID=@DeviceCurrentDeviceStateID, "
                        + "DeviceDayRule=@DeviceDayRule, "
                        + "DeviceManualTargetDeviceStateID=@DeviceManualTargetDeviceStateID, "
                        + "DeviceParameters=@DeviceParameters, "
                        + "DeviceEnabled=@DeviceEnabled, "
                        + "DeviceCurrentDimLevel=@DeviceCurrentDimLevel, "
                        + "DeviceStateControllers=@DeviceStateControllers, "
                        + "DeviceManualTargetDimLevel=@DeviceManualTargetDimLevel "
                        + "WHERE DeviceID=@DeviceID";

                        var paramDeviceID = cmd.CreateParameter();
                        var paramDeviceName = cmd.CreateParameter();
                        var paramDeviceNativeID = cmd.CreateParameter();
                        var paramDeviceDescription = cmd.CreateParameter();
                        var paramDeviceCode = cmd.CreateParameter();
                        var paramDeviceTypeID = cmd.CreateParameter();
                        var paramDeviceModeID = cmd.CreateParameter();
                        var paramDeviceGroupID = cmd.CreateParameter();
                        var paramDeviceCurrentDeviceStateID = cmd.CreateParameter();
                        var paramDeviceManualTargetDeviceStateID = cmd.CreateParameter();
                        var paramDeviceDayRule = cmd.CreateParameter();
                        var paramDeviceParameters = cmd.CreateParameter();
                        var paramDeviceEnabled = cmd.CreateParameter();
                        var paramDeviceCurrentDimLevel = cmd.CreateParameter();
                        var paramDeviceStateControllers = cmd.CreateParameter();
                        var paramDeviceManualTargetDimLevel = cmd.CreateParameter();

                        paramDeviceID.ParameterName = "@DeviceID";
                        paramDeviceName.ParameterName = "@DeviceName";
                        paramDeviceNativeID.ParameterName = "@DeviceNativeID";
                        paramDeviceDescription.ParameterName = "@DeviceDescription";
                        paramDeviceCode.ParameterName = "@DeviceCode";
                        paramDeviceTypeID.ParameterName = "@DeviceTypeID";
                        paramDeviceModeID.ParameterName = "@DeviceModeID";
                        paramDeviceGroupID.ParameterName = "@DeviceGroupID";
                        paramDeviceCurrentDeviceStateID.ParameterName = "@DeviceCurrentDeviceStateID";
                        paramDeviceManualTargetDeviceStateID.ParameterName = "@DeviceManualTargetDeviceStateID";
                        paramDeviceDayRule.ParameterName = "@DeviceDayRule";
                        paramDeviceParameters.ParameterName = "@DeviceParameters";
                        paramDeviceEnabled.ParameterName = "@DeviceEnabled";
                        paramDeviceCurrentDimLevel.ParameterName = "@DeviceCurrentDimLevel";
                        paramDeviceStateControllers.ParameterName = "@DeviceStateControllers";
                        paramDeviceManualTargetDimLevel.ParameterName = "@DeviceManualTargetDimLevel";

                        // DeviceID feeds only the WHERE clause; it selects the row and is never
                        // changed.
                        paramDeviceID.Value = dr.DeviceID;
                        paramDeviceName.Value = dr.DeviceName;
                        paramDeviceNativeID.Value = dr.IsDeviceNativeIDNull() ? (object)DBNull.Value : dr.DeviceNativeID;
                        paramDeviceDescription.Value = dr.IsDeviceDescriptionNull() ? (object)DBNull.Value : dr.DeviceDescription;
                        paramDeviceCode.Value = dr.IsDeviceCodeNull() ? (object)DBNull.Value : dr.DeviceCode;
                        paramDeviceTypeID.Value = dr.DeviceTypeID;
                        paramDeviceModeID.Value = dr.DeviceModeID;
                        paramDeviceGroupID.Value = dr.IsDeviceGroupIDNull() ? (object)DBNull.Value : dr.DeviceGroupID;
                        paramDeviceCurrentDeviceStateID.Value = dr.DeviceCurrentDeviceStateID;
                        paramDeviceManualTargetDeviceStateID.Value = dr.IsDeviceManualTargetDeviceStateIDNull() ? (object)DBNull.Value : dr.DeviceManualTargetDeviceStateID;
                        paramDeviceDayRule.Value = dr.IsDeviceDayRuleNull() ? (object)DBNull.Value : dr.DeviceDayRule;
                        paramDeviceParameters.Value = dr.IsDeviceParametersNull() ? (object)DBNull.Value : dr.DeviceParameters;
                        paramDeviceEnabled.Value = dr.DeviceEnabled;
                        paramDeviceCurrentDimLevel.Value = dr.IsDeviceCurrentDimLevelNull() ? (object)DBNull.Value : dr.DeviceCurrentDimLevel;
                        paramDeviceStateControllers.Value = dr.IsDeviceStateControllersNull() ? (object)DBNull.Value : dr.DeviceStateControllers;
                        paramDeviceManualTargetDimLevel.Value = dr.IsDeviceManualTargetDimLevelNull() ? (object)DBNull.Value : dr.DeviceManualTargetDimLevel;

                        cmd.Parameters.Add(paramDeviceID);
                        cmd.Parameters.Add(paramDeviceName);
                        cmd.Parameters.Add(paramDeviceNativeID);
                        cmd.Parameters.Add(paramDeviceDescription);
                        cmd.Parameters.Add(paramDeviceCode);
                        cmd.Parameters.Add(paramDeviceTypeID);
                        cmd.Parameters.Add(paramDeviceModeID);
                        cmd.Parameters.Add(paramDeviceGroupID);
                        cmd.Parameters.Add(paramDeviceCurrentDeviceStateID);
                        cmd.Parameters.Add(paramDeviceManualTargetDeviceStateID);
                        cmd.Parameters.Add(paramDeviceDayRule);
                        cmd.Parameters.Add(paramDeviceParameters);
                        cmd.Parameters.Add(paramDeviceEnabled);
                        cmd.Parameters.Add(paramDeviceCurrentDimLevel);
                        cmd.Parameters.Add(paramDeviceStateControllers);
                        cmd.Parameters.Add(paramDeviceManualTargetDimLevel);

                        cmd.ExecuteNonQuery();

                        // Commit comes after ExecuteNonQuery, so a failing update leaves the
                        // transaction uncommitted and it is rolled back on dispose.
                        transaction.Commit();
                    }
                }
            }

            /// <summary>
            /// Supplies the table and key column for the inherited generic delete; key names and
            /// values are matched by their position in the two arrays.
            /// </summary>
            internal static Boolean DeleteById(Int32 id)
            {
                const String tableName = "Devices";
                var keyNames = new[] { "DeviceID" };

                // Example: id 7 passes table Devices, key DeviceID and value 7, and the base
                // method's result is returned unchanged.
                return DeleteById(tableName, keyNames, new object[] { id });
            }
        }
    }
}
