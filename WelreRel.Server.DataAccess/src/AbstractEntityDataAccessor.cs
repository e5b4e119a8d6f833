namespace WelreRel.Server.DataAccess
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using System.Text;
	using WelreRel.Server.DataAccess.Factories;

	/// <summary>
	/// Classe astratta base per i data accessor.<br />
	/// Espone i metodi basilari per le query di utilità, la verifica di esistenza e la cancellazione per chiave.
	/// </summary>
	public abstract class AbstractEntityDataAccessor
	{
		#region Static methods

		internal static string GetLastIdQuery()
		{
			// The query reads the id produced by the last insert on the same connection, so it
			// must run on the connection that did the insert.
			if (DataObjectFactory.DatabaseEngine == DatabaseEngineType.SQLite)
				return "SELECT last_insert_rowid()";
			else if (DataObjectFactory.DatabaseEngine == DatabaseEngineType.MySQL)
				return "SELECT LAST_INSERT_ID()";
			// Any engine other than SQLite or MySQL has no query here and fails at once.
			throw new NotSupportedException(String.Format("Unsupported engine {0}.", DataObjectFactory.DatabaseEngine));
		}

		internal static string GetResetAutoIncrementQuery(string tableName)
		{
			// SQLite keeps each table's last AUTOINCREMENT value as a row in sqlite_sequence, and
			// deleting that row makes numbering start again from the current maximum rowid.
			if (DataObjectFactory.DatabaseEngine == DatabaseEngineType.SQLite)
				return "delete from sqlite_sequence where name='" + (tableName ?? string.Empty).Replace("'", "''") + "';";
			else if (DataObjectFactory.DatabaseEngine == DatabaseEngineType.MySQL)
				return string.Format("ALTER TABLE {0} AUTO_INCREMENT=1;", tableName);
			throw new NotSupportedException(string.Format("Unsupported engine {0}.", DataObjectFactory.DatabaseEngine));
		}

		/// <summary>
		/// Crea una stringa dettagliata alle colonne che hanno causato errori di vincolo del DataSet.
		/// </summary>
		/// <param name="ds">Il DataSet.</param>
		/// <param name="dt">La DataTable.</param>
		/// <returns>Una stringa con i dettagli sugli errori contenuti nel DataSet.</returns>
		internal static string CollectColumnErrorInfo(DataSet ds, DataTable dt)
		{
			// The check is made on the DataSet but only the given table's rows are scanned, so
			// errors in its other tables do not show up in the text.
			if (ds.HasErrors)
			{
				StringBuilder errorText = new StringBuilder();
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					if (dt.Rows[i].HasErrors)
					{
						// Get an array of columns that have errors.
						DataColumn[] colArr = dt.Rows[i].GetColumnsInError();
						for (int j = 0; j < colArr.Length; j++)
						{
							// Get the text for each column's error.
							string colError = dt.Rows[i].GetColumnError(colArr[j]);
							// A column listed as in error can still have no message; those are
							// skipped so no empty lines are written.
							if (colError != null)
							{
								errorText.Append("Column ");
								errorText.Append(colArr[j].ColumnName);
								errorText.Append(": ");
								errorText.Append(colError);
								errorText.Append("\r\n");
							}
						}
					}
				}
				return errorText.ToString();
			}
			// This text is returned only when the DataSet reports no errors; if errors exist but
			// none are in this table, an empty string comes back instead.
			return "No error found.";
		}

		/// <summary>
		/// Check if an entity with the given id exists.
		/// </summary>
		/// <param name="conn">The open connection to use.</param>
		/// <param name="dr">The data row with the ids in it.</param>
		/// <returns></returns>
		internal static bool EntityWithIdExists(DbConnection conn, DataRow dr)
		{
			string tableName = dr.Table.TableName;
			// The keys are taken in the order of the table's PrimaryKey, and each value is read
			// from the row in that same order, so names and values stay paired.
			List<string> keyColumns = dr.Table.PrimaryKey.Select(pk => pk.ColumnName).ToList();
			IEnumerable<object> keys = keyColumns.Select(key => dr[key]);
			return EntityWithIdExists(conn, tableName, keyColumns.ToArray(), keys.ToArray());
		}

		/// <summary>
		/// Check if an entity with the given id exists.
		/// </summary>
		/// <param name="conn">The open connection to use.</param>
		/// <param name="tableName">The name of the table to check.</param>
		/// <param name="keyColumnNames">The name of the keys that identify the entity.</param>
		/// <param name="ids">The values to look in the id columns.</param>
		/// <returns></returns>
		internal static bool EntityWithIdExists(DbConnection conn, string tableName, string[] keyColumnNames, object[] ids)
		{
			using (var command = DataObjectFactory.GetCommand(conn))
			{
				// Only one- or two-column keys get a WHERE clause; with any other count the text
				// is never set and the command runs without a query.
				if (keyColumnNames.Length == 1)
				{
					// Table and column names are put straight into the SQL text, and each column
					// name doubles as its parameter name, so both must be valid identifiers.
					command.CommandText = String.Format("SELECT COUNT(1) FROM {0} WHERE {1}=@{1}", tableName, keyColumnNames[0]);
					var param = command.CreateParameter();
					// Key values are bound as their ToString() text, not as typed values, so the
					// comparison relies on the engine matching the column against a string.
					param.Value = ids[0].ToString();
					param.ParameterName = "@" + keyColumnNames[0];
					command.Parameters.Add(param);
				}
				else if (keyColumnNames.Length == 2)
				{
					command.CommandText = String.Format("SELECT COUNT(1) FROM {0} WHERE {1}=@{1} AND {2}=@{2}", tableName, keyColumnNames[0], keyColumnNames[1]);
					var param0 = command.CreateParameter();
					var param1 = command.CreateParameter();
					param0.Value = ids[0].ToString();
					param0.ParameterName = "@" + keyColumnNames[0];
					param1.Value = ids[1].ToString();
					param1.ParameterName = "@" + keyColumnNames[1];
					command.Parameters.Add(param0);
					command.Parameters.Add(param1);
				}
				// COUNT comes back as a long here, so the cast holds only while the provider
				// returns Int64 for it; a result of 0 means no row matched the key.
				return (long)command.ExecuteScalar() > 0; // > 0 mean it exists
			}
		}

		/// <summary>
		/// Delete an entity by row. The primary key is looked into the row.
		/// </summary>
		/// <param name="dr">The row containing the primary key values.</param>
		internal static bool DeleteById(DataRow dr)
		{
			// This overload opens its own connection and closes it once the delete ends, whether
			// it succeeded or threw.
			using (DbConnection conn = DataObjectFactory.GetConnection(true))
			{
				try
				{
					return DeleteById(conn, dr);
				}
				finally
				{
					if (conn != null && conn.State == ConnectionState.Open)
						conn.Close();
				}
			}
		}

		/// <summary>
		/// Delete an entity by row and an open connection. The primary key is looked into the row.
		/// </summary>
		/// <param name="conn">An open connection to delete with.</param>
		/// <param name="dr">The row containing the primary key values.</param>
		internal static bool DeleteById(DbConnection conn, DataRow dr)
		{
			string tableName = dr.Table.TableName;
			IEnumerable<string> keyColumns = dr.Table.PrimaryKey.Select(pk => pk.ColumnName).ToList();
			IEnumerable<object> keys = keyColumns.Select(key => dr[key]);
			return DeleteById(conn, tableName, keyColumns.ToArray(), keys.ToArray());
		}

		/// <summary>
		/// Delete an entity by table, keys and values.
		/// </summary>
		/// <param name="tableName">The name of the table containing entities.</param>
		/// <param name="keyColumnNames">The names of the keys on the table that identify an entity.</param>
		/// <param name="ids">The values to look into key columns.</param>
		internal static bool DeleteById(string tableName, string[] keyColumnNames, params object[] ids)
		{
			using (DbConnection conn = DataObjectFactory.GetConnection(true))
			{
				try
				{
					return DeleteById(conn, tableName, keyColumnNames, ids);
				}
				finally
				{
					if (conn != null && conn.State == ConnectionState.Open)
						conn.Close();
				}
			}
		}

		/// <summary>
		/// Delete an entity by table, keys, values and an open connection.
		/// </summary>
		/// <param name="conn">An open connection to delete with.</param>
		/// <param name="tableName">The name of the table containing entities.</param>
		/// <param name="keyColumnNames">The names of the keys on the table that identify an entity.</param>
		/// <param name="ids">The values to look into key columns.</param>
		internal static bool DeleteById(DbConnection conn, string tableName, string[] keyColumnNames, object[] ids)
		{
			using (var command = DataObjectFactory.GetCommand(conn))
			{
				if (keyColumnNames.Length == 1)
				{
					command.CommandText = String.Format("DELETE FROM {0} WHERE {1}=@{1}", tableName, keyColumnNames[0]);
					var param = command.CreateParameter();
					param.Value = ids[0].ToString();
					param.ParameterName = "@" + keyColumnNames[0];
					command.Parameters.Add(param);
				}
				else if (keyColumnNames.Length == 2)
				{
					command.CommandText = String.Format("DELETE FROM {0} WHERE {1}=@{1} AND {2}=@{2}", tableName, keyColumnNames[0], keyColumnNames[1]);
					var param0 = command.CreateParameter();
					var param1 = command.CreateParameter();
					param0.Value = ids[0].ToString();
					param0.ParameterName = "@" + keyColumnNames[0];
					param1.Value = ids[1].ToString();
					param1.ParameterName = "@" + keyColumnNames[1];
					command.Parameters.Add(param0);
					command.Parameters.Add(param1);
				}
				// Returns true when at least one row was deleted; a key that matches nothing gives
				// false, not an error.
				return command.ExecuteNonQuery() > 0;
			}
		}
		#endregion
	}
}
