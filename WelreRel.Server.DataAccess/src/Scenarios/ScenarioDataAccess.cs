/*
 * Reads, saves, deletes and activates Scenarios rows while holding the shared
 * AbstractDataAccess.DatabaseLock, logging lock take and release around each public call. Each
 * public method hands the work to the nested InternalAccessor, which holds all the SQL text. Get
 * and SetScenarioActive open and close their own connection. Insert and Update run on a connection
 * that SaveScenario opens, and that connection also serves the existence check which picks between
 * them. Data moves in and out as typed DeviceData_V11 rows, and Get builds a new dataset on every
 * call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;

using WelreRel.Common.Helpers;

using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.Scenarios
{
	/// <summary>
	/// This class is meant to be the primary point of access to <see cref="DeviceData_V11.ScenariosRow"/>s.
	/// Its only public members are convenience methods for accessing the <see cref="DeviceData_V11.ScenariosRow"/>s data.
	/// No where outside of this class should there exist <see cref="DbCommand"/> or <see cref="DbDataReader"/> code.
	/// </summary>
	public sealed class ScenarioDataAccess
	{
		/// <summary>
		/// Formats the query for getting all scenarios from the appropriate storage medium.
		/// </summary>
		/// <returns>All available scenarios.</returns>
		public DeviceData_V11 GetScenarios()
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			// The "taken" entry is written before the lock is entered, and this finally writes the
			// "released" entry after the lock is left, even when Get throws.
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// Returning from inside the lock releases it as the block is left, and the
					// finally then runs.
					return InternalAccessor.Get();
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// Fromats the SQL query for persisting a scenario.
		/// </summary>
		/// <param name="dr">The <see cref="DeviceData_V11.ScenariosRow"/> representing the scenario to be persisted.</param>
		public int SaveScenario(DeviceData_V11.ScenariosRow dr)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// The null check runs inside the lock and logs the error before throwing, so
					// nothing touches the database for a null row.
					if (dr == null)
					{
						LogHelper.Logger.LogError("DataAccess - System Storage", "Scenario is NULL. Can not save Scenario.");
						throw new ArgumentException("Scenario is NULL. Can not save Scenario.");
					}

					using (var conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// The choice depends on whether the row's ID already exists. A new row
							// whose ScenarioID is not in the table goes to Insert, which
							// overwrites ScenarioID with the database-assigned value. Update
							// checks existence again on the same connection and throws
							// DataException if the row is missing.
							if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
								InternalAccessor.Update(conn, ref dr);
							else
								InternalAccessor.Insert(conn, ref dr);
						}
						finally
						{
							// The connection is closed in finally before the using block disposes
							// it, so it is closed whether the write succeeds or throws.
							if (conn != null && conn.State == ConnectionState.Open) conn.Close();
						}
					}
					// The row object is the one Insert wrote the new ID into, so after an insert
					// this returns the generated ID. After an update it returns the existing ID.
					return dr.ScenarioID;
				}//END lock (AbstractDataAccess.DatabaseLock)
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// Fromats the SQL query for deleting a scenario.
		/// </summary>
		/// <param name="id">The ID of the scenario to delete.</param>
		public bool DeleteScenarioById(int id)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// The inherited DeleteById overload receives the table name and key column,
					// and its bool result is returned unchanged.
					return InternalAccessor.DeleteById(id);
				}
			}
			finally
			{
				LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			}
		}

		/// <summary>
		/// Forces a certain scenario to be active and all other scenarios to be inactive.
		/// </summary>
		/// <param name="id">The ID of the scenario to make active.</param>
		/// <param name="active">The active state of the scenario.</param>
		public void SetScenarioActive(int id, bool active)
		{
			LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");
			// The lock is held for the whole transaction, so no other data-access method guarded
			// by DatabaseLock can run its SQL between the two updates.
			lock (AbstractDataAccess.DatabaseLock)
			{
				InternalAccessor.SetScenarioActive(id, active);
			}
			LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
		}

		/// <summary>
		/// This class is meant to be the only point of exposure for direct SQL queries.
		/// Nowhere else in this class or anywhere else should there be explicitly defined SQL code.
		/// </summary>
		internal class InternalAccessor : AbstractEntityDataAccessor
		{
			/// <summary>
			/// Every row in Scenarios is copied into a fresh DeviceData_V11, reading columns by
			/// name, so the order of columns in the SELECT does not matter.
			/// </summary>
			internal static DeviceData_V11 Get()
			{
				var ds = new DeviceData_V11();
				using (var conn = DataObjectFactory.GetConnection(true))
				{
					try
					{
						using (var cmd = DataObjectFactory.GetCommand(conn))
						{
							cmd.CommandText = "SELECT * FROM Scenarios";

							using (var rdr = cmd.ExecuteReader())
							{
								while (rdr.Read())
								{
									var dr = ds.Scenarios.NewScenariosRow();

									// These columns are read with direct casts and Convert calls,
									// so a DBNull in any of them throws InvalidCastException.
									// Convert.ToBoolean turns a stored integer 1 into true and 0
									// into false.
									dr.ScenarioAbbreviation = (string)rdr["ScenarioAbbreviation"];
									dr.ScenarioActive = Convert.ToBoolean(rdr["ScenarioActive"]);
									dr.ScenarioCanBeDeleted = Convert.ToBoolean(rdr["ScenarioCanBeDeleted"]);
									dr.ScenarioEnabled = Convert.ToBoolean(rdr["ScenarioEnabled"]);
									dr.ScenarioID = Convert.ToInt32(rdr["ScenarioID"]);
									dr.ScenarioReadOnly = Convert.ToBoolean(rdr["ScenarioReadOnly"]);

									// Nullable columns go through the typed Set...Null methods, so
									// Insert and Update can later tell a missing value from a real
									// one through Is...Null.
									if (rdr.IsDBNull("ScenarioIndex")) dr.SetScenarioIndexNull(); else dr.ScenarioIndex = Convert.ToInt32(rdr["ScenarioIndex"]);
									if (rdr.IsDBNull("ScenarioName")) dr.SetScenarioNameNull(); else dr.ScenarioName = (string)rdr["ScenarioName"];
									if (rdr.IsDBNull("ScenarioNextScenarioID")) dr.SetScenarioNextScenarioIDNull(); else dr.ScenarioNextScenarioID = Convert.ToInt32(rdr["ScenarioNextScenarioID"]);
									if (rdr.IsDBNull("ScenarioNextScenarioType")) dr.SetScenarioNextScenarioTypeNull(); else dr.ScenarioNextScenarioType = (string)rdr["ScenarioNextScenarioType"];
									if (rdr.IsDBNull("ScenarioParameters")) dr.SetScenarioParametersNull(); else dr.ScenarioParameters = (string)rdr["ScenarioParameters"];

									ds.Scenarios.AddScenariosRow(dr);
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

			/// <summary>
			/// Runs its updates inside one transaction on its own connection, so callers see either
			/// all of the changes or none.
			/// </summary>
			internal static void SetScenarioActive(int id, bool active)
			{
				using (var conn = DataObjectFactory.GetConnection(true))
				{
					try
					{
						using (var trans = conn.BeginTransaction())
						{
							try
							{
								#region Active's True

								// Other rows are cleared first and the target row is set second.
								// With scenario 2 active, a call with (3, true) sets
								// ScenarioActive to 0 on rows 1 and 2, then to 1 on row 3. If the
								// ID matches no row, every scenario ends up inactive and the
								// transaction still commits.
								if (active)
								{
									using (var cmd = DataObjectFactory.GetCommand(conn))
									{
										cmd.CommandText = @"UPDATE Scenarios 
                                SET ScenarioActive = 0
                                WHERE ScenarioID <> @ScenarioID;";

										var sid = cmd.CreateParameter();
										sid.ParameterName = "@ScenarioID";
										sid.Value = id;

										cmd.Parameters.Add(sid);

										cmd.ExecuteNonQuery();
									}//END using (var cmd = DataObjectFactory.GetCommand(conn))
									using (var cmd = DataObjectFactory.GetCommand(conn))
									{
										cmd.CommandText = @"UPDATE Scenarios 
                                SET ScenarioActive = 1
                                WHERE ScenarioID = @ScenarioID;";

										var sid = cmd.CreateParameter();
										sid.ParameterName = "@ScenarioID";
										sid.Value = id;

										cmd.Parameters.Add(sid);

										cmd.ExecuteNonQuery();
									}//END using (var cmd = DataObjectFactory.GetCommand(conn))
								}//END if (active)

								#endregion //END Active's True

								#region Active's False

								else
								{
									// Only the target row is cleared and other rows keep their
									// state, so this can leave no scenario active.
									using (var cmd = DataObjectFactory.GetCommand(conn))
									{
										cmd.CommandText = @"UPDATE Scenarios 
                                SET ScenarioActive = 0
                                WHERE ScenarioID = @ScenarioID;";

										var sid = cmd.CreateParameter();
										sid.ParameterName = "@ScenarioID";
										sid.Value = id;

										cmd.Parameters.Add(sid);

										cmd.ExecuteNonQuery();
									}//END using (var cmd = DataObjectFactory.GetCommand(conn))
								}//END Else Active's False

								#endregion //END Active's False

								trans.Commit();
							}//END try
							catch
							{
								// The rollback undoes any update that already ran, and the bare
								// throw rethrows the original exception with its stack trace.
								trans.Rollback();
								trans.Dispose();
								throw;
							}//END catch
						}//END using (var trans = conn.BeginTransaction())
					}
					finally
					{
						if (conn != null && conn.State == ConnectionState.Open) conn.Close();
					}
				}//END using (var conn = DataObjectFactory.GetConnection(true))
			}//END internal static void SetScenarioActive(int id, bool active)

			/// <summary>
			/// Needs an open connection from the caller. ScenarioID is not in the column list, so
			/// the database assigns it, and the follow-up query reads it back on the same
			/// connection.
			/// </summary>
			internal static void Insert(DbConnection conn, ref DeviceData_V11.ScenariosRow dr)
			{
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = @"INSERT INTO Scenarios 
                        (ScenarioName, ScenarioAbbreviation, ScenarioIndex, ScenarioCanBeDeleted, ScenarioReadOnly, ScenarioActive, ScenarioParameters, ScenarioNextScenarioType, ScenarioNextScenarioID, ScenarioEnabled)
                        VALUES
                        (@ScenarioName, @ScenarioAbbreviation, @ScenarioIndex, @ScenarioCanBeDeleted, @ScenarioReadOnly, @ScenarioActive, @ScenarioParameters, @ScenarioNextScenarioType, @ScenarioNextScenarioID, @ScenarioEnabled)
                        ";

					var abbrev = cmd.CreateParameter();
					var name = cmd.CreateParameter();
					var index = cmd.CreateParameter();
					var deletable = cmd.CreateParameter();
					var readOnly = cmd.CreateParameter();
					var active = cmd.CreateParameter();
					var parameters = cmd.CreateParameter();
					var nextType = cmd.CreateParameter();
					var nextId = cmd.CreateParameter();
					var enabled = cmd.CreateParameter();

					abbrev.ParameterName = "@ScenarioAbbreviation";
					name.ParameterName = "@ScenarioName";
					index.ParameterName = "@ScenarioIndex";
					deletable.ParameterName = "@ScenarioCanBeDeleted";
					readOnly.ParameterName = "@ScenarioReadOnly";
					active.ParameterName = "@ScenarioActive";
					parameters.ParameterName = "@ScenarioParameters";
					nextType.ParameterName = "@ScenarioNextScenarioType";
					nextId.ParameterName = "@ScenarioNextScenarioID";
					enabled.ParameterName = "@ScenarioEnabled";

					abbrev.Value = dr.ScenarioAbbreviation;
					name.Value = !dr.IsScenarioNameNull() ? dr.ScenarioName : (object)DBNull.Value;
					// A null index is stored as 0 rather than DBNull, so a row saved without an
					// index reads back from Get with ScenarioIndex 0.
					index.Value = !dr.IsScenarioIndexNull() ? dr.ScenarioIndex : (object)0;
					deletable.Value = dr.ScenarioCanBeDeleted;
					readOnly.Value = dr.ScenarioReadOnly;
					active.Value = dr.ScenarioActive;
					parameters.Value = !dr.IsScenarioParametersNull() ? dr.ScenarioParameters : (object)DBNull.Value;
					nextType.Value = dr.ScenarioNextScenarioType;
					nextId.Value = !dr.IsScenarioNextScenarioIDNull() ? dr.ScenarioNextScenarioID : (object)DBNull.Value;
					enabled.Value = dr.ScenarioEnabled;

					cmd.Parameters.Add(abbrev);
					cmd.Parameters.Add(name);
					cmd.Parameters.Add(index);
					cmd.Parameters.Add(deletable);
					cmd.Parameters.Add(readOnly);
					cmd.Parameters.Add(active);
					cmd.Parameters.Add(parameters);
					cmd.Parameters.Add(nextType);
					cmd.Parameters.Add(nextId);
					cmd.Parameters.Add(enabled);

					cmd.ExecuteNonQuery();
				}

				// GetLastIdQuery comes from AbstractEntityDataAccessor, and its scalar result is
				// converted to int and written onto the caller's row.
				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					cmd.CommandText = GetLastIdQuery();
					dr.ScenarioID = Convert.ToInt32(cmd.ExecuteScalar());
				}
			}

			/// <summary>
			/// Precondition: the row's ID must already exist, otherwise a DataException naming the
			/// ID is thrown before any UPDATE runs.
			/// </summary>
			internal static void Update(DbConnection conn, ref DeviceData_V11.ScenariosRow dr)
			{
				if (!EntityWithIdExists(conn, dr))
				{
					throw new DataException(String.Format("Scenario with supplied ID does not exist. Invalid ID {0}.", dr.ScenarioID));
				}

				using (var cmd = DataObjectFactory.GetCommand(conn))
				{
					// Every column is overwritten from the row, so a field left null on the row is
					// stored as DBNull, or as 0 for ScenarioIndex, replacing the stored value.
					cmd.CommandText = "UPDATE Scenarios SET ScenarioName=@ScenarioName, ScenarioAbbreviation=@ScenarioAbbreviation, ScenarioIndex=@ScenarioIndex, ScenarioCanBeDeleted=@ScenarioCanBeDeleted, ScenarioReadOnly=@ScenarioReadOnly, ScenarioActive=@ScenarioActive, ScenarioParameters=@ScenarioParameters, ScenarioNextScenarioType=@ScenarioNextScenarioType, ScenarioEnabled=@ScenarioEnabled, ScenarioNextScenarioID=@ScenarioNextScenarioID WHERE ScenarioID=@ScenarioID";

					var abbrev = cmd.CreateParameter();
					var name = cmd.CreateParameter();
					var index = cmd.CreateParameter();
					var deletable = cmd.CreateParameter();
					var readOnly = cmd.CreateParameter();
					var active = cmd.CreateParameter();
					var parameters = cmd.CreateParameter();
					var nextType = cmd.CreateParameter();
					var nextId = cmd.CreateParameter();
					var enabled = cmd.CreateParameter();
					var id = cmd.CreateParameter();

					abbrev.ParameterName = "@ScenarioAbbreviation";
					name.ParameterName = "@ScenarioName";
					index.ParameterName = "@ScenarioIndex";
					deletable.ParameterName = "@ScenarioCanBeDeleted";
					readOnly.ParameterName = "@ScenarioReadOnly";
					active.ParameterName = "@ScenarioActive";
					parameters.ParameterName = "@ScenarioParameters";
					nextType.ParameterName = "@ScenarioNextScenarioType";
					nextId.ParameterName = "@ScenarioNextScenarioID";
					enabled.ParameterName = "@ScenarioEnabled";
					id.ParameterName = "@ScenarioID";

					abbrev.Value = dr.ScenarioAbbreviation;
					name.Value = !dr.IsScenarioNameNull() ? dr.ScenarioName : (object)DBNull.Value;
					// This follows the same rule as Insert, where a null index is written as 0.
					index.Value = !dr.IsScenarioIndexNull() ? dr.ScenarioIndex : (object)0;
					deletable.Value = dr.ScenarioCanBeDeleted;
					readOnly.Value = dr.ScenarioReadOnly;
					active.Value = dr.ScenarioActive;
					parameters.Value = !dr.IsScenarioParametersNull() ? dr.ScenarioParameters : (object)DBNull.Value;
					nextType.Value = dr.ScenarioNextScenarioType;
					nextId.Value = !dr.IsScenarioNextScenarioIDNull() ? dr.ScenarioNextScenarioID : (object)DBNull.Value;
					enabled.Value = dr.ScenarioEnabled;
					// This value binds the WHERE clause, so the update touches only the row whose
					// ScenarioID matches the row passed in.
					id.Value = dr.ScenarioID;

					cmd.Parameters.Add(abbrev);
					cmd.Parameters.Add(name);
					cmd.Parameters.Add(index);
					cmd.Parameters.Add(deletable);
					cmd.Parameters.Add(readOnly);
					cmd.Parameters.Add(active);
					cmd.Parameters.Add(parameters);
					cmd.Parameters.Add(nextType);
					cmd.Parameters.Add(nextId);
					cmd.Parameters.Add(enabled);
					cmd.Parameters.Add(id);

					cmd.ExecuteNonQuery();
				}
			}

			internal static bool DeleteById(int id)
			{
				// The table name and key column are handed to the inherited DeleteById overload,
				// which builds and runs the delete.
				var tableName = "Scenarios";
				var whereClause = new[] { "ScenarioId" };
				return DeleteById(tableName, whereClause, id);
			}
		}
	}
}
