/*
 * Reads, saves and deletes rows of the SystemStates table. Each public method takes
 * AbstractDataAccess.DatabaseLock and logs the lock as taken and released around its work. The
 * work itself is done by the nested InternalAccessor. Get opens its own connection, while Save
 * uses the connection its caller opened, so the existence check and the write share one connection
 * under the same lock.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.States
{
	/// <summary>
	/// The point of access to stored <see cref="SystemData_V10.SystemStatesRow"/>s. Every public
	/// member takes AbstractDataAccess.DatabaseLock.
	/// </summary>
	public sealed class SystemStateDataAccess
	{
		public SystemData_V10 GetSystemStates()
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
				// Runs in finally, so the release is logged even when the read throws.
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		/// <summary>
		/// Inserts the row under its SystemStateID when that id is not stored yet and updates it
		/// otherwise. The business layer chooses the id.
		/// </summary>
		public void SaveSystemState(SystemData_V10.SystemStatesRow dr)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					using (var conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// The existence check runs first on the same connection, and its
							// result decides between UPDATE and INSERT in Save.
							InternalAccessor.Save(conn, dr, AbstractEntityDataAccessor.EntityWithIdExists(conn, dr));
						}
						finally
						{
							// The connection is closed here when it is still open, before the
							// using block disposes it.
							if (conn != null && conn.State == ConnectionState.Open) conn.Close();
						}
					}
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		public bool DeleteSystemStateById(int id)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// Passes the table name and its key column, and returns the helper's result
					// unchanged.
					return AbstractEntityDataAccessor.DeleteById("SystemStates", new[] { "SystemStateID" }, id);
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
							// Columns are read by name below, so the column order in the table
							// does not matter.
							cmd.CommandText = "SELECT * FROM SystemStates";
							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.SystemStates.NewSystemStatesRow();
									// Convert is used so the id and flag columns are accepted
									// whatever numeric type the provider returns, e.g. 1 becomes
									// true and 0 becomes false.
									dr.SystemStateID = Convert.ToInt32(rdr["SystemStateID"]);
									// Only DataType and Value are checked for DBNull; a NULL name
									// would fail this cast.
									dr.SystemStateName = (string)rdr["SystemStateName"];
									dr.SystemStateCanBeDeleted = Convert.ToBoolean(rdr["SystemStateCanBeDeleted"]);
									dr.SystemStateReadOnly = Convert.ToBoolean(rdr["SystemStateReadOnly"]);
									if (rdr.IsDBNull("SystemStateDataType")) dr.SetSystemStateDataTypeNull(); else dr.SystemStateDataType = (string)rdr["SystemStateDataType"];
									if (rdr.IsDBNull("SystemStateValue")) dr.SetSystemStateValueNull(); else dr.SystemStateValue = (string)rdr["SystemStateValue"];
									ds.SystemStates.Rows.Add(dr);
								}
							}
						}
					}
					finally
					{
						if (conn != null && conn.State == ConnectionState.Open) conn.Close();
					}
				}
				// A table with no rows gives an empty SystemStates table, not null.
				return ds;
			}

			internal static void Save(DbConnection conn, SystemData_V10.SystemStatesRow dr, bool exists)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = exists
						? "UPDATE SystemStates SET SystemStateName=@SystemStateName, SystemStateDataType=@SystemStateDataType, SystemStateValue=@SystemStateValue, SystemStateCanBeDeleted=@SystemStateCanBeDeleted, SystemStateReadOnly=@SystemStateReadOnly WHERE SystemStateID=@SystemStateID"
						: "INSERT INTO SystemStates (SystemStateID, SystemStateName, SystemStateDataType, SystemStateValue, SystemStateCanBeDeleted, SystemStateReadOnly) VALUES (@SystemStateID, @SystemStateName, @SystemStateDataType, @SystemStateValue, @SystemStateCanBeDeleted, @SystemStateReadOnly)";
					// Both statements use the same parameter names, so one set of parameters
					// serves either branch.
					AddParameter(cmd, "@SystemStateID", dr.SystemStateID);
					AddParameter(cmd, "@SystemStateName", dr.SystemStateName);
					// The typed row's null flag is checked first, and a missing value is sent as
					// DBNull.Value rather than reading the property.
					AddParameter(cmd, "@SystemStateDataType", dr.IsSystemStateDataTypeNull() ? (object)DBNull.Value : dr.SystemStateDataType);
					AddParameter(cmd, "@SystemStateValue", dr.IsSystemStateValueNull() ? (object)DBNull.Value : dr.SystemStateValue);
					AddParameter(cmd, "@SystemStateCanBeDeleted", dr.SystemStateCanBeDeleted);
					AddParameter(cmd, "@SystemStateReadOnly", dr.SystemStateReadOnly);
					cmd.ExecuteNonQuery();
				}
			}

			/// <summary>
			/// CreateParameter keeps this independent of the database provider behind DbCommand.
			/// </summary>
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
