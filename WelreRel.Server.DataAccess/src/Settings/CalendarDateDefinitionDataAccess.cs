/*
 * Reads, saves and deletes calendar date definitions in the CalendarDateDefinitions table. Each
 * public call holds AbstractDataAccess.DatabaseLock and logs taking and releasing it. Get fills a
 * new SystemData_V10 row by row from a reader. A save opens one connection, asks the base accessor
 * whether the row's ID is stored, and then runs Update or Insert on that same connection. Insert
 * writes the ID the database assigned back onto the row, and the save returns it. Insert and
 * Update both bind the five data columns through AddParameters, so the NULL handling for both
 * lives in one place.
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
	/// The point of access to <see cref="SystemData_V10.CalendarDateDefinitionsRow"/>s. Every public
	/// member takes AbstractDataAccess.DatabaseLock and logs taking and releasing it.
	/// </summary>
	public sealed class CalendarDateDefinitionDataAccess
	{
		public SystemData_V10 GetCalendarDateDefinitions()
		{
			// The lock-taken entry is logged before the lock statement, so it marks the attempt
			// rather than the acquisition. The finally block logs the release whether the body
			// returns or throws.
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
		/// Inserts the row when its CalendarDateDefinitionID is not stored yet and updates it
		/// otherwise. Returns the stored CalendarDateDefinitionID.
		/// </summary>
		public int SaveCalendarDateDefinition(SystemData_V10.CalendarDateDefinitionsRow dr)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// A null row is rejected inside the lock but before a connection is opened, so
					// nothing reaches the database.
					if (dr == null)
					{
						LogHelper.Logger.LogError(Constants.LOG_CATEGORY__SYSTEM_STORAGE, "CalendarDateDefinition is NULL. Can not save CalendarDateDefinition.");
						throw new ArgumentException("CalendarDateDefinition is NULL. Can not save CalendarDateDefinition.");
					}

					using (var conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// The existence check and the write that follows share this connection
							// and run under the lock. No other caller of the lock can insert or
							// delete the same ID in between.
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
					// After an Insert this is the ID read back from the database, not the one the
					// caller passed in.
					return dr.CalendarDateDefinitionID;
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			}
		}

		public bool DeleteCalendarDateDefinitionById(int id)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), Constants.LOCK_NAME);
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					return AbstractEntityDataAccessor.DeleteById("CalendarDateDefinitions", new[] { "CalendarDateDefinitionID" }, id);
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
							cmd.CommandText = "SELECT * FROM CalendarDateDefinitions";
							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.CalendarDateDefinitions.NewCalendarDateDefinitionsRow();
									// ID, Day and TypeOfDay are read without a NULL check, so a
									// NULL in any of them throws InvalidCastException. Only Name,
									// Year and Month become null columns on the typed row.
									dr.CalendarDateDefinitionID = Convert.ToInt32(rdr["CalendarDateDefinitionID"]);
									dr.CalendarDateDefinitionDay = Convert.ToInt32(rdr["CalendarDateDefinitionDay"]);
									dr.CalendarDateDefinitionTypeOfDay = (string)rdr["CalendarDateDefinitionTypeOfDay"];
									if (rdr.IsDBNull("CalendarDateDefinitionName")) dr.SetCalendarDateDefinitionNameNull(); else dr.CalendarDateDefinitionName = (string)rdr["CalendarDateDefinitionName"];
									if (rdr.IsDBNull("CalendarDateDefinitionYear")) dr.SetCalendarDateDefinitionYearNull(); else dr.CalendarDateDefinitionYear = Convert.ToInt32(rdr["CalendarDateDefinitionYear"]);
									if (rdr.IsDBNull("CalendarDateDefinitionMonth")) dr.SetCalendarDateDefinitionMonthNull(); else dr.CalendarDateDefinitionMonth = Convert.ToInt32(rdr["CalendarDateDefinitionMonth"]);
									ds.CalendarDateDefinitions.Rows.Add(dr);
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

			internal static void Insert(DbConnection conn, SystemData_V10.CalendarDateDefinitionsRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					// The ID column is left out, so the database assigns the key and any ID
					// already on the row is ignored.
					cmd.CommandText = @"INSERT INTO CalendarDateDefinitions
                                (CalendarDateDefinitionName, CalendarDateDefinitionYear, CalendarDateDefinitionMonth, CalendarDateDefinitionDay, CalendarDateDefinitionTypeOfDay)
                                VALUES
                                (@CalendarDateDefinitionName, @CalendarDateDefinitionYear, @CalendarDateDefinitionMonth, @CalendarDateDefinitionDay, @CalendarDateDefinitionTypeOfDay)";
					AddParameters(cmd, dr);
					cmd.ExecuteNonQuery();
				}

				// A second command reads the new ID on the same connection while the save still
				// holds the database lock, and stores it on the row.
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = GetLastIdQuery();
					dr.CalendarDateDefinitionID = Convert.ToInt32(cmd.ExecuteScalar());
				}
			}

			internal static void Update(DbConnection conn, SystemData_V10.CalendarDateDefinitionsRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = "UPDATE CalendarDateDefinitions SET CalendarDateDefinitionName=@CalendarDateDefinitionName, CalendarDateDefinitionYear=@CalendarDateDefinitionYear, CalendarDateDefinitionMonth=@CalendarDateDefinitionMonth, CalendarDateDefinitionDay=@CalendarDateDefinitionDay, CalendarDateDefinitionTypeOfDay=@CalendarDateDefinitionTypeOfDay WHERE CalendarDateDefinitionID=@CalendarDateDefinitionID";
					AddParameters(cmd, dr);
					// Only Update binds the key, which picks the one row to overwrite. Every data
					// column is replaced, with NULL where the typed row has a null column.
					var id = cmd.CreateParameter();
					id.ParameterName = "@CalendarDateDefinitionID";
					id.Value = dr.CalendarDateDefinitionID;
					cmd.Parameters.Add(id);
					cmd.ExecuteNonQuery();
				}
			}

			private static void AddParameters(DbCommand cmd, SystemData_V10.CalendarDateDefinitionsRow dr)
			{
				// Name, Year and Month go to SQL NULL when the typed row marks them null, and the
				// cast to object gives both branches a common type. Day and TypeOfDay are always
				// written as they are. For example, Year null, Month 12 and Day 25 store NULL, 12
				// and 25.
				AddParameter(cmd, "@CalendarDateDefinitionName", dr.IsCalendarDateDefinitionNameNull() ? (object)DBNull.Value : dr.CalendarDateDefinitionName);
				AddParameter(cmd, "@CalendarDateDefinitionYear", dr.IsCalendarDateDefinitionYearNull() ? (object)DBNull.Value : dr.CalendarDateDefinitionYear);
				AddParameter(cmd, "@CalendarDateDefinitionMonth", dr.IsCalendarDateDefinitionMonthNull() ? (object)DBNull.Value : dr.CalendarDateDefinitionMonth);
				AddParameter(cmd, "@CalendarDateDefinitionDay", dr.CalendarDateDefinitionDay);
				AddParameter(cmd, "@CalendarDateDefinitionTypeOfDay", dr.CalendarDateDefinitionTypeOfDay);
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
