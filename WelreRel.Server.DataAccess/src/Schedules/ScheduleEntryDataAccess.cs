/*
 * Reads, saves and deletes rows of the ScheduleEntries table, moving them between the database and
 * DeviceData_V11 typed rows. Each public method logs that it is taking the shared
 * AbstractDataAccess.DatabaseLock and holds that lock for all of its database work. It logs the
 * release in a finally block and hands the SQL to the nested InternalAccessor. Saving first asks
 * EntityWithIdExists whether the row's ScheduleEntryID is already stored. It then runs either an
 * UPDATE inside a transaction, or an INSERT followed by a last-ID query that writes the generated
 * key back into the caller's row.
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
	public sealed class ScheduleEntryDataAccess
	{
		/// <summary>
		/// Holds the SQL for ScheduleEntries and takes no lock itself; the outer public methods
		/// call it only while holding DatabaseLock, and Insert and Update work on a connection the
		/// caller opened.
		/// </summary>
		internal class InternalAccessor : AbstractEntityDataAccessor
		{
			#region SELECT functions

			/// <summary>
			/// Loads every ScheduleEntries row into a new DeviceData_V11 on its own connection; an
			/// empty table gives a dataset whose ScheduleEntries table has no rows.
			/// </summary>
			internal static DeviceData_V11 Get()
			{
				DeviceData_V11 backingStore = new DeviceData_V11();
				using (DbConnection conn = DataObjectFactory.GetConnection(true))
				{
					using (DbCommand command = DataObjectFactory.GetCommand(conn))
					{
						command.CommandText = @"SELECT * FROM ScheduleEntries";

						using (DbDataReader dr = command.ExecuteReader())
						{
							while (dr.Read())
							{
								DeviceData_V11.ScheduleEntriesRow entitySchema = backingStore.ScheduleEntries.NewScheduleEntriesRow();

								// These two columns are converted with no DBNull check, so they
								// must be non-null; Convert throws InvalidCastException on DBNull.
								entitySchema.ScheduleEntryEnabled = Convert.ToBoolean(dr["ScheduleEntryEnabled"]);
								entitySchema.ScheduleEntryID = Convert.ToInt32(dr["ScheduleEntryID"]);

								// Nullable columns are marked with the typed row's Set...Null
								// method rather than assigned, because DBNull cannot go into a
								// typed property; callers must test the matching Is...Null before
								// reading such a property.
								if (dr.IsDBNull("DeviceActionID")) entitySchema.SetDeviceActionIDNull();
								else entitySchema.DeviceActionID = Convert.ToInt32(dr["DeviceActionID"]);

								if (dr.IsDBNull("ScheduleEntryIndex")) entitySchema.SetScheduleEntryIndexNull();
								else entitySchema.ScheduleEntryIndex = Convert.ToInt32(dr["ScheduleEntryIndex"]);

								if (dr.IsDBNull("ScheduleEntryName")) entitySchema.SetScheduleEntryNameNull();
								else entitySchema.ScheduleEntryName = (string)dr["ScheduleEntryName"];

								if (dr.IsDBNull("ScheduleEntryParameters")) entitySchema.SetScheduleEntryParametersNull();
								else entitySchema.ScheduleEntryParameters = (string)dr["ScheduleEntryParameters"];

								if (dr.IsDBNull("ScheduleEntryTimeTriggered")) entitySchema.SetScheduleEntryTimeTriggeredNull();
								else entitySchema.ScheduleEntryTimeTriggered = Convert.ToDateTime(dr["ScheduleEntryTimeTriggered"]);

								if (dr.IsDBNull("ScheduleID")) entitySchema.SetScheduleIDNull();
								else entitySchema.ScheduleID = dr.IsDBNull("ScheduleID") ? 0 : Convert.ToInt32(dr["ScheduleID"]);

								backingStore.ScheduleEntries.AddScheduleEntriesRow(entitySchema);
							}
						}
					}

					if (conn != null && conn.State == ConnectionState.Open) conn.Close();
				}

				return backingStore;
			}

			#endregion

			#region INSERT functions

			/// <summary>
			/// Inserts the row on the caller's connection, then reads the generated key into
			/// dr.ScheduleEntryID, which SaveScheduleEntry returns; the key query runs as a second
			/// command on the same connection right after the INSERT.
			/// </summary>
			internal static void Insert(DbConnection conn, ref DeviceData_V11.ScheduleEntriesRow dr)
			{
				using (DbCommand command = DataObjectFactory.GetCommand(conn))
				{
					command.CommandText = @"INSERT INTO ScheduleEntries 
                                        (ScheduleEntryName, ScheduleEntryIndex, ScheduleEntryTimeTriggered, ScheduleEntryEnabled, ScheduleEntryParameters, ScheduleID, DeviceActionID)
                                        VALUES
                                        (@ScheduleEntryName, @ScheduleEntryIndex, @ScheduleEntryTimeTriggered, @ScheduleEntryEnabled, @ScheduleEntryParameters, @ScheduleID, @DeviceActionID)
                                        ";

					DbParameter paramScheduleEntryID = command.CreateParameter();
					DbParameter paramScheduleEntryName = command.CreateParameter();
					DbParameter paramScheduleEntryIndex = command.CreateParameter();
					DbParameter paramScheduleEntryTimeTriggered = command.CreateParameter();
					DbParameter paramScheduleEntryEnabled = command.CreateParameter();
					DbParameter paramScheduleEntryParameters = command.CreateParameter();
					DbParameter paramScheduleID = command.CreateParameter();
					DbParameter paramDeviceActionID = command.CreateParameter();

					paramScheduleEntryID.ParameterName = "@ScheduleEntryID";
					paramScheduleEntryTimeTriggered.ParameterName = "@ScheduleEntryTimeTriggered";
					paramDeviceActionID.ParameterName = "@DeviceActionID";
					paramScheduleEntryParameters.ParameterName = "@ScheduleEntryParameters";
					paramScheduleEntryName.ParameterName = "@ScheduleEntryName";
					paramScheduleEntryIndex.ParameterName = "@ScheduleEntryIndex";
					paramScheduleEntryEnabled.ParameterName = "@ScheduleEntryEnabled";
					paramScheduleID.ParameterName = "@ScheduleID";

					paramScheduleEntryID.Value = dr.ScheduleEntryID;
					// A null row field becomes a DBNull.Value parameter; the (object) casts give
					// both branches of each conditional a common type.
					paramScheduleEntryTimeTriggered.Value = dr.IsScheduleEntryTimeTriggeredNull() ? DBNull.Value : (object)dr.ScheduleEntryTimeTriggered;
					paramDeviceActionID.Value = dr.IsDeviceActionIDNull() ? DBNull.Value : (object)dr.DeviceActionID;
					paramScheduleEntryParameters.Value = dr.IsScheduleEntryParametersNull() ? (object)DBNull.Value : dr.ScheduleEntryParameters;
					paramScheduleEntryName.Value = dr.IsScheduleEntryNameNull() ? (object)DBNull.Value : dr.ScheduleEntryName;
					// ScheduleEntryIndex is handled differently: a null index is stored as 0, so a
					// row saved without an index reads back through Get as index 0, not null.
					// Enabled is sent as 1 or 0, so true becomes 1.
					paramScheduleEntryIndex.Value = dr.IsScheduleEntryIndexNull() ? 0 : dr.ScheduleEntryIndex;
					paramScheduleEntryEnabled.Value = dr.ScheduleEntryEnabled ? 1 : 0;
					paramScheduleID.Value = dr.IsScheduleIDNull() ? DBNull.Value : (object)dr.ScheduleID;

					command.Parameters.Add(paramScheduleEntryID);
					command.Parameters.Add(paramScheduleEntryTimeTriggered);
					command.Parameters.Add(paramDeviceActionID);
					command.Parameters.Add(paramScheduleEntryParameters);
					command.Parameters.Add(paramScheduleEntryName);
					command.Parameters.Add(paramScheduleEntryIndex);
					command.Parameters.Add(paramScheduleEntryEnabled);
					command.Parameters.Add(paramScheduleID);

					command.ExecuteNonQuery();
				}

				using (DbCommand command = DataObjectFactory.GetCommand(conn))
				{
					// GetLastIdQuery comes from the base accessor; its scalar result is converted
					// to int, so a returned 42 sets dr.ScheduleEntryID to 42.
					command.CommandText = GetLastIdQuery();
					dr.ScheduleEntryID = Convert.ToInt32(command.ExecuteScalar());
				}
			}

			#endregion

			#region UPDATE functions

			/// <summary>
			/// Rewrites every column of the stored row whose ScheduleEntryID matches dr, inside one
			/// transaction on the caller's connection. Existence is checked again here, so a
			/// missing ID throws DataException instead of running an UPDATE that matches no row.
			/// </summary>
			internal static void Update(DbConnection conn, ref DeviceData_V11.ScheduleEntriesRow dr)
			{
				using (DbTransaction transaction = conn.BeginTransaction())
				{
					if (false == EntityWithIdExists(conn, dr))
					{
						throw new DataException(String.Format("Schedule with supplied ID does not exist. Invalid ID {0}.", dr.ScheduleEntryID));
					}

					using (DbCommand command = DataObjectFactory.GetCommand(conn))
					{
						command.CommandText = @"UPDATE ScheduleEntries SET ScheduleEntryName=@ScheduleEntryName, ScheduleEntryIndex=@ScheduleEntryIndex, ScheduleEntryTimeTriggered=@ScheduleEntryTimeTriggered, ScheduleEntryParameters=@ScheduleEntryParameters, ScheduleEntryEnabled=@ScheduleEntryEnabled, ScheduleID=@ScheduleID, DeviceActionID=@DeviceActionID WHERE ScheduleEntryID=@ScheduleEntryID";

						DbParameter paramScheduleEntryID = command.CreateParameter();
						DbParameter paramScheduleEntryName = command.CreateParameter();
						DbParameter paramScheduleEntryIndex = command.CreateParameter();
						DbParameter paramScheduleEntryTimeTriggered = command.CreateParameter();
						DbParameter paramScheduleEntryEnabled = command.CreateParameter();
						DbParameter paramScheduleEntryParameters = command.CreateParameter();
						DbParameter paramScheduleID = command.CreateParameter();
						DbParameter paramDeviceActionID = command.CreateParameter();

						paramScheduleEntryID.ParameterName = "@ScheduleEntryID";
						paramScheduleEntryTimeTriggered.ParameterName = "@ScheduleEntryTimeTriggered";
						paramDeviceActionID.ParameterName = "@DeviceActionID";
						paramScheduleEntryParameters.ParameterName = "@ScheduleEntryParameters";
						paramScheduleEntryName.ParameterName = "@ScheduleEntryName";
						paramScheduleEntryIndex.ParameterName = "@ScheduleEntryIndex";
						paramScheduleEntryEnabled.ParameterName = "@ScheduleEntryEnabled";
						paramScheduleID.ParameterName = "@ScheduleID";

						paramScheduleEntryID.Value = dr.ScheduleEntryID;
						paramScheduleEntryTimeTriggered.Value = dr.IsScheduleEntryTimeTriggeredNull() ? DBNull.Value : (object)dr.ScheduleEntryTimeTriggered;
						paramDeviceActionID.Value = dr.IsDeviceActionIDNull() ? DBNull.Value : (object)dr.DeviceActionID;
						paramScheduleEntryParameters.Value = dr.IsScheduleEntryParametersNull() ? (object)DBNull.Value : dr.ScheduleEntryParameters;
						paramScheduleEntryName.Value = dr.IsScheduleEntryNameNull() ? (object)DBNull.Value : dr.ScheduleEntryName;
						paramScheduleEntryIndex.Value = dr.IsScheduleEntryIndexNull() ? 0 : dr.ScheduleEntryIndex;
						paramScheduleEntryEnabled.Value = dr.ScheduleEntryEnabled ? 1 : 0;
						paramScheduleID.Value = dr.IsScheduleIDNull() ? DBNull.Value : (object)dr.ScheduleID;


						command.Parameters.Add(paramScheduleEntryID);
						command.Parameters.Add(paramScheduleEntryTimeTriggered);
						command.Parameters.Add(paramDeviceActionID);
						command.Parameters.Add(paramScheduleEntryParameters);
						command.Parameters.Add(paramScheduleEntryName);
						command.Parameters.Add(paramScheduleEntryIndex);
						command.Parameters.Add(paramScheduleEntryEnabled);
						command.Parameters.Add(paramScheduleID);

						command.ExecuteNonQuery();
						// Commit is reached only after ExecuteNonQuery succeeds; if anything
						// earlier throws, the using block disposes the transaction uncommitted.
						transaction.Commit();
					}
				}
			}

			#endregion

			#region DELETE functions

			/// <summary>
			/// Passes the table name and parallel field and value arrays to the base DeleteById,
			/// which pairs them by position; here the only pair is ScheduleEntryID = id, and its
			/// result is returned unchanged.
			/// </summary>
			internal static bool DeleteById(Int32 id)
			{
				string table = "ScheduleEntries";
				string[] fields = new string[] { "ScheduleEntryID" };
				object[] values = new object[] { id };
				return DeleteById(table, fields, values);
			}

			#endregion
		}

		/// <summary>
		/// This public method will return a DeviceData_V11 object containing all  
		/// ScheduleEntries contained in persistent storage (database)
		/// </summary>
		public DeviceData_V11 GetScheduleEntries()
		{
			// The log entry is written before the lock is entered, so it appears even while
			// another thread still holds DatabaseLock; the release entry sits in finally and is
			// written even when Get throws.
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
		/// Save the supplied ScheduleEntry in persistent storage
		/// </summary>
		/// <param name="dr">The DataRow representing the ScheduleEntry
		/// <para>Note: When inserting the reference is updated with the new generated ScheduleEntryID</para></param>
		/// <returns>Returns the ScheduleEntryID</returns>
		public int SaveScheduleEntry( DeviceData_V11.ScheduleEntriesRow dr )
		{
			LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// The null check runs inside the lock, so a null argument still produces both
					// the taken and the released log entries.
					if (dr == null)
					{
						LogHelper.Logger.LogError("DataAccess - Entity Storage", "ScheduleEntry is NULL. Can not save ScheduleEntry.");
						throw new ArgumentException("ScheduleEntry is NULL. Can not save ScheduleEntry.");
					}

					using (DbConnection conn = DataObjectFactory.GetConnection(true))
					{
						try
						{
							// This check picks the path: an existing ID is updated and keeps its
							// value, while any other row is inserted and gets the generated key in
							// dr.ScheduleEntryID.
							if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
							{
								// Entity already exists in the database, so perform an update
								InternalAccessor.Update(conn, ref dr);
							}
							else
							{
								// Entity does not exist in the database, so perform an insert
								InternalAccessor.Insert(conn, ref dr);
							}
						}
						finally
						{
							// Closing in finally means a DataException from Update or a failed
							// command does not leave the connection open; the exception still
							// reaches the caller.
							if (conn != null && conn.State == ConnectionState.Open) conn.Close();
						}
					}

					// dr is the same object Insert wrote to, so this returns the new key after an
					// insert and the unchanged ID after an update.
					return dr.ScheduleEntryID;
				}
			}
			finally
			{
				LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			}
		}

		/// <summary>
		/// Remove the ScheduleEntry from persistent storage (database).
		/// </summary>
		/// <param name="id">The ID of the ScheduleEntry</param>
		/// <returns>True indicates success, false failure.</returns>
		public bool DeleteScheduleEntryById(Int32 id)
		{
			LogHelper.LogLockTaken( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			try
			{
				lock (AbstractDataAccess.DatabaseLock)
				{
					// No existence check is made first; the base DeleteById result is returned as
					// is.
					return InternalAccessor.DeleteById(id);
				}
			}
			finally
			{
				LogHelper.LogLockReleased( MethodBase.GetCurrentMethod(), "DatabaseLock" );
			}
		}
	}
}
