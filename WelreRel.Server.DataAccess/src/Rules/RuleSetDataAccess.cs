/*
 * Reads, saves and deletes rule-set rows in the EntityRuleSets table, using the DeviceData_V11
 * typed dataset as the in-memory form. The public methods on RuleSetDataAccess take the shared
 * AbstractDataAccess.DatabaseLock, log when it is taken and released, and pass the work to the
 * nested InternalAccessor, which opens connections and runs the SQL. A save checks whether a row
 * with the same ID exists and then updates it or inserts it; an insert writes the new
 * database-assigned ID back into the caller's row. Deletes go through a table-and-key-column
 * helper inherited from AbstractEntityDataAccessor.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Reflection;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Common.Helpers;
using WelreRel.Common;

namespace WelreRel.Server.DataAccess.Rules
{
    public sealed class RuleSetDataAccess
    {
        #region Data Reads

        /// <summary>
        /// Returns a new dataset holding every stored rule set; the read runs inside DatabaseLock.
        /// The release log in the finally block is written even when the read throws.
        /// </summary>
        public DeviceData_V11 GetEntityRuleSets()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Data Writes

        /// <summary>
        /// Inserts or updates one rule set and returns its ID: the existing ID after an update, or
        /// the ID the database assigned after an insert, which Insert has also stored in dr.
        /// </summary>
        public int SaveEntityRuleSet(DeviceData_V11.EntityRuleSetsRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The null check runs inside the lock, so the finally block still logs the
                    // release when this ArgumentException is thrown.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage",
                            "EntityRuleSet is NULL. Can not save EntityRuleSet.");

                        throw new ArgumentException("EntityRuleSet is NULL. Can not save EntityRuleSet.");
                    }

                    // The existence check, the write and, for inserts, the ID lookup all share
                    // this one connection while the lock is held.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // A row counts as existing by its EntityRuleSetID; a new row whose ID
                            // matches no stored row is inserted, and the database then assigns it
                            // a fresh ID.
                            if (InternalAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }

                    // dr is the same row object passed to Insert by ref, so after an insert this
                    // reads the newly assigned ID.
                    return dr.EntityRuleSetID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Data Deletes

        /// <summary>
        /// Removes the row whose EntityRuleSetID equals id. The result is whatever the inherited
        /// DeleteById returns.
        /// </summary>
        public bool DeleteEntityRuleSetById(int id)
        {
            return InternalAccessor.DeleteById(id);
        }

        #endregion

        /// <summary>
        /// Does the SQL work for RuleSetDataAccess. Its methods take no lock themselves; callers
        /// reach them through the public methods above.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            #region Get Data


            /// <summary>
            /// Builds one typed row per table row. An empty table gives a dataset with an empty
            /// EntityRuleSets table.
            /// </summary>
            internal static DeviceData_V11 Get()
            {
                var ds = new DeviceData_V11();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand command = DataObjectFactory.GetCommand(conn))
                        {
                            // Columns are read by name below, so the column order that SELECT *
                            // returns does not matter.
                            command.CommandText = "SELECT * FROM EntityRuleSets";

                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    DeviceData_V11.EntityRuleSetsRow ruleSetRow = ds.EntityRuleSets.NewEntityRuleSetsRow();

                                    // Convert.ToInt32 and the string casts throw
                                    // InvalidCastException when a column holds DBNull, so a NULL
                                    // in any of these six columns stops the whole read.
                                    ruleSetRow.EntityRuleSetEntityID = Convert.ToInt32(reader["EntityRuleSetEntityID"]);
                                    ruleSetRow.EntityRuleSetEntityTypeName = (string) reader["EntityRuleSetEntityTypeName"];
                                    ruleSetRow.EntityRuleSetFallback = (string) reader["EntityRuleSetFallback"];
                                    ruleSetRow.EntityRuleSetID = Convert.ToInt32(reader["EntityRuleSetID"]);
                                    ruleSetRow.EntityRuleSetOperation = (string) reader["EntityRuleSetOperation"];
                                    ruleSetRow.EntityRuleSetString = (string) reader["EntityRuleSetString"];

                                    ds.EntityRuleSets.AddEntityRuleSetsRow(ruleSetRow);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Closes explicitly before the using block disposes the connection; the
                        // State check skips a connection that is not open.
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }

                return ds;
            }
            #endregion

            #region Save Entity RuleSet

            /// <summary>
            /// Writes every column except EntityRuleSetID, which the database assigns, and then
            /// copies that new ID into dr.
            /// </summary>
            internal static void Insert(DbConnection conn, ref DeviceData_V11.EntityRuleSetsRow dr)
            {
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    command.CommandText = @"INSERT INTO EntityRuleSets 
                                    (EntityRuleSetEntityID, EntityRuleSetEntityTypeName, EntityRuleSetFallback, EntityRuleSetOperation, EntityRuleSetString)
                                    VALUES
                                    (@EntityRuleSetEntityID, @EntityRuleSetEntityTypeName, @EntityRuleSetFallback, @EntityRuleSetOperation, @EntityRuleSetString)
                                    ";
                    // ReSharper disable NotAccessedVariable
                    DbParameter parEntityRuleSetEntityID = command.CreateParameter();
                    DbParameter parEntityRuleSetEntityTypeName = command.CreateParameter();
                    DbParameter parEntityRuleSetFallback = command.CreateParameter();
                    DbParameter parEntityRuleSetOperation = command.CreateParameter();
                    DbParameter parEntityRuleSetString = command.CreateParameter();
                    // ReSharper restore NotAccessedVariable

                    parEntityRuleSetEntityID.ParameterName = "@EntityRuleSetEntityID";
                    parEntityRuleSetEntityTypeName.ParameterName = "@EntityRuleSetEntityTypeName";
                    parEntityRuleSetFallback.ParameterName = "@EntityRuleSetFallback";
                    parEntityRuleSetOperation.ParameterName = "@EntityRuleSetOperation";
                    parEntityRuleSetString.ParameterName = "@EntityRuleSetString";

                    parEntityRuleSetEntityID.Value = dr.EntityRuleSetEntityID;
                    parEntityRuleSetEntityTypeName.Value = dr.EntityRuleSetEntityTypeName;
                    parEntityRuleSetFallback.Value = dr.EntityRuleSetFallback;
                    parEntityRuleSetOperation.Value = dr.EntityRuleSetOperation;
                    parEntityRuleSetString.Value = dr.EntityRuleSetString;

                    command.Parameters.Add(parEntityRuleSetEntityID);
                    command.Parameters.Add(parEntityRuleSetEntityTypeName);
                    command.Parameters.Add(parEntityRuleSetFallback);
                    command.Parameters.Add(parEntityRuleSetOperation);
                    command.Parameters.Add(parEntityRuleSetString);

                    // The row is written here; if the ID lookup below fails, the row stays in the
                    // table but dr keeps its old ID.
                    command.ExecuteNonQuery();
                }

                // Retrieve the new ID
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // Uses the same connection as the insert, and SaveEntityRuleSet holds
                    // DatabaseLock, so no other insert made through this class can run between the
                    // two commands.
                    command.CommandText = GetLastIdQuery();

                    // ExecuteScalar returns the ID as an object, and Convert.ToInt32 narrows it; a
                    // value above int.MaxValue (2147483647) throws OverflowException.
                    dr.EntityRuleSetID = Convert.ToInt32(command.ExecuteScalar());
                }
            }

            /// <summary>
            /// Overwrites all five data columns of the row whose EntityRuleSetID matches dr. A
            /// missing ID throws DataException rather than silently updating zero rows.
            /// </summary>
            internal static void Update(DbConnection conn, ref DeviceData_V11.EntityRuleSetsRow dr)
            {
                // This is a second existence check on the same connection for calls that come from
                // SaveEntityRuleSet, and it also protects callers that go straight to Update.
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException($"EntityRuleSet with supplied ID does not exist. Invalid ID {dr.EntityRuleSetID}.");
                }

                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    command.CommandText = @"UPDATE EntityRuleSets SET EntityRuleSetEntityID=@EntityRuleSetEntityID, EntityRuleSetEntityTypeName=@EntityRuleSetEntityTypeName, EntityRuleSetFallback=@EntityRuleSetFallback, EntityRuleSetOperation=@EntityRuleSetOperation, EntityRuleSetString=@EntityRuleSetString WHERE EntityRuleSetID=@EntityRuleSetID";
                    // ReSharper disable NotAccessedVariable
                    DbParameter parEntityRuleSetID = command.CreateParameter();
                    DbParameter parEntityRuleSetEntityID = command.CreateParameter();
                    DbParameter parEntityRuleSetEntityTypeName = command.CreateParameter();
                    DbParameter parEntityRuleSetFallback = command.CreateParameter();
                    DbParameter parEntityRuleSetOperation = command.CreateParameter();
                    DbParameter parEntityRuleSetString = command.CreateParameter();
                    // ReSharper restore NotAccessedVariable

                    parEntityRuleSetID.ParameterName = "@EntityRuleSetID";
                    parEntityRuleSetEntityID.ParameterName = "@EntityRuleSetEntityID";
                    parEntityRuleSetEntityTypeName.ParameterName = "@EntityRuleSetEntityTypeName";
                    parEntityRuleSetFallback.ParameterName = "@EntityRuleSetFallback";
                    parEntityRuleSetOperation.ParameterName = "@EntityRuleSetOperation";
                    parEntityRuleSetString.ParameterName = "@EntityRuleSetString";

                    // EntityRuleSetID is used only in the WHERE clause, so the key itself is never
                    // changed.
                    parEntityRuleSetID.Value = dr.EntityRuleSetID;
                    parEntityRuleSetEntityID.Value = dr.EntityRuleSetEntityID;
                    parEntityRuleSetEntityTypeName.Value = dr.EntityRuleSetEntityTypeName;
                    parEntityRuleSetFallback.Value = dr.EntityRuleSetFallback;
                    parEntityRuleSetOperation.Value = dr.EntityRuleSetOperation;
                    parEntityRuleSetString.Value = dr.EntityRuleSetString;

                    command.Parameters.Add(parEntityRuleSetID);
                    command.Parameters.Add(parEntityRuleSetEntityID);
                    command.Parameters.Add(parEntityRuleSetEntityTypeName);
                    command.Parameters.Add(parEntityRuleSetFallback);
                    command.Parameters.Add(parEntityRuleSetOperation);
                    command.Parameters.Add(parEntityRuleSetString);

                    command.ExecuteNonQuery();
                }
            }

            #endregion

            #region Delete Entity RuleSet

            /// <summary>
            /// Fixes the table name and its single key column, then calls the inherited
            /// general-purpose overload.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                const string tableName = "EntityRuleSets";
                var idFields = new[] { "EntityRuleSetID" };

                return DeleteById(tableName, idFields, id);
            }

            #endregion
        }
    }
}
