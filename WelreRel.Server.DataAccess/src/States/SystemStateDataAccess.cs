using System;
using System.Data;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.States
{
	/// <summary>
	/// The point of access to stored <see cref="SystemData_V10.SystemStatesRow"/>s. System states
	/// are read from the store once and kept in memory by the business layer, so only reading and
	/// deleting reach the database. Every public member takes AbstractDataAccess.DatabaseLock.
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
							cmd.CommandText = "SELECT * FROM SystemStates";
							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.SystemStates.NewSystemStatesRow();
									dr.SystemStateID = Convert.ToInt32(rdr["SystemStateID"]);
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
				return ds;
			}
		}
	}
}
