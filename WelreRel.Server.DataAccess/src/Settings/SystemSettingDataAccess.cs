/*
 * Stores system settings in the SystemSettings table through get, save and delete calls that each
 * hold AbstractDataAccess.DatabaseLock and log taking and releasing it. Get fills a new
 * SystemData_V10 with every stored setting. Save checks on one open connection whether the row's
 * ID exists. It then updates the row in place, or inserts it, in which case the row receives the
 * ID the database assigned. Insert and Update share AddParameters, so both write the same five
 * columns with the same NULL handling.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Settings
{
	/// <summary>
	/// The point of access to <see cref="SystemData_V10.SystemSettingsRow"/>s. Every public member
	/// takes AbstractDataAccess.DatabaseLock and logs taking and releasing it.
	/// </summary>
	public sealed class SystemSettingDataAccess
	{
		public SystemData_V10 GetSystemSettings()
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					return InternalAccessor.Get();
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		/// <summary>
		/// Inserts the row when its SystemSettingID is not stored yet and updates it otherwise.
		/// Returns the stored SystemSettingID.
		/// </summary>
		public int SaveSystemSetting(SystemData_V10.SystemSettingsRow dr)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// Rejecting null inside the lock but before GetConnection means a bad call
					// opens no connection.
					if (dr == null)
					{
						LogHelper.Logger.LogError(Constants.LOG_CATEGORY__SYSTEM_STORAGE, "SystemSetting is NULL. Can not save SystemSetting.");
						throw new ArgumentException("SystemSetting is NULL. Can not save SystemSetting.");
					}

					using (var conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// Insert or Update runs on the same connection the existence check
							// used. Under the lock, no other caller of the lock can change the row
							// in between.
							if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
								InternalAccessor.Update(conn, dr);
							else
								InternalAccessor.Insert(conn, dr);
						}
						finally
						{
							if (conn != null && conn.State == ConnectionState.Open) conn.Close();
						}
					}
					// After an Insert this returns the new database-assigned ID, and after an
					// Update it returns the ID the caller supplied.
					return dr.SystemSettingID;
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		public bool DeleteSystemSettingById(int id)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// Returns whatever the base DeleteById reports for the SystemSettings key.
					return AbstractEntityDataAccessor.DeleteById("SystemSettings", new[] { "SystemSettingID" }, id);
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		internal class InternalAccessor : AbstractEntityDataAccessor
		{
			internal static SystemData_V10 Get()
			{
				var ds = new SystemData_V10();
				using (var conn = DataObjectFactory.GetConnection(true))
				{
					try
					{
						using (var cmd = DataObjectFactory.GetCommand(conn))
						{
							cmd.CommandText = "SELECT * FROM SystemSettings";
							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.SystemSettings.NewSystemSettingsRow();
									// The two flags go through Convert.ToBoolean, so an integer
									// value of 0 gives false and any other number gives true. A
									// NULL in ID or either flag throws InvalidCastException, while
									// Name, DataType and Value become null columns.
									dr.SystemSettingID = Convert.ToInt32(rdr["SystemSettingID"]);
									dr.SystemSettingCanBeDeleted = Convert.ToBoolean(rdr["SystemSettingCanBeDeleted"]);
									dr.SystemSettingReadOnly = Convert.ToBoolean(rdr["SystemSettingReadOnly"]);
									if (rdr.IsDBNull("SystemSettingName")) dr.SetSystemSettingNameNull(); else dr.SystemSettingName = (string)rdr["SystemSettingName"];
									if (rdr.IsDBNull("SystemSettingDataType")) dr.SetSystemSettingDataTypeNull(); else dr.SystemSettingDataType = (string)rdr["SystemSettingDataType"];
									if (rdr.IsDBNull("SystemSettingValue")) dr.SetSystemSettingValueNull(); else dr.SystemSettingValue = (string)rdr["SystemSettingValue"];
									ds.SystemSettings.Rows.Add(dr);
								}
							}
						}
					}
					finally
					{
						if (conn != null && conn.State == ConnectionState.Open) conn.Close();
					}
				}
				return ds;
			}

			internal static void Insert(DbConnection conn, SystemData_V10.SystemSettingsRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					// SystemSettingID is not in the column list, so the database picks the key.
					cmd.CommandText = @"INSERT INTO SystemSettings
                                (SystemSettingName, SystemSettingDataType, SystemSettingValue, SystemSettingCanBeDeleted, SystemSettingReadOnly)
                                VALUES
                                (@SystemSettingName, @SystemSettingDataType, @SystemSettingValue, @SystemSettingCanBeDeleted, @SystemSettingReadOnly)";
					AddParameters(cmd, dr);
					cmd.ExecuteNonQuery();
				}

				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					// This is read on the same connection right after the INSERT, with the lock
					// still held by the save. The result is converted to int and overwrites the
					// row's ID.
					cmd.CommandText = GetLastIdQuery();
					dr.SystemSettingID = Convert.ToInt32(cmd.ExecuteScalar());
				}
			}

			internal static void Update(DbConnection conn, SystemData_V10.SystemSettingsRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = "UPDATE SystemSettings SET SystemSettingName=@SystemSettingName, SystemSettingDataType=@SystemSettingDataType, SystemSettingValue=@SystemSettingValue, SystemSettingCanBeDeleted=@SystemSettingCanBeDeleted, SystemSettingReadOnly=@SystemSettingReadOnly WHERE SystemSettingID=@SystemSettingID";
					AddParameters(cmd, dr);
					// The key is bound only here, after the shared parameters, and selects the
					// single row whose columns are all overwritten.
					var id = cmd.CreateParameter();
					id.ParameterName = "@SystemSettingID";
					id.Value = dr.SystemSettingID;
					cmd.Parameters.Add(id);
					cmd.ExecuteNonQuery();
				}
			}

			private static void AddParameters(DbCommand cmd, SystemData_V10.SystemSettingsRow dr)
			{
				// Null markers on the typed row become DBNull.Value, so a cleared Name, DataType
				// or Value is stored as SQL NULL rather than an empty string. The two flags have
				// no null path and are always written.
				AddParameter(cmd, "@SystemSettingName", dr.IsSystemSettingNameNull() ? (object)DBNull.Value : dr.SystemSettingName);
				AddParameter(cmd, "@SystemSettingDataType", dr.IsSystemSettingDataTypeNull() ? (object)DBNull.Value : dr.SystemSettingDataType);
				AddParameter(cmd, "@SystemSettingValue", dr.IsSystemSettingValueNull() ? (object)DBNull.Value : dr.SystemSettingValue);
				AddParameter(cmd, "@SystemSettingCanBeDeleted", dr.SystemSettingCanBeDeleted);
				AddParameter(cmd, "@SystemSettingReadOnly", dr.SystemSettingReadOnly);
			}

			private static void AddParameter(DbCommand cmd, string name, object value)
			{
				var p = cmd.CreateParameter();
				p.ParameterName = name;
				p.Value = value;
				cmd.Parameters.Add(p);
			}
		}
	}
}
