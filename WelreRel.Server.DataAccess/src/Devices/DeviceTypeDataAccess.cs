/*
 * Reads, saves and deletes rows of the DeviceTypes table through the DeviceData_V11 dataset. Each
 * public method logs, takes the shared AbstractDataAccess.DatabaseLock and delegates to the nested
 * InternalAccessor, so work on types is serialized with other holders of that lock. Saving chooses
 * update or insert by whether the row's ID already exists; an insert is refused when another ID
 * already has the same name, and its generated ID is copied back into the row.
 * DeviceTypeParameters is the one column carried as DBNull in both directions, while the other
 * text columns must hold values when read.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Devices {
    public sealed class DeviceTypeDataAccess {
        /// <summary>
        /// Returns a new dataset holding every DeviceTypes row, read while the database lock is
        /// held; the release is logged in the finally even when the read throws.
        /// </summary>
        public DeviceData_V11 GetDeviceTypes() {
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
        /// Inserts or updates one type row and returns its DeviceTypeID, which for a new row is the
        /// ID the database assigned and Insert wrote back. A null row is logged and rejected with
        /// ArgumentException before a connection is opened.
        /// </summary>
        public int SaveDeviceType( DeviceData_V11.DeviceTypesRow dr ) {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try {
                lock (AbstractDataAccess.DatabaseLock) {
                    if(ReferenceEquals(dr, null)) {
                        string message = "DeviceType is NULL. Can not save DeviceType.";
                        LogHelper.Logger.LogError("DataAccess - System Storage", message);
                        throw new ArgumentException(message);
                    }

                    // Open a connection
                    using(DbConnection conn = DataObjectFactory.GetConnection(true)) {
                        // One connection serves both the existence check and the write. The ID in
                        // the row decides: a row whose ID is absent from the table is inserted and
                        // gets a new ID, a row whose ID is present is updated.
                        try {
                            // Insert or Update the contents of the DeviceTypeData
                            if(InternalAccessor.EntityWithIdExists(conn, dr)) {
                                InternalAccessor.Update(conn, ref dr);
                            }
                            else {
                                InternalAccessor.Insert(conn, ref dr);
                            }
                        }
                        finally {
                            // Explicit close before the using disposes the connection; the State
                            // check skips connections that are not open.
                            if(conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }

                    // Read after the connection is released; for an insert the row already carries
                    // the generated ID.
                    return dr.DeviceTypeID;
                }
            }
            finally {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes the type with this DeviceTypeID via the inherited generic delete and returns its
        /// result, all while the database lock is held.
        /// </summary>
        public bool DeleteDeviceTypeById(int id) {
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
        /// Static SQL helpers for DeviceTypes; EntityWithIdExists, GetLastIdQuery and the
        /// three-argument DeleteById come from the inherited base.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor {
            /// <summary>
            /// True when a row other than the one with this id already uses the name. ExecuteScalar
            /// returns the first column of the first match, or null when none matches, so any
            /// matching row counts: a name held only by ID 7 gives false for id 7 and true for id
            /// 9.
            /// </summary>
            internal static bool EntityWithNameButDifferentIdExists( DbConnection conn, int id, string name ) {
                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    cmd.CommandText = "SELECT * FROM DeviceTypes " +
                                      "WHERE DeviceTypeName=@DeviceTypeName AND DeviceTypeID <> @DeviceTypeID";
                    DbParameter p1 = cmd.CreateParameter();
                    DbParameter p2 = cmd.CreateParameter();

                    p1.ParameterName = "@DeviceTypeID";
                    p2.ParameterName = "@DeviceTypeName";

                    p1.Value = id;
                    p2.Value = name;

                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);

                    return !ReferenceEquals(cmd.ExecuteScalar(), null);
                }
            }

            /// <summary>
            /// Builds a fresh DeviceData_V11 and adds one DeviceTypesRow per table row; an empty
            /// table yields a dataset with no type rows. Name, manufacturer, category, protocol and
            /// model are cast straight to string, so a DBNull in any of them throws.
            /// </summary>
            internal static DeviceData_V11 Get() {
                // The devices object is the root object for all of the data associated with devices.
                DeviceData_V11 devices = new DeviceData_V11();

                // Open a connection
                using(DbConnection conn = DataObjectFactory.GetConnection(true)) {
                    try {
                        using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                            cmd.CommandText =
                                "SELECT * FROM DeviceTypes";
                            using(DbDataReader dr = cmd.ExecuteReader()) {
                                //Create the DataSet for DeviceTypes
                                while(dr.Read()) {
                                    // NewDeviceTypesRow only creates a row with the table's shape;
                                    // it joins the table at Rows.Add below.
                                    DeviceData_V11.DeviceTypesRow deviceTypeRow = devices.DeviceTypes.NewDeviceTypesRow();
                                    deviceTypeRow.DeviceTypeCategory = (string)dr["DeviceTypeCategory"];
                                    deviceTypeRow.DeviceTypeID = Convert.ToInt32(dr["DeviceTypeID"]);
                                    deviceTypeRow.DeviceTypeManufacturer = (string)dr["DeviceTypeManufacturer"];
                                    deviceTypeRow.DeviceTypeModel = (string)dr["DeviceTypeModel"];
                                    deviceTypeRow.DeviceTypeName = (string)dr["DeviceTypeName"];
                                    deviceTypeRow.DeviceTypeProtocol = (string)dr["DeviceTypeProtocol"];
                                    // Casting DBNull to string would throw, so for a NULL column
                                    // the row's own null flag is set instead, which
                                    // IsDeviceTypeParametersNull later reports.
                                    if(dr.IsDBNull("DeviceTypeParameters")) {
                                        deviceTypeRow.SetDeviceTypeParametersNull();
                                    }
                                    else {
                                        deviceTypeRow.DeviceTypeParameters = (string)dr["DeviceTypeParameters"];
                                    }

                                    devices.DeviceTypes.Rows.Add(deviceTypeRow);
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
            /// inserts the six data columns and then stores the generated ID in the caller's row.
            /// </summary>
            internal static void Insert( DbConnection conn, ref DeviceData_V11.DeviceTypesRow dr ) {
                if(EntityWithNameButDifferentIdExists(conn, dr.DeviceTypeID, dr.DeviceTypeName)) {
                    string ex = $"An attempt was made to insert a new entity with the same name as an already existing entity. Tried to insert name {dr.DeviceTypeName}.";
                    LogHelper.Logger.LogError("DataAccess - Entity Storage", ex);
                    throw new InvalidOperationException(ex);
                }

                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    // DeviceTypeID is absent from the column list because the database generates
                    // it; the second command reads it back.
                    cmd.CommandText = "INSERT INTO DeviceTypes \r\n" +
                                      "                                (DeviceTypeName, DeviceTypeManufacturer, DeviceTypeCategory, DeviceTypeProtocol, DeviceTypeModel, DeviceTypeParameters)\r\n" +
                                      "                                VALUES\r\n" +
                                      "                                (@DeviceTypeName, @DeviceTypeManufacturer, @DeviceTypeCategory, @DeviceTypeProtocol, @DeviceTypeModel, @DeviceTypeParameters)\r\n" +
                                      "                                ";

                    DbParameter p1 = cmd.CreateParameter();
                    DbParameter p2 = cmd.CreateParameter();
                    DbParameter p3 = cmd.CreateParameter();
                    DbParameter p4 = cmd.CreateParameter();
                    DbParameter p5 = cmd.CreateParameter();
                    DbParameter p6 = cmd.CreateParameter();

                    p1.ParameterName = "@DeviceTypeName";
                    p2.ParameterName = "@DeviceTypeManufacturer";
                    p3.ParameterName = "@DeviceTypeCategory";
                    p4.ParameterName = "@DeviceTypeProtocol";
                    p5.ParameterName = "@DeviceTypeModel";
                    p6.ParameterName = "@DeviceTypeParameters";

                    p1.Value = dr.DeviceTypeName;
                    p2.Value = dr.DeviceTypeManufacturer;
                    p3.Value = dr.DeviceTypeCategory;
                    p4.Value = dr.DeviceTypeProtocol;
                    p5.Value = dr.DeviceTypeModel;
                    // Maps the row's null flag back to DBNull, so a row read with NULL parameters
                    // is stored as NULL rather than failing on the typed property.
                    p6.Value = dr.IsDeviceTypeParametersNull() ? (object)DBNull.Value : dr.DeviceTypeParameters;

                    cmd.Parameters.Add(p1);
                    cmd.Parameters.Add(p2);
                    cmd.Parameters.Add(p3);
                    cmd.Parameters.Add(p4);
                    cmd.Parameters.Add(p5);
                    cmd.Parameters.Add(p6);

                    cmd.ExecuteNonQuery();
                }

                // Runs on the same connection right after the INSERT, reading back the ID assigned
                // to the new row.
                using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                    cmd.CommandText = GetLastIdQuery();
                    dr.DeviceTypeID = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// Overwrites all six data columns of the row matched by DeviceTypeID and commits; a
            /// missing ID raises DataException before anything is written.
            /// </summary>
            internal static void Update( DbConnection conn, ref DeviceData_V11.DeviceTypesRow dr ) {
                // If the ID check throws, the transaction is disposed without commit and is rolled
                // back.
                using(DbTransaction trans = conn.BeginTransaction()) {
                    if(!EntityWithIdExists(conn, dr)) {
                        throw new DataException(string.Format("DeviceType with supplied ID does not exist. Invalid ID {0}.", dr.DeviceTypeID));
                    }

                    using(DbCommand cmd = DataObjectFactory.GetCommand(conn)) {
                        cmd.CommandText = "UPDATE DeviceTypes SET DeviceTypeName=@DeviceTypeName, DeviceTypeManufacturer=@DeviceTypeManufacturer, DeviceTypeCategory=@DeviceTypeCategory, DeviceTypeProtocol=@DeviceTypeProtocol, DeviceTypeModel=@DeviceTypeModel, DeviceTypeParameters=@DeviceTypeParameters " +
                                          "WHERE DeviceTypeID=@DeviceTypeID";

                        DbParameter p1 = cmd.CreateParameter();
                        DbParameter p2 = cmd.CreateParameter();
                        DbParameter p3 = cmd.CreateParameter();
                        DbParameter p4 = cmd.CreateParameter();
                        DbParameter p5 = cmd.CreateParameter();
                        DbParameter p6 = cmd.CreateParameter();
                        DbParameter p7 = cmd.CreateParameter();

                        p1.ParameterName = "@DeviceTypeName";
                        p2.ParameterName = "@DeviceTypeManufacturer";
                        p3.ParameterName = "@DeviceTypeID";
                        p4.ParameterName = "@DeviceTypeCategory";
                        p5.ParameterName = "@DeviceTypeProtocol";
                        p6.ParameterName = "@DeviceTypeModel";
                        p7.ParameterName = "@DeviceTypeParameters";

                        p1.Value = dr.DeviceTypeName;
                        p2.Value = dr.DeviceTypeManufacturer;
                        p3.Value = dr.DeviceTypeID;
                        p4.Value = dr.DeviceTypeCategory;
                        p5.Value = dr.DeviceTypeProtocol;
                        p6.Value = dr.DeviceTypeModel;
                        // Same null mapping as in Insert: a row flagged null for parameters writes
                        // NULL to the column.
                        p7.Value = dr.IsDeviceTypeParametersNull() ? (object)DBNull.Value : dr.DeviceTypeParameters;

                        cmd.Parameters.Add(p1);
                        cmd.Parameters.Add(p2);
                        cmd.Parameters.Add(p3);
                        cmd.Parameters.Add(p4);
                        cmd.Parameters.Add(p5);
                        cmd.Parameters.Add(p6);
                        cmd.Parameters.Add(p7);

                        cmd.ExecuteNonQuery();
                        // Commits only after the UPDATE has executed without error.
                        trans.Commit();
                    }
                }
            }

            /// <summary>
            /// Builds a one-column key, DeviceTypeId equal to id, for the inherited DeleteById that
            /// takes table, column names and values.
            /// </summary>
            internal static bool DeleteById( int id ) {
                string tableName = "DeviceTypes";
                string[] colNames = new string[1];
                object[] values = new object[1];

                colNames[0] = "DeviceTypeId";
                values[0] = id;

                return DeleteById(tableName, colNames, values);
            }
        }
    }


}
