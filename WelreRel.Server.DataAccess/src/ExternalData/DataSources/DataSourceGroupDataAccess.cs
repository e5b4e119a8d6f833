using System;

using WelreRel.Common.Helpers;

using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

using System.Data;
using System.Data.Common;
using System.Reflection;

namespace WelreRel.Server.DataAccess.ExternalData.DataSources
{
	/// <summary>
	/// This class is meant to be the primary point of access to <see cref="ExternalData_V11.DataSourceGroupsRow"/>s.
	/// Its only public members are convenience methods for accessing the <see cref="ExternalData_V11.DataSourceGroupsRow"/>s data.
	/// No where outside of this class should there exist <see cref="DbCommand"/> or <see cref="DbDataReader"/> code.
	/// </summary>
	public sealed class DataSourceGroupDataAccess
	{
		/// <summary>
		/// Formats the query for getting all source device groups from the appropriate storage medium.
		/// </summary>
		/// <returns>All available source device groups.</returns>
		public ExternalData_V11 GetDataSourceGroups()
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			try
			{
				// Every public member takes AbstractDataAccess.DatabaseLock, so reads and writes
				// from different threads are serialized against the same database.
				lock (AbstractDataAccess.DatabaseLock)
				{
					return InternalAccessor.Get();
				}
			}
			finally
			{
				// This runs in the finally block, so the release is logged even when the accessor
				// throws.
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// Fromats the SQL query for persisting a groups information.
		/// </summary>
		/// <param name="dr">The <see cref="ExternalData_V11.DataSourceGroupsRow"/> representing the group to be persisted.</param>
		public int SaveDataSourceGroup(ExternalData_V11.DataSourceGroupsRow dr)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// The check runs inside the lock, so a null row still causes the lock-taken
					// and lock-released log entries before the ArgumentException reaches the
					// caller.
					if (dr == null)
					{
						LogHelper.Logger.LogError("DataAccess - System Storage", "DataSourceGroup is NULL. Can not save DataSourceGroup.");
						throw new ArgumentException("DataSourceGroup is NULL. Can not save DataSourceGroup.");
					}

					using (var conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// The row counts as new or existing by whether its ID is already
							// stored. A row whose ID is not in the table is inserted, and the ID
							// the database assigns replaces the one it came with.
							if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
								InternalAccessor.Update(conn, ref dr);
							else
								InternalAccessor.Insert(conn, ref dr);
						}
						finally
						{
							if (conn != null && conn.State == ConnectionState.Open) conn.Close();
						}
					}
					return dr.DataSourceGroupID;
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// Fromats the SQL query for deleting a source device group.
		/// </summary>
		/// <param name="id">The ID of the source device group to delete.</param>
		public bool DeleteDataSourceGroupById(int id)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					return InternalAccessor.DeleteById(id);
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// This class is meant to be the only point of exposure for direct SQL queries.
		/// Nowhere else in this class or anywhere else should there be explicitly defined SQL code.
		/// </summary>
		internal class InternalAccessor : AbstractEntityDataAccessor
		{
			internal static ExternalData_V11 Get()
			{
				var ds = new ExternalData_V11();
				using (var conn = DataObjectFactory.GetConnection(true))
				{
					try
					{
						using (var cmd = DataObjectFactory.GetCommand(conn))
						{
							cmd.CommandText = "SELECT * FROM DataSourceGroups";

							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.DataSourceGroups.NewDataSourceGroupsRow();

									dr.DataSourceGroupID = Convert.ToInt32(rdr["DataSourceGroupID"]);
									dr.DataSourceGroupName = (string)rdr["DataSourceGroupName"];

									// Description and parameters may be NULL in the table. They
									// are set through the typed-row null setters, because casting
									// DBNull to string would throw.
									if (rdr.IsDBNull("DataSourceGroupDescription")) dr.SetDataSourceGroupDescriptionNull(); else dr.DataSourceGroupDescription = (string)rdr["DataSourceGroupDescription"];
									if (rdr.IsDBNull("DataSourceGroupParameters")) dr.SetDataSourceGroupParametersNull(); else dr.DataSourceGroupParameters = (string)rdr["DataSourceGroupParameters"];

									ds.DataSourceGroups.Rows.Add(dr);
								}//END while (rdr.Read())
							}//END using (var rdr = cmd.ExecuteReader())
						}//END using (var cmd = DataObjectFactory.GetCommand(conn))
					}
					finally
					{
						if (conn != null && conn.State == ConnectionState.Open) conn.Close();
					}
				}//END using (var conn = DataObjectFactory.GetConnection(true))

