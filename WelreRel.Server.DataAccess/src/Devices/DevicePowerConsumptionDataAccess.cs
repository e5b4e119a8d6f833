/*
 * Reads, saves and deletes rows of the DevicePowerConsumption table, each keyed by its own ID and
 * linked to a DeviceID, through the DeviceData_V11 typed dataset. Public methods log, take the
 * shared AbstractDataAccess.DatabaseLock used by other data access classes and delegate to the
 * nested InternalAccessor's static SQL methods. Save opens one connection and passes it to the
 * existence check and then to Insert or Update; the two bulk deletes likewise open a connection
 * and hand it in. The total kWh column is treated as never null: a stored NULL reads back as 0 and
 * a null-flagged value is written as 0, while the other optional columns keep real NULLs.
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

    public class DevicePowerConsumptionDataAccess
    {
        #region Public methods

        public DeviceData_V11 GetDevicePowerConsumption()
        {
            // Logged before the lock statement, so this records the attempt to take the lock; a
            // waiting thread has already written it.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                // Locking on the same static object as DeviceActionDataAccess serializes these
                // calls with every other method that uses that lock.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Get opens and closes its own connection, so nothing stays open once the lock
                    // is released.
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        public int SaveDevicePowerConsumption(DeviceData_V11.DevicePowerConsumptionRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The null check runs inside the lock and the try, so both log entries are
                    // written even when ArgumentException is thrown.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "DevicePowerConsumption is NULL. Can not save DevicePowerConsumption.");

                        throw new ArgumentException("DevicePowerConsumption is NULL. Can not save DevicePowerConsumption.");
                    }

                    // A single connection carries the existence check, the write and, for an
                    // insert, the last-ID query, all while the lock is held.
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // A row whose ID is already in the table is overwritten; any other row
                            // is inserted with a new database-assigned ID. No check on DeviceID is
                            // made on this path.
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
                            // Closing only an open connection avoids calling Close on one that
                            // never opened; the using block still disposes it.
                            if (conn != null && conn.State == ConnectionState.Open)
                            {
                                conn.Close();
                            }
                        }
                    }

                    // After an insert the row holds the ID written back by Insert, so the caller
                    // gets the new ID.
                    return dr.DevicePowerConsumptionID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        public bool DeleteDevicePowerConsumption(int id)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Removes the single row with this DevicePowerConsumption ID through the
                    // inherited helper and returns its result.
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Unlike the ID-based delete, this opens its own connection and returns nothing; a device
        /// with no rows simply deletes nothing.
        /// </summary>
        public void DeleteDevicePowerConsumptionByDeviceId(int deviceId)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {

                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Every row with the given DeviceID is removed in one statement,
                            // whatever its DevicePowerConsumption ID.
                            InternalAccessor.DeleteByDeviceId(conn, deviceId);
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
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Empties the whole table in one statement with no filter; it returns nothing and reports
        /// no row count.
        /// </summary>
        public void DeleteDevicePowerConsumptions()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            InternalAccessor.Delete(conn);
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
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Internal access class

        internal class InternalAccessor : AbstractEntityDataAccessor
        {
#pragma warning disable 1591

            /// <summary>
            /// Returns true when a row other than the given ID is linked to the same device.
            /// Example: row 5 has DeviceID 12; asking with ID 9 and DeviceID 12 finds row 5 and
            /// returns true, while asking with ID 5 excludes that row and returns false.
            /// </summary>
            internal static bool EntityWithDeviceButDifferentIdExists(
                DbConnection conn, 
                int id, 
                int deviceId)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = 
                        "SELECT * FROM DevicePowerConsumption " 
                        + "WHERE DeviceID=@DeviceID " 
                        + "AND DevicePowerConsumptionID <> @DevicePowerConsumptionID";
                    
                    DbParameter idParam = cmd.CreateParameter();
                    DbParameter deviceIdParam = cmd.CreateParameter();

                    idParam.ParameterName = "@DevicePowerConsumptionID";
                    deviceIdParam.ParameterName = "@DeviceID";

                    idParam.Value = id;
                    deviceIdParam.Value = deviceId;

                    cmd.Parameters.Add(idParam);
                    cmd.Parameters.Add(deviceIdParam);

                    // ExecuteScalar returns null when the query matches no row, so any non-null
                    // first column means another row for the device exists.
                    return cmd.ExecuteScalar() != null;
                }
            }

            /// <summary>
            /// Fills a fresh dataset with every row of the table, unfiltered and in whatever order
            /// the database returns them; the IDs are read without a null check, so a NULL there
            /// throws.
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
                            cmd.CommandText = "SELECT * FROM DevicePowerConsumption";
                            
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    DeviceData_V11.DevicePowerConsumptionRow devicePowerConsumption = 
                                        deviceData.DevicePowerConsumption.NewDevicePowerConsumptionRow();
                                    devicePowerConsumption.DevicePowerConsumptionID = 
                                        Convert.ToInt32(reader["DevicePowerConsumptionID"]);
                                    devicePowerConsumption.DeviceID = 
                                        Convert.ToInt32(reader["DeviceID"]);

                                    // A NULL total is read as 0 rather than setting a null flag,
                                    // so every returned row has a numeric total; Insert and Update
                                    // apply the same rule on the way back.
                                    if (reader.IsDBNull("DevicePowerConsumptionTotalKwh"))
                                    {
                                        devicePowerConsumption.DevicePowerConsumptionTotalKwh = 0;
                                    }
                                    else
                                    {
                                        devicePowerConsumption.DevicePowerConsumptionTotalKwh =
                                            Convert.ToDecimal(reader["DevicePowerConsumptionTotalKwh"]);
                                    }

                                    // The last state ID, both timestamps and the dim level are
                                    // optional; NULL sets the row's null flag, and the write
                                    // methods turn those flags back into DBNull.
                                    if (reader.IsDBNull("DevicePowerConsumptionLastStateID"))
                                    {
                                        devicePowerConsumption.SetDevicePowerConsumptionLastStateIDNull();
                                    }
                                    else
                                    {
                                        devicePowerConsumption.DevicePowerConsumptionLastStateID =
                                            Convert.ToInt32(reader["DevicePowerConsumptionLastStateID"]);
                                    }

                                    if (reader.IsDBNull("DevicePowerConsumptionLastStateTimestamp"))
                                    {
                                        devicePowerConsumption.SetDevicePowerConsumptionLastStateTimestampNull();
                                    }
                                    else
                                    {
                                        // Convert.ToDateTime parses the stored value, so a value
                                        // that is neither a date nor parsable text makes the whole
                                        // read throw.
                                        devicePowerConsumption.DevicePowerConsumptionLastStateTimestamp =
                                            Convert.ToDateTime(reader["DevicePowerConsumptionLastStateTimestamp"]);
                                    }

                                    if (reader.IsDBNull("DevicePowerConsumptionLastDimLvl"))
                                    {
                                        devicePowerConsumption.SetDevicePowerConsumptionLastDimLvlNull();
                                    }
                                    else
                                    {
                                        devicePowerConsumption.DevicePowerConsumptionLastDimLvl =
                                            Convert.ToInt32(reader["DevicePowerConsumptionLastDimLvl"]);
                                    }

                                    if (reader.IsDBNull("DevicePowerConsumptionCalcStartTimestamp"))
                                    {
                                        devicePowerConsumption.SetDevicePowerConsumptionCalcStartTimestampNull();
                                    }
                                    else
                                    {
                                        devicePowerConsumption.DevicePowerConsumptionCalcStartTimestamp =
                                            Convert.ToDateTime(reader["DevicePowerConsumptionCalcStartTimestamp"]);
                                    }
                            
                                    // The detached row is attached to the table here; with no
                                    // AcceptChanges call, the returned rows keep the Added row
                                    // state.
                                    deviceData.DevicePowerConsumption.Rows.Add(devicePowerConsumption);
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

                return deviceData;
            }

            /// <summary>
            /// Unlike the DeviceActions insert, no duplicate check runs before writing, so several
            /// rows can be stored for the same DeviceID through this path.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.DevicePowerConsumptionRow dr)
            {
                // The command is disposed in an explicit finally instead of a using block, so the
                // same variable can be reused for the second command below.
                DbCommand cmd = DataObjectFactory.GetCommand(conn);

                try
                {
                    // The ID column is left out, so the database assigns the new row's ID.
                    cmd.CommandText =
                        "INSERT INTO DevicePowerConsumption \r\n" +
                        "                                (DeviceID, DevicePowerConsumptionTotalKwh, DevicePowerConsumptionLastStateID, DevicePowerConsumptionLastStateTimestamp, DevicePowerConsumptionLastDimLvl, DevicePowerConsumptionCalcStartTimestamp)\r\n" +
                        "                                VALUES\r\n" +
                        "                                (@DeviceID, @DevicePowerConsumptionTotalKwh, @DevicePowerConsumptionLastStateID, @DevicePowerConsumptionLastStateTimestamp, @DevicePowerConsumptionLastDimLvl, @DevicePowerConsumptionCalcStartTimestamp)\r\n" +
                        "                                ";

                    DbParameter deviceIdParam = cmd.CreateParameter();
                    DbParameter devicePowerConsumptionTotalKwhParam = cmd.CreateParameter();
                    DbParameter devicePowerConsumptionLastStateIdParam = cmd.CreateParameter();
                    DbParameter devicePowerConsumptionLastStateTimestampParam = cmd.CreateParameter();
                    DbParameter devicePowerConsumptionLastDimLvlParam = cmd.CreateParameter();
                    DbParameter devicePowerConsumptionCalcStartTimestampParam = cmd.CreateParameter();

                    deviceIdParam.ParameterName = "@DeviceID";
                    devicePowerConsumptionTotalKwhParam.ParameterName = "@DevicePowerConsumptionTotalKwh";
                    devicePowerConsumptionLastStateIdParam.ParameterName = "@DevicePowerConsumptionLastStateID";
                    devicePowerConsumptionLastStateTimestampParam.ParameterName = "@DevicePowerConsumptionLastStateTimestamp";
                    devicePowerConsumptionLastDimLvlParam.ParameterName = "@DevicePowerConsumptionLastDimLvl";
                    devicePowerConsumptionCalcStartTimestampParam.ParameterName = "@DevicePowerConsumptionCalcStartTimestamp";

                    deviceIdParam.Value = dr.DeviceID;

                    // A null-flagged total is written as 0, not NULL, matching Get, which reads
                    // NULL as 0. Example: a row whose total was never set is stored with total 0
                    // and reads back as 0.
                    devicePowerConsumptionTotalKwhParam.Value =
                        dr.IsDevicePowerConsumptionTotalKwhNull() ? 0 : dr.DevicePowerConsumptionTotalKwh;

                    // Each optional value is tested for its null flag before its getter is read,
                    // because reading a null column throws; DBNull is sent instead, and the object
                    // cast gives both branches one type.
                    devicePowerConsumptionLastStateIdParam.Value =
                        dr.IsDevicePowerConsumptionLastStateIDNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastStateID;

                    devicePowerConsumptionLastStateTimestampParam.Value =
                        dr.IsDevicePowerConsumptionLastStateTimestampNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastStateTimestamp;

                    devicePowerConsumptionLastDimLvlParam.Value =
                        dr.IsDevicePowerConsumptionLastDimLvlNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastDimLvl;

                    devicePowerConsumptionCalcStartTimestampParam.Value =
                        dr.IsDevicePowerConsumptionCalcStartTimestampNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionCalcStartTimestamp;

                    cmd.Parameters.Add(deviceIdParam);
                    cmd.Parameters.Add(devicePowerConsumptionTotalKwhParam);
                    cmd.Parameters.Add(devicePowerConsumptionLastStateIdParam);
                    cmd.Parameters.Add(devicePowerConsumptionLastStateTimestampParam);
                    cmd.Parameters.Add(devicePowerConsumptionLastDimLvlParam);
                    cmd.Parameters.Add(devicePowerConsumptionCalcStartTimestampParam);

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    cmd?.Dispose(); 
                }

                // The second command runs on the same connection straight after the INSERT and
                // takes the ID from the base class's last-ID query.
                cmd = DataObjectFactory.GetCommand(conn);
                
                try
                {
                    cmd.CommandText = GetLastIdQuery();

                    // The new ID is written into the caller's row, which
                    // SaveDevicePowerConsumption then returns.
                    dr.DevicePowerConsumptionID = Convert.ToInt32(cmd.ExecuteScalar());
                }
                finally
                {
                    cmd?.Dispose(); 
                }
            }

            /// <summary>
            /// The existence check is repeated here, so a direct call with an unknown ID throws
            /// DataException before anything is written.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.DevicePowerConsumptionRow dr)
            {
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException(
                        string.Format(
                            "DevicePowerConsumption with supplied ID does not exist. Invalid ID {0}.",
                            dr.DevicePowerConsumptionID));
                }

                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Every column except the ID is overwritten, including DeviceID, so moving a
                    // row to another device is an ordinary update; the row must carry all values.
                    cmd.CommandText =
                        "UPDATE DevicePowerConsumption"
                        + " SET DeviceID=@DeviceID, " 
                        + "DevicePowerConsumptionTotalKwh=@DevicePowerConsumptionTotalKwh, " 
                        + "DevicePowerConsumptionLastStateID=@DevicePowerConsumptionLastStateID, " 
                        + "DevicePowerConsumptionLastDimLvl=@DevicePowerConsumptionLastDimLvl, "
                        + "DevicePowerConsumptionLastStateTimestamp=@DevicePowerConsumptionLastStateTimestamp, "
                        + "DevicePowerConsumptionCalcStartTimestamp=@DevicePowerConsumptionCalcStartTimestamp"
                        + " WHERE "
                        + "DevicePowerConsumptionID=@DevicePowerConsumptionID";

                    DbParameter idParam = cmd.CreateParameter();
                    DbParameter deviceIdParam = cmd.CreateParameter();
                    DbParameter totalKwhParam = cmd.CreateParameter();
                    DbParameter lastStateIdParam = cmd.CreateParameter();
                    DbParameter lastStateTimestampParam = cmd.CreateParameter();
                    DbParameter lastDimLvlParam = cmd.CreateParameter();
                    DbParameter calcStartTimestampParam = cmd.CreateParameter();

                    idParam.ParameterName = "@DevicePowerConsumptionID";
                    deviceIdParam.ParameterName = "@DeviceID";
                    totalKwhParam.ParameterName = "@DevicePowerConsumptionTotalKwh";
                    lastStateIdParam.ParameterName = "@DevicePowerConsumptionLastStateID";
                    lastStateTimestampParam.ParameterName = "@DevicePowerConsumptionLastStateTimestamp";
                    lastDimLvlParam.ParameterName = "@DevicePowerConsumptionLastDimLvl";
                    calcStartTimestampParam.ParameterName = "@DevicePowerConsumptionCalcStartTimestamp";

                    idParam.Value = dr.DevicePowerConsumptionID;
                    deviceIdParam.Value = dr.DeviceID;
                    // The same null-to-0 rule as Insert keeps the stored total non-null after an
                    // update.
                    totalKwhParam.Value = dr.IsDevicePowerConsumptionTotalKwhNull() ? 0 : dr.DevicePowerConsumptionTotalKwh;
                    
                    lastStateIdParam.Value =
                        dr.IsDevicePowerConsumptionLastStateIDNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastStateID;

                    lastStateTimestampParam.Value =
                        dr.IsDevicePowerConsumptionLastStateTimestampNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastStateTimestamp;

                    lastDimLvlParam.Value =
                        dr.IsDevicePowerConsumptionLastDimLvlNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionLastDimLvl;

                    calcStartTimestampParam.Value =
                        dr.IsDevicePowerConsumptionCalcStartTimestampNull()
                            ? DBNull.Value
                            : (object)dr.DevicePowerConsumptionCalcStartTimestamp;

                    cmd.Parameters.Add(idParam);
                    cmd.Parameters.Add(deviceIdParam);
                    cmd.Parameters.Add(totalKwhParam);
                    cmd.Parameters.Add(lastStateIdParam);
                    cmd.Parameters.Add(lastStateTimestampParam);
                    cmd.Parameters.Add(lastDimLvlParam);
                    cmd.Parameters.Add(calcStartTimestampParam);

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// The trailing semicolon ends the single statement; a device ID with no matching rows
            /// runs without error and changes nothing.
            /// </summary>
            internal static void DeleteByDeviceId(DbConnection conn, int deviceId)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText =
                        "DELETE FROM DevicePowerConsumption"
                        + " WHERE " 
                        + "DeviceID=@DeviceID;";

                    DbParameter deviceIdParam = cmd.CreateParameter();

                    deviceIdParam.ParameterName = "@DeviceID";
                    deviceIdParam.Value = deviceId;

                    cmd.Parameters.Add(deviceIdParam);

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// No WHERE clause, so every row in the table is removed.
            /// </summary>
            internal static void Delete(DbConnection conn)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = "DELETE FROM DevicePowerConsumption;";

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// The key column name and the ID are handed to the inherited DeleteById helper, which
            /// runs the delete and reports the outcome as its bool.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                string tableName = "DevicePowerConsumption";
                string[] columns = { "DevicePowerConsumptionID" };
                object[] identifiers = { id };

                return DeleteById(tableName, columns, identifiers);
            }

#pragma warning restore 1591
            #endregion
        }
    }
}
