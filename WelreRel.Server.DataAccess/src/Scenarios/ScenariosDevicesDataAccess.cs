/*
 * Reads and writes the ScenariosDevices table, which links a scenario to a device and holds an
 * optional device state and dim level for each link. The public class runs its load and save calls
 * under the shared AbstractDataAccess.DatabaseLock and writes a log entry around each lock. It
 * hands the SQL work to the nested InternalAccessor. Loads map each reader row into a fresh
 * DeviceData_V11 typed dataset. Saves choose Update or Insert according to whether
 * EntityWithIdExists finds the row on the same connection, and deletes go to the base helper with
 * the composite key ScenarioID plus DeviceID.
 */
using System;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;


namespace WelreRel.Server.DataAccess.Scenarios {
    public sealed class ScenariosDevicesDataAccess {
        /// <summary>
        /// Returns every link row in a new dataset. Holding the lock keeps this read from
        /// interleaving with saves, which hold the same DatabaseLock. The taken entry is logged
        /// before the lock is entered. The released entry is logged in finally, so it appears even
        /// if Get throws.
        /// </summary>
        public DeviceData_V11 GetScenariosDevices() {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    return InternalAccessor.Get();
                }
            } finally {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Inserts or updates one link row and returns true on success. Any failure surfaces as an
        /// exception rather than as false.
        /// </summary>
        public bool SaveScenarioDeviceConnection(DeviceData_V11.ScenariosDevicesRow dr) {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    // A null row is logged and rejected with ArgumentException while the lock is
                    // held, and the outer finally still logs the release.
                    if(dr == null) {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "ScenariosDevices is NULL. Can not save Scenario.");
                        throw new ArgumentException("ScenariosDevices is NULL. Can not save Scenario.");
                    }

                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // The existence check and the write share one connection, so the
                            // choice between Update and Insert is made on the connection that
                            // performs it. Update repeats this check on its own.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            // Closes the connection only if it is open. The using block then
                            // disposes it whether or not the write succeeded.
                            if (conn != null &&
                                conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    return true;
                }
            } finally {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Passes straight through to InternalAccessor.DeleteById without taking DatabaseLock or
        /// writing lock log entries.
        /// </summary>
        public bool DeleteScenariosDevicesConnection(int scenarioId, int deviceId) {
            return InternalAccessor.DeleteById(scenarioId, deviceId);
        }

        /// <summary>
        /// Holds the raw SQL for the table. Every method is static and keeps no state. The read
        /// methods obtain their own connection, while Insert and Update work on the connection the
        /// caller supplies.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor {
            /// <summary>
            /// Selects all rows and maps each column by name, so the column order in the table does
            /// not matter. An empty table yields an empty but valid dataset.
            /// </summary>
            static internal DeviceData_V11 Get()
            {
                DeviceData_V11 dd = new DeviceData_V11();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT * FROM ScenariosDevices";

                            using (DbDataReader rd = cmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {
                                    DeviceData_V11.ScenariosDevicesRow dr = dd.ScenariosDevices.NewScenariosDevicesRow();

                                    // The key columns are converted without a null check, so a
                                    // DBNull in either one would make Convert.ToInt32 throw
                                    // InvalidCastException.
                                    dr.DeviceID = Convert.ToInt32(rd["DeviceID"]);
                                    dr.ScenarioID = Convert.ToInt32(rd["ScenarioID"]);

                                    // Optional columns are mapped to the typed row's null markers,
                                    // so callers can test them with IsDeviceStateIDNull and
                                    // IsDimLevelNull. Insert and Update store -1 rather than NULL
                                    // for a missing state, so rows saved through this class read
                                    // back as DeviceStateID -1, not null.
                                    if (rd.IsDBNull("DeviceStateID"))
                                        dr.SetDeviceStateIDNull();
                                    else
                                        dr.DeviceStateID = Convert.ToInt32(rd["DeviceStateID"]);

                                    if (rd.IsDBNull("DimLevel"))
                                        dr.SetDimLevelNull();
                                    else
                                        dr.DimLevel = Convert.ToInt32(rd["DimLevel"]);

                                    dd.ScenariosDevices.AddScenariosDevicesRow(dr);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null &&
                            conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                return dd;
            }

            static internal DeviceData_V11 GetScenariosDevicesByDeviceId(int deviceId)
            {
                DeviceData_V11 dd = new DeviceData_V11();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT * FROM ScenariosDevices WHERE DeviceID=@DeviceID";

                            DbParameter devP = cmd.CreateParameter();
                            devP.ParameterName = "@DeviceID";
                            devP.Value = deviceId;
                            cmd.Parameters.Add(devP);

                            using (DbDataReader rd = cmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {
                                    DeviceData_V11.ScenariosDevicesRow dr = dd.ScenariosDevices.NewScenariosDevicesRow();

                                    dr.DeviceID = Convert.ToInt32(rd["DeviceID"]);
                                    dr.ScenarioID = Convert.ToInt32(rd["ScenarioID"]);

                                    if (rd.IsDBNull("DeviceStateID"))
                                        dr.SetDeviceStateIDNull();
                                    else
                                        dr.DeviceStateID = Convert.ToInt32(rd["DeviceStateID"]);

                                    if (rd.IsDBNull("DimLevel"))
                                        dr.SetDimLevelNull();
                                    else
                                        dr.DimLevel = Convert.ToInt32(rd["DimLevel"]);

                                    dd.ScenariosDevices.AddScenariosDevicesRow(dr);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null &&
                            conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
                return dd;
            }

            /// <summary>
            /// Writes a new link row on the caller's connection without looking for an existing
            /// one. SaveScenarioDeviceConnection makes that check before calling it.
            /// </summary>
            static internal void Insert(DbConnection conn, ref DeviceData_V11.ScenariosDevicesRow dr)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = @"INSERT INTO ScenariosDevices 
                        (ScenarioID, DeviceID, DeviceStateID, DimLevel)
                        VALUES
                        (@ScenarioID, @DeviceID, @DeviceStateID, @DimLevel)
                        ";

                    DbParameter sId = cmd.CreateParameter();
                    DbParameter dId = cmd.CreateParameter();
                    DbParameter dstId = cmd.CreateParameter();
                    DbParameter dLevel = cmd.CreateParameter();

                    sId.ParameterName = "@ScenarioID";

                    dId.ParameterName = "@DeviceID";

                    dstId.ParameterName = "@DeviceStateID";

                    dLevel.ParameterName = "@DimLevel";


                    sId.Value = dr.ScenarioID;
                    dId.Value = dr.DeviceID;

                    // A missing state and an explicit -1 are both stored as -1 and never as NULL.
                    // For example, a row whose DeviceStateID was never set is written with -1,
                    // while a row with state 4 is written with 4.
                    if (dr.IsDeviceStateIDNull() || dr.DeviceStateID == -1)
                        dstId.Value = -1;
                    else
                        dstId.Value = dr.DeviceStateID;

                    // Unlike the state, DimLevel keeps its null: an unset value is stored as
                    // DBNull and reads back as null through Get.
                    if (dr.IsDimLevelNull())
                        dLevel.Value = DBNull.Value;
                    else
                        dLevel.Value = dr.DimLevel;
                    

                    cmd.Parameters.Add(sId);
                    cmd.Parameters.Add(dId);
                    cmd.Parameters.Add(dstId);
                    cmd.Parameters.Add(dLevel);

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Overwrites only the state and the dim level of the row that matches both DeviceID
            /// and ScenarioID. The key columns themselves are never changed.
            /// </summary>
            static internal void Update(DbConnection conn, ref DeviceData_V11.ScenariosDevicesRow dr)
            {
                // Throws DataException when no row matches, so Update never quietly affects zero
                // rows. The message reports only the ScenarioID.
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException(String.Format(
                        "Scenario with supplied ID does not exist. Invalid ID {0}.", dr.ScenarioID));
                }

                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = "UPDATE ScenariosDevices SET DeviceStateID=@DeviceStateID, DimLevel=@DimLevel WHERE DeviceID=@DeviceID AND ScenarioID=@ScenarioID";

                    DbParameter sId = cmd.CreateParameter();
                    DbParameter dId = cmd.CreateParameter();
                    DbParameter dstId = cmd.CreateParameter();
                    DbParameter dLevel = cmd.CreateParameter();

                    sId.ParameterName = "@ScenarioID";

                    dId.ParameterName = "@DeviceID";

                    dstId.ParameterName = "@DeviceStateID";

                    dLevel.ParameterName = "@DimLevel";


                    sId.Value = dr.ScenarioID;
                    dId.Value = dr.DeviceID;

                    // Applies the same -1 rule as Insert, so an update that clears the state
                    // stores -1.
                    if (dr.IsDeviceStateIDNull() || dr.DeviceStateID == -1)
                        dstId.Value = -1;
                    else
                        dstId.Value = dr.DeviceStateID;

                    if (dr.IsDimLevelNull())
                        dLevel.Value = DBNull.Value;
                    else
                        dLevel.Value = dr.DimLevel;

                    cmd.Parameters.Add(sId);
                    cmd.Parameters.Add(dId);
                    cmd.Parameters.Add(dstId);
                    cmd.Parameters.Add(dLevel);

                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Passes the table name, the two key column names and their values in matching order
            /// to the base class helper, and returns that helper's result.
            /// </summary>
            static internal bool DeleteById(int scenarioId, int deviceId) {
                return AbstractEntityDataAccessor.DeleteById("ScenariosDevices", new string[] { "ScenarioID", "DeviceID" }, new object[] { scenarioId, deviceId });
            }
        }
    }
}
