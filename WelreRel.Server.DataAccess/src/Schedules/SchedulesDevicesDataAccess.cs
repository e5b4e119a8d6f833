/*
 * Reads, inserts and deletes rows of SchedulesDevices, where each row pairs a DeviceID with a
 * ScheduleID and has no other columns this code reads. Each public method logs taking
 * AbstractDataAccess.DatabaseLock and holds the lock while the nested InternalAccessor runs the
 * SQL. It logs the release in finally. Saving never updates: a row that EntityWithIdExists already
 * reports is refused with a warning and false, and only a new pair is inserted. Deleting
 * identifies a row by both IDs together.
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
	public sealed class SchedulesDevicesDataAccess
	{
        /// <summary>
        /// Takes no lock itself; the outer class's public methods call it only inside DatabaseLock.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region SELECT functions

            /// <summary>
            /// Loads every link row into a new DeviceData_V11; each row from NewSchedulesDevicesRow
            /// belongs to the table only after Rows.Add. The connection is closed in finally, so a
            /// failing query or conversion does not leave it open.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                DeviceData_V11 backingStore = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand command = DataObjectFactory.GetCommand(conn))
                        {
                            command.CommandText = @"SELECT * FROM SchedulesDevices";

                            using (DbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    DeviceData_V11.SchedulesDevicesRow entitySchema = backingStore.SchedulesDevices.NewSchedulesDevicesRow();

                                    // Both IDs are converted without a DBNull check, so both
                                    // columns must be non-null; a NULL makes Convert.ToInt32
                                    // throw.
                                    entitySchema.DeviceID = Convert.ToInt32(dr["DeviceID"]);
                                    entitySchema.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);

                                    backingStore.SchedulesDevices.Rows.Add(entitySchema);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open) conn.Close();
                    }
                }

                return backingStore;
            }

            /// <summary>
            /// Same mapping as Get, limited by a parameterized WHERE on DeviceID; for example, id 7
            /// returns only the links of device 7, and if there are none the returned table is
            /// empty.
            /// </summary>
            internal static DeviceData_V11 GetByDeviceId(Int32 id)
            {
                DeviceData_V11 backingStore = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand command = DataObjectFactory.GetCommand(conn))
                        {
                            command.CommandText =
                                @"SELECT * FROM SchedulesDevices WHERE DeviceID=@DeviceID";

                            DbParameter paramDeviceID = command.CreateParameter();
                            paramDeviceID.ParameterName = "@DeviceID";
                            paramDeviceID.Value = id;

                            command.Parameters.Add(paramDeviceID);

                            using (DbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    DeviceData_V11.SchedulesDevicesRow entitySchema = backingStore.SchedulesDevices.NewSchedulesDevicesRow();

                                    entitySchema.DeviceID = Convert.ToInt32(dr["DeviceID"]);
                                    entitySchema.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);

                                    backingStore.SchedulesDevices.Rows.Add(entitySchema);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open) conn.Close();
                    }
                }

                return backingStore;
            }

            /// <summary>
            /// Mirrors GetByDeviceId but filters on ScheduleID; the id is bound as a parameter
            /// rather than placed in the SQL text.
            /// </summary>
            internal static DeviceData_V11 GetByScheduleId(Int32 id)
            {
                DeviceData_V11 backingStore = new DeviceData_V11();
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand command = DataObjectFactory.GetCommand(conn))
                        {
                            command.CommandText =
                                @"SELECT * FROM SchedulesDevices WHERE ScheduleID=@ScheduleID";

                            DbParameter paramScheduleID = command.CreateParameter();
                            paramScheduleID.ParameterName = "@ScheduleID";
                            paramScheduleID.Value = id;

                            command.Parameters.Add(paramScheduleID);

                            using (DbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    DeviceData_V11.SchedulesDevicesRow entitySchema = backingStore.SchedulesDevices.NewSchedulesDevicesRow();

                                    entitySchema.DeviceID = Convert.ToInt32(dr["DeviceID"]);
                                    entitySchema.ScheduleID = Convert.ToInt32(dr["ScheduleID"]);

                                    backingStore.SchedulesDevices.Rows.Add(entitySchema);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open) conn.Close();
                    }
                }

                return backingStore;
            }

            #endregion

            #region INSERT functions

            /// <summary>
            /// Writes one link row on the caller's connection. Unlike the ScheduleEntries insert,
            /// it reads back no generated key, because the row is addressed by its DeviceID and
            /// ScheduleID values alone.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.SchedulesDevicesRow dr)
            {
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    command.CommandText =
                        @"INSERT INTO SchedulesDevices
                                (DeviceID, ScheduleID)
                                VALUES
                                (@DeviceID, @ScheduleID)
                                ";

                    DbParameter paramDeviceID = command.CreateParameter();
                    DbParameter paramScheduleID = command.CreateParameter();

                    paramDeviceID.ParameterName = "@DeviceID";
                    paramScheduleID.ParameterName = "@ScheduleID";
                    paramDeviceID.Value = dr.DeviceID;
                    paramScheduleID.Value = dr.ScheduleID;

                    command.Parameters.Add(paramDeviceID);
                    command.Parameters.Add(paramScheduleID);

                    command.ExecuteNonQuery();
                }
            }

            #endregion

            #region DELETE functions

            /// <summary>
            /// The arguments arrive as (scheduleId, deviceId), but fields lists DeviceID first, so
            /// values is ordered deviceId, scheduleId to stay paired by position. For example,
            /// DeleteById(5, 12) deletes where DeviceID = 12 and ScheduleID = 5; reordering only
            /// one array would pair each ID with the wrong column.
            /// </summary>
            internal static bool DeleteById(int scheduleId, int deviceId)
            {
                string table = "SchedulesDevices";
                string[] fields = new string[] { "DeviceID", "ScheduleID" };
                object[] values = new object[] { deviceId, scheduleId };
                return DeleteById(table, fields, values);
            }

            #endregion
        }

        /// <summary>
		/// This public method will return a DeviceData_V11 object containing all  
		/// SchedulesDevices contained in persistent storage (database)
		/// </summary>
		public DeviceData_V11 GetSchedulesDevices()
		{
			// Logged before the lock is entered; the release entry is written in finally even if
			// Get throws.
			LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					return InternalAccessor.Get();
				}
			}
			finally
			{
				LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			}
		}

		/// <summary>
		/// Save the Schedule Device in persistent storage
		/// </summary>
		/// <param name="dr">The DataRow representing the SchedulesDevices
		/// </param>
		/// <returns>True indicates success, otherwise False.</returns>
		public bool SaveSchedulesDevices(DeviceData_V11.SchedulesDevicesRow dr)
		{
			LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// A null row is logged and rejected with ArgumentException while still inside
					// the lock, so the outer finally still logs the release.
					if (dr == null)
					{
						LogHelper.Logger.LogError("DataAccess - System Storage", "SchedulesDevices is NULL. Can not save SchedulesDevices.");
						throw new ArgumentException("SchedulesDevices is NULL. Can not save SchedulesDevices.");
					}

                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // An existing pair is not treated as an error: a warning is logged and
                            // false is returned with nothing written, and the inner finally still
                            // closes the connection first.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                            {
                                // Entity already exists in the database, so no need to insert
                                LogHelper.Logger.LogWarning( "DataAccess - System Storage", string.Format( "An attempt was made to save a connection between a device ({0}) and a schedule ({1}) but the connection already exists.", dr.DeviceID, dr.ScheduleID ) );
                                return false;
                            }
                            else
                            {
                                // Entity does not exist in the database, so perform an insert
                                InternalAccessor.Insert(conn, ref dr);
                                // true only means the INSERT ran without throwing; a database
                                // failure reaches the caller as an exception, not as false.
                                return true;
                            }
                        }
                        finally
                        {
                            if (conn != null && conn.State == ConnectionState.Open) conn.Close();
                        }
                    }
				}
			}
			finally
			{
				LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			}
		}

		/// <summary>
		/// Removes the SchedulesDevices from persistent storage (database).
		/// </summary>
		/// <param name="scheduleId">Schedule ID</param>
		/// <param name="deviceId">The ID of the Device</param>
		/// <returns>True indicates success, false failure.</returns>
		public bool DeleteSchedulesDevicesById(Int32 scheduleId, Int32 deviceId)
		{
			LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// The order is scheduleId then deviceId, matching InternalAccessor.DeleteById,
					// which reorders them to fit its field list.
					return InternalAccessor.DeleteById(scheduleId, deviceId);
				}
			}
			finally
			{
				LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			}
		}
	}
}