				return ds;
			}

			internal static void Insert(DbConnection conn, ref ExternalData_V11.DataSourceGroupsRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = @"INSERT INTO DataSourceGroups 
                                (DataSourceGroupName, DataSourceGroupDescription, DataSourceGroupParameters)
                                VALUES
                                (@DataSourceGroupName, @DataSourceGroupDescription, @DataSourceGroupParameters)
                                ";

					var name = cmd.CreateParameter();
					var description = cmd.CreateParameter();
					var parameters = cmd.CreateParameter();
                
					name.ParameterName = "@DataSourceGroupName";
					description.ParameterName = "@DataSourceGroupDescription";
					parameters.ParameterName = "@DataSourceGroupParameters";

					name.Value = dr.DataSourceGroupName;
					// A null column on the row is sent as DBNull, so the stored value is SQL NULL
					// and not an empty string.
					description.Value = !dr.IsDataSourceGroupDescriptionNull() ? dr.DataSourceGroupDescription : (object)DBNull.Value;
					parameters.Value = !dr.IsDataSourceGroupParametersNull() ? dr.DataSourceGroupParameters : (object)DBNull.Value;

					cmd.Parameters.Add(name);
					cmd.Parameters.Add(description);
					cmd.Parameters.Add(parameters);

					cmd.ExecuteNonQuery();
				}

				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = GetLastIdQuery();
					// The new ID is written back into the row passed by ref, which lets
					// SaveDataSourceGroup return it to the caller.
					dr.DataSourceGroupID = Convert.ToInt32(cmd.ExecuteScalar());
				}
			}

			internal static void Update(DbConnection conn, ref ExternalData_V11.DataSourceGroupsRow dr)
			{
				using (var trans = conn.BeginTransaction())
				{
					// The existence check is repeated here because Update can also be called
					// without going through SaveDataSourceGroup. A missing ID throws
					// DataException, and nothing is written.
					if (!EntityWithIdExists(conn, dr))
					{
						throw new DataException(String.Format("DataSourceGroup with supplied ID does not exist. Invalid ID {0}.", dr.DataSourceGroupID));
					}

					using (var cmd = DataObjectFactory.GetCommand(conn))
					{
						cmd.CommandText = "UPDATE DataSourceGroups SET DataSourceGroupName=@DataSourceGroupName, DataSourceGroupDescription=@DataSourceGroupDescription, DataSourceGroupParameters=@DataSourceGroupParameters WHERE DataSourceGroupID=@DataSourceGroupID";

						var name = cmd.CreateParameter();
						var description = cmd.CreateParameter();
						var parameters = cmd.CreateParameter();
						var id = cmd.CreateParameter();

						name.ParameterName = "@DataSourceGroupName";
						description.ParameterName = "@DataSourceGroupDescription";
						parameters.ParameterName = "@DataSourceGroupParameters";
						id.ParameterName = "@DataSourceGroupID";

						name.Value = dr.DataSourceGroupName;
						description.Value = !dr.IsDataSourceGroupDescriptionNull() ? dr.DataSourceGroupDescription: (object)DBNull.Value;
						parameters.Value = !dr.IsDataSourceGroupParametersNull() ? dr.DataSourceGroupParameters: (object)DBNull.Value;

						id.Value = dr.DataSourceGroupID;

						cmd.Parameters.Add(name);
						cmd.Parameters.Add(description);
						cmd.Parameters.Add(parameters);
						cmd.Parameters.Add(id);

						cmd.ExecuteNonQuery();
						// The commit runs only after the UPDATE has finished. If the UPDATE
						// throws, disposing the transaction leaves it uncommitted.
						trans.Commit();
					}
				}
			}

			internal static bool DeleteById(int id)
			{
				var tableName = "DataSourceGroups";
				// The id is passed as a single key column to the shared DeleteById helper on the
				// base class. The bool comes from that helper.
				var whereClause = new[] { "DataSourceGroupId" };
				return DeleteById(tableName, whereClause, id);
			}
		}
	}
}
