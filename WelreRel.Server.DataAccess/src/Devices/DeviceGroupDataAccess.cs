/*
 * Reads, saves and deletes rows of the DeviceGroups table through the typed DeviceData_V11 data
 * set. Each public method logs that it takes the lock, holds AbstractDataAccess.DatabaseLock for
 * all of its database work, and logs the release in a finally block, so these calls run one at a
 * time with any other code locking the same object. The SQL work is handed to the static methods
 * of the nested InternalAccessor, which bind row values as parameters and copy columns back into
 * rows. SaveDeviceGroup chooses Insert or Update by whether a row with the entity's ID exists, and
 * returns the ID the row ends up with.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Reflection;
using WelreRel.Common.Helpers;

using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Devices
{
    public sealed class DeviceGroupDataAccess
    {
        #region Inner Class Data Accessor

        /// <summary>
        /// Static SQL routines for device groups; existence checks, last-ID queries and deletes go
        /// through static helpers of AbstractEntityDataAccessor.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {

            #region Select Methods


            /// <summary>
            /// Loads every DeviceGroups row into a new data set; an empty table yields a set whose
            /// DeviceGroups table has no rows, not null.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                DeviceData_V11 ds = new DeviceData_V11();


                // The connection comes from DataObjectFactory (passing true); the finally closes
                // it when it is still open, even if reading throws, before the using block
                // disposes it.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            cmd.CommandText = "SELECT * FROM DeviceGroups";

                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // NewDeviceGroupsRow makes a detached row with the table's
                                    // schema; it joins the table only at Rows.Add, after every
                                    // column is set.
                                    DeviceData_V11.DeviceGroupsRow dr = ds.DeviceGroups.NewDeviceGroupsRow();

                                    // Convert rather than a cast accepts whatever integer width
                                    // the provider returns, for example a 64-bit value, which an
                                    // (int) cast of a boxed long would reject.
                                    dr.DeviceGroupID = Convert.ToInt32(reader["DeviceGroupID"]);
                                    dr.DeviceGroupName = (string)reader["DeviceGroupName"];

                                    // Nullable columns are marked with SetXNull instead of being
                                    // assigned, because a typed row stores them as DBNull and
                                    // reading such a property would throw; callers must test
                                    // IsDeviceGroupDescriptionNull or IsDeviceGroupParametersNull
                                    // first.
                                    if (reader.IsDBNull("DeviceGroupDescription"))
                                        dr.SetDeviceGroupDescriptionNull();
                                    else
                                        dr.DeviceGroupDescription = (string)reader["DeviceGroupDescription"];

                                    if (reader.IsDBNull("DeviceGroupParameters"))
                                        dr.SetDeviceGroupParametersNull();
                                    else
                                        dr.DeviceGroupParameters = (string)reader["DeviceGroupParameters"];

                                    ds.DeviceGroups.Rows.Add(dr);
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

                // The rows hold values copied out of the reader, so the set stays usable after the
                // connection is closed.
                return ds;
            }

            #endregion

            #region Insert Methods

            /// <summary>
            /// Inserts the row on a connection the caller supplies and later closes, then writes
            /// the generated key back into dr.DeviceGroupID.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.DeviceGroupsRow dr)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // DeviceGroupID is left out of the column list so the database assigns it.
                    cmd.CommandText = @"INSERT INTO DeviceGroups 
                                (DeviceGroupName, DeviceGroupDescription, DeviceGroupParameters)
                                VALUES
                                (@DeviceGroupName, @DeviceGroupDescription, @DeviceGroupParameters)
                                ";

                    // Fill in Params list from Row Data
                    DbParameter param1 = cmd.CreateParameter();
                    DbParameter param2 = cmd.CreateParameter();
                    DbParameter param3 = cmd.CreateParameter();

                    param1.ParameterName = "@DeviceGroupName";
                    param2.ParameterName = "@DeviceGroupDescription";
                    param3.ParameterName = "@DeviceGroupParameters";
                    param1.Value = dr.DeviceGroupName;
                    // A null optional column in the row becomes DBNull.Value, so the database
                    // stores NULL rather than failing on a null reference.
                    param2.Value = dr.IsDeviceGroupDescriptionNull() ? (object)DBNull.Value : (object)dr.DeviceGroupDescription;
                    param3.Value = dr.IsDeviceGroupParametersNull() ? (object)DBNull.Value : (object)dr.DeviceGroupParameters;

                    // Add the generated parameters to the command.
                    // We need this otherwise command will not know where to insert the values.
                    cmd.Parameters.Add(param1);
                    cmd.Parameters.Add(param2);
                    cmd.Parameters.Add(param3);


                    // Execute
                    cmd.ExecuteNonQuery();
                }

                // Retrieve the ID assigned to the inserted row.
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    // Runs on the same connection right after the INSERT; the scalar becomes the
                    // row's ID, e.g. if it returns 7 the caller's row now has DeviceGroupID 7.
                    cmd.CommandText = AbstractEntityDataAccessor.GetLastIdQuery();
                    dr.DeviceGroupID = Convert.ToInt32(cmd.ExecuteScalar());
                }

            }

            #endregion

            #region Update Methods


            /// <summary>
            /// Overwrites the three editable columns of the row whose DeviceGroupID matches dr, and
            /// throws DataException when no such row exists.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.DeviceGroupsRow dr)
            {
                // Commit is reached only after the UPDATE has run; if the existence check or the
                // command throws, the using block disposes the transaction without committing it.
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    // Check if the record actually exists.
                    if (!AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                    {
                        throw new System.Data.DataException(String.Format(
                            "DeviceGroup with supplied ID does not exist. Invalid ID {0}.", dr.DeviceGroupID));
                    }

                    using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                    {

                        // Every editable column is rewritten, so a null description or parameters
                        // value in dr clears what was stored.
                        cmd.CommandText = @"UPDATE DeviceGroups SET DeviceGroupName=@DeviceGroupName, DeviceGroupDescription=@DeviceGroupDescription, DeviceGroupParameters=@DeviceGroupParameters WHERE DeviceGroupID=@DeviceGroupID";

                        // Fill in Params list from Row Data

                        DbParameter param1 = cmd.CreateParameter();
                        DbParameter param2 = cmd.CreateParameter();
                        DbParameter param3 = cmd.CreateParameter();
                        DbParameter param4 = cmd.CreateParameter();

                        param1.ParameterName = "@DeviceGroupName";
                        param2.ParameterName = "@DeviceGroupDescription";
                        param3.ParameterName = "@DeviceGroupParameters";
                        param4.ParameterName = "@DeviceGroupID";
                        param1.Value = dr.DeviceGroupName;
                        param2.Value = dr.IsDeviceGroupDescriptionNull() ? (object)DBNull.Value : (object)dr.DeviceGroupDescription;
                        param3.Value = dr.IsDeviceGroupParametersNull() ? (object)DBNull.Value : (object)dr.DeviceGroupParameters;
                        // The ID is used only in the WHERE clause; the key itself is never
                        // changed.
                        param4.Value = dr.DeviceGroupID;

                        // Add the generated parameters to the command.
                        // We need this otherwise command will not know where to insert the values.
                        cmd.Parameters.Add(param1);
                        cmd.Parameters.Add(param2);
                        cmd.Parameters.Add(param3);
                        cmd.Parameters.Add(param4);


                        // Execute
                        cmd.ExecuteNonQuery();

                        tran.Commit();
                    }
                }
            }

            #endregion

            #region Delete Methods

            /// <summary>
            /// Deletes by primary key through the shared helper, which takes parallel arrays of key
            /// column names and values, here one of each.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                string tableName = "DeviceGroups";
                string[] pkFieldNameList = new string[] { "DeviceGroupId" };

                return AbstractEntityDataAccessor.DeleteById(tableName, pkFieldNameList, new object[] { id });
            }
            #endregion

        }

        #endregion

        #region Select Methods

        /// <summary>
        /// Gets the device groups.
        /// </summary>
        /// <returns></returns>
        public DeviceData_V11 GetDeviceGroups()
        {
            // The "taken" entry is written before the lock statement, so it can appear while the
            // thread is still waiting; the "released" entry comes from finally after the lock is
            // left, even when Get throws.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            }
        }
        #endregion


        #region Update Methods

        /// <summary>
        /// Saves dr as a new or existing group and returns its ID, e.g. a row whose ID matches
        /// nothing in the table is inserted and the returned value is the newly assigned key.
        /// </summary>
        public int SaveDeviceGroup(DeviceData_V11.DeviceGroupsRow dr)
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), Constants.LOCK_NAME);
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Check if its valid variable.
                    if (dr == null)
                    {
                        // A null row is logged under the system-storage category and rejected with
                        // ArgumentException; this happens inside the lock, so both lock log
                        // entries are still written.
                        LogHelper.Logger.LogError(Constants.LOG_CATEGORY__SYSTEM_STORAGE, "DeviceGroup is NULL. Can not save DeviceGroup.");
                        throw new System.ArgumentException("DeviceGroup is NULL. Can not save DeviceGroup.");
                    }


                    // One connection serves the existence check and whichever of Insert or Update
                    // follows; the finally closes it even if either one throws.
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
                    
                    // Read after the connection is closed: Insert has already written the new key
                    // into dr, and Update leaves the existing ID as it was.
                    return dr.DeviceGroupID;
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
        /// Removes a group by ID while holding the shared lock and returns the shared delete
        /// helper's result.
        /// </summary>
        public bool DeleteDeviceGroupById(int id)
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
