/*
 * Reads, saves and deletes rows of the DeviceModes table through the DeviceData_V11 dataset. Each
 * public method logs, takes the shared AbstractDataAccess.DatabaseLock and hands the work to the
 * nested InternalAccessor, so its database calls are serialized with any other code that locks the
 * same object. Saving chooses update or insert by whether the row's ID already exists, and both
 * paths refuse a name already held by a different ID. After an insert the database-assigned ID is
 * written back into the row, which is why SaveDeviceMode can return the ID straight from the row.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Devices {
    public sealed class DeviceModeDataAccess {
        /// <summary>
        /// Returns a new dataset holding every DeviceModes row, read while the lock is held; the
        /// finally logs the release even when the read throws.
        /// </summary>
        public DeviceData_V11 GetDeviceModes() {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    return InternalAccessor.Get();
                }
            }
            finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Inserts or updates one mode row and returns its DeviceModeID, which for a new row is the
        /// ID the database assigned and Insert copied back. A null row is logged and rejected with
        /// ArgumentException before any connection is opened.
        /// </summary>
        public int SaveDeviceMode( DeviceData_V11.DeviceModesRow dr ) {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    if(ReferenceEquals(dr, null)) {
                        LogHelper.Logger.LogError("DataAccess - System Storage", "DeviceMode is NULL. Can not save DeviceMode.");
                        throw new ArgumentException("DeviceMode is NULL. Can not save DeviceMode.");
                    }

                    // Open a connection
                    using(DbConnection conn = DataObjectFactory.GetConnection(true)) {
                        // The existence check and the write share one connection. The ID in the
                        // row picks the branch: a row whose ID is not in the table is inserted and
                        // receives a new ID; one whose ID is found is updated in place.
                        try {
                            // Insert or Update the contents of the DeviceModeData
                            if(InternalAccessor.EntityWithIdExists(conn, dr)) {
                                InternalAccessor.Update(conn, ref dr);
                            }
                            else {
                                InternalAccessor.Insert(conn, ref dr);
                            }
                        }
                        finally {
                            // Closes explicitly before the using disposes the connection; the
                            // State check skips connections that are not open.
                            if(conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }

                    // Read after the connection is released; by this point Insert has already
                    // replaced the row's ID with the generated one.
                    return dr.DeviceModeID;
                }
            }
            finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes the mode with this DeviceModeID through the inherited generic delete and returns
        /// its result, all under the database lock.
        /// </summary>
        public bool DeleteDeviceModeById(int id) {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Static SQL helpers for DeviceModes; EntityWithIdExists, GetLastIdQuery and the
        /// three-argument DeleteById come from the inherited base.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor {
            /// <summary>
            /// True when a row other than the one with this id already uses the name. ExecuteScalar
            /// gives the first column of the first match, or null when nothing matches, so any hit
            /// counts: with a name held only by ID 3, id 3 yields false and id 5 yields true.
            /// </summary>
            internal static bool EntityWithNameButDifferentIdExists( DbConnection conn, int id, string name ) {
                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    cmd.CommandText = "SELECT * FROM DeviceModes " +
                                      "WHERE DeviceModeName=@DeviceModeName AND DeviceModeID <> @DeviceModeID";
                    DbParameter p1 = cmd.CreateParameter();
                    DbParameter p2 = cmd.CreateParameter();

                    p1.ParameterName = "@DeviceModeID";
                    p2.ParameterName = "@DeviceModeName";

                    p1.Value = id;
                    p2.Value = name;

                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);

                    return !ReferenceEquals(cmd.ExecuteScalar(), null);
                }
            }

            /// <summary>
            /// Builds a fresh DeviceData_V11 and adds one DeviceModesRow per table row; an empty
            /// table gives a dataset with no mode rows. A DBNull in any of the three columns makes
            /// its conversion or cast throw.
            /// </summary>
            internal static DeviceData_V11 Get() {
                // The devices object is the root object for all of the data associated with devices.
                DeviceData_V11 devices = new DeviceData_V11();

                // Open a connection
                using(DbConnection conn = DataObjectFactory.GetConnection(true)) {
                    try {
                        using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                            cmd.CommandText =
                                "SELECT * FROM DeviceModes";
                            using(DbDataReader dr = cmd.ExecuteReader()) {
                                //Create the DataSet for DeviceModes
                                while(dr.Read()) {
                                    // NewDeviceModesRow only creates a row with the table's shape;
                                    // it becomes part of the table at Rows.Add below.
                                    DeviceData_V11.DeviceModesRow devIModesRow = devices.DeviceModes.NewDeviceModesRow();
                                    devIModesRow.DeviceModeID = Convert.ToInt32(dr["DeviceModeID"]);
                                    devIModesRow.DeviceModeIndex = Convert.ToInt32(dr["DeviceModeIndex"]);
                                    devIModesRow.DeviceModeName = (string)dr["DeviceModeName"];

                                    devices.DeviceModes.Rows.Add(devIModesRow);
                                }
                            }
                        }
                    }
                    finally {
                        // Runs whether reading finished or threw, before the using disposes the
                        // connection.
                        if(conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }

                return devices;
            }

            /// <summary>
            /// Throws InvalidOperationException when the name is taken by another ID; otherwise
            /// inserts name and index, then reads the generated ID and stores it in the caller's
            /// row.
            /// </summary>
            internal static void Insert( DbConnection conn, ref DeviceData_V11.DeviceModesRow dr ) {
                if(EntityWithNameButDifferentIdExists(conn, dr.DeviceModeID, dr.DeviceModeName)) {
                    string ex = $"An attempt was made to insert a new entity with the same name as an already existing entity. Tried to insert name {dr.DeviceModeName}.";
                    LogHelper.Logger.LogError("DataAccess - Entity Storage", ex);
                    throw new InvalidOperationException(ex);
                }

                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    // DeviceModeID is left out of the column list because the database generates
                    // it; the next command fetches it.
                    cmd.CommandText = "INSERT INTO DeviceModes \r\n" +
                                      "                                (DeviceModeName, DeviceModeIndex)\r\n" +
                                      "                                VALUES\r\n" +
                                      "                                (@DeviceModeName, @DeviceModeIndex)\r\n" +
                                      "                                ";
                    DbParameter p1 = cmd.CreateParameter();
                    DbParameter p2 = cmd.CreateParameter();

                    p1.ParameterName = "@DeviceModeName";
                    p2.ParameterName = "@DeviceModeIndex";
                    
                    p1.Value = dr.DeviceModeName;
                    p2.Value = dr.DeviceModeIndex;

                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);

                    cmd.ExecuteNonQuery();
                }

                // Runs on the same connection directly after the INSERT, reading back the ID
                // assigned to the new row.
                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    cmd.CommandText = GetLastIdQuery();
                    dr.DeviceModeID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// Fails with InvalidOperationException when the name belongs to another ID and with
            /// DataException when the ID is not present; in both cases nothing is written.
            /// Otherwise it overwrites index and name of the row matched by DeviceModeID.
            /// </summary>
            internal static void Update( DbConnection conn, ref DeviceData_V11.DeviceModesRow dr ) {
                if(EntityWithNameButDifferentIdExists(conn, dr.DeviceModeID, dr.DeviceModeName)) {
                    string ex = $"An attempt was made to update an identity with an id and setting a name value to a name that alerady exists for another entity. If this is an update of an entity's id, delete the entity and save it instead of updating it. Tried to update id {dr.DeviceModeID}, name {dr.DeviceModeName}.";
                    LogHelper.Logger.LogError("DataAccess - Entity Storage", ex);
                    throw new InvalidOperationException(ex);
                }

                // If the ID check throws, the transaction is disposed without commit and is rolled
                // back.
                using(DbTransaction trans = conn.BeginTransaction()) {
                    if(!EntityWithIdExists(conn, dr)) {
                        throw new DataException(string.Format("DeviceMode with supplied ID does not exist. Invalid ID {0}.", dr.DeviceModeID));
                    }

                    using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                        cmd.CommandText = "UPDATE DeviceModes SET DeviceModeIndex=@DeviceModeIndex, DeviceModeName=@DeviceModeName " +
                                          "WHERE DeviceModeID=@DeviceModeID";

                        DbParameter p1 = cmd.CreateParameter();
                        DbParameter p2 = cmd.CreateParameter();
                        DbParameter p3 = cmd.CreateParameter();

                        p1.ParameterName = "@DeviceModeIndex";
                        p2.ParameterName = "@DeviceModeName";
                        p3.ParameterName = "@DeviceModeID";
                        
                        p2.Value = dr.DeviceModeName;
                        p3.Value = dr.DeviceModeID;
                        p1.Value = dr.DeviceModeIndex;
                        
                        cmd.Parameters.Add(p2);
                        cmd.Parameters.Add(p3);
                        cmd.Parameters.Add(p1);

                        cmd.ExecuteNonQuery();
                        // Commits only after the UPDATE has executed without error.
                        trans.Commit();
                    }
                }
            }

            /// <summary>
            /// Builds a one-column key, DeviceModeId equal to id, for the inherited DeleteById that
            /// takes table, column names and values.
            /// </summary>
            internal static bool DeleteById( int id ) {
                string tableName = "DeviceModes";
                string[] colNames = new string[1];
                object[] values = new object[1];

                colNames[0] = "DeviceModeId";
                values[0] = id;

                return DeleteById(tableName, colNames, values);
            }
        }
    }
}
