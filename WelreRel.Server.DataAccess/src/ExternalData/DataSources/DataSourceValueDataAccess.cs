/*
 * Reads, writes and deletes rows of the DataSourceValues table through typed ExternalData_V11
 * datasets. Most public methods of DataSourceValueDataAccess log the lock, take the shared static
 * AbstractDataAccess.DatabaseLock and hand the work to a static method of the nested
 * InternalAccessor. That method either opens its own connection from DataObjectFactory or, for the
 * save paths, runs on a connection the caller passes in. Reading and updating each have two
 * variants: one for the table layout before script 35, and one that also covers the three later
 * columns. Inserts either bind parameters and then query the last ID on the same connection, or
 * are built as SQL text from escaped literals so that rows can be batched.
 */
using System;
using System.Data;
using System.Reflection;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Common.Helpers;


namespace WelreRel.Server.DataAccess.ExternalData.DataSources
{
    /// <summary>
    /// Public entry point for the DataSourceValues table. Every method here except
    /// CreateInsertStringPrefix takes AbstractDataAccess.DatabaseLock, so callers are serialized
    /// against other data access that uses the same lock. The lock is logged as taken before it is
    /// actually acquired, and as released in a finally block after the lock statement exits.
    /// </summary>
    public sealed class DataSourceValueDataAccess
    {
        #region Get and Create Methods
        /// <summary>
        /// Reads the table as it was laid out before script 35. Use this while the failure,
        /// additional info and debug info columns may not exist yet. Get would fail on such a table
        /// because it reads those columns by name.
        /// </summary>
        public WelreRel.Server.DataAccess.Schemas.ExternalData_V11 GetDataSourceValuesPreScript35()
        {
            // MethodBase.GetCurrentMethod looks up the running method through reflection, so the
            // log entry names the public method that wants the lock. The "DatabaseLock" literal is
            // only a label for the log and does not pick the lock object.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            // The try opens right after the taken entry is logged, so the release entry in finally
            // is written whether the read returns normally or throws.
            try
            {
                // A C# lock uses Monitor, which waits without a timeout and lets a thread enter
                // again if it already holds the lock. Code already inside DatabaseLock on this
                // thread can therefore call these methods without deadlocking itself.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // GetPre35 builds a new dataset on each call, so two callers never share row
                    // objects through this method.
                    return InternalAccessor.GetPre35();
                }
            }
            finally
            {
                // In this method GetCurrentMethod resolves to the same method as in the taken
                // call, so the two log entries carry the same name and can be paired.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Reads every row with all columns, including the three that script 35 added, into a new
        /// dataset. An empty table gives a dataset whose DataSourceValues table has zero rows, not
        /// null.
        /// </summary>
        public WelreRel.Server.DataAccess.Schemas.ExternalData_V11 GetDataSourceValues()
        {
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Get opens and closes its own connection, and the whole read runs while
                    // DatabaseLock is held, so no writer that uses the same lock can change the
                    // table midway.
                    return InternalAccessor.Get();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Takes no lock because it only returns a constant column list and never touches the
        /// connection.
        /// </summary>
        public string CreateInsertStringPrefix()
        {
            // This returns the fixed column list without a connection or lock. It can be called
            // once and reused as the head of many batched statements.
            return InternalAccessor.CreateInsertPrefix();
        }
        /// <summary>
        /// Returns one SELECT fragment for a row. The prefix from CreateInsertStringPrefix followed
        /// by these fragments forms an INSERT ... SELECT statement. Joining several fragments with
        /// UNION ALL lets many rows go in one statement. A null row is logged and rejected with
        /// ArgumentException before any SQL is built.
        /// </summary>
        public string CreateInsertStringString(WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
        {
            // This method still takes the lock and logs it even though building the fragment only
            // reads the row object.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The null check runs after the lock is taken. Throwing here still passes
                    // through both the lock exit and the outer finally, so the release is logged.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - Log Storage", "DataSourceValue is NULL. Can not save DataSourceValue.");
                        throw new System.ArgumentException("DataSourceValue is NULL. Can not save DataSourceValue.");
                    }

                    // The row is passed by ref but CreateInsertString only reads it. The caller's
                    // row is left unchanged and no ID is assigned, because nothing is executed
                    // here.
                    return InternalAccessor.CreateInsertString(ref dr);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        #endregion
        #region Save Methods
        /// <summary>
        /// Save path for a pre-script-35 table. It only updates rows that already exist and writes
        /// only the older columns. A row whose ID is not found causes NotSupportedException instead
        /// of an insert, so this path can never add rows. The row's own DataSourceValueID is
        /// returned unchanged.
        /// </summary>
        public int SaveDataSourceValuePre35(WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
        {
            // Same lock and logging pattern as the other public methods. The lock is held across
            // the existence check and the update, so both see the same table state with respect to
            // other code that uses DatabaseLock.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Rejecting null here, before a connection is opened, means no connection is
                    // created for an invalid call.
                    if (dr == null)
                    {
                        string msg = "DataSourceValue is NULL. Can not save DataSourceValue.";
                        LogHelper.Logger.LogError("DataAccess - Entity Storage", msg);
                        throw new System.ArgumentException(msg);
                    }

                    // Each save opens a fresh connection, and it is disposed when the using block
                    // ends. Both the existence check and Update35 run on this same connection.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Existence is checked here and again inside Update35. Both checks run
                            // on the same connection under the lock, so the row cannot vanish
                            // between them.
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update35(conn, ref dr);
                            else
                                throw new System.NotSupportedException();
                        }
                        finally
                        {
                            // The using block would dispose the connection anyway. Closing
                            // explicitly only when Open avoids calling Close on a connection that
                            // failed to open.
                            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    // This is the value the caller put on the row. It is read after the connection
                    // is gone, because this path never changes it.
                    return dr.DataSourceValueID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Upserts a row. If its ID already exists it is updated in place, otherwise a new row is
        /// inserted. On insert, dr.DataSourceValueID is overwritten with the database-assigned ID,
        /// so the returned value is the stored row's ID in both cases.
        /// </summary>
        public int SaveDataSourceValue(WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
        {
            // Upsert path for the current layout. As with the other save, the lock covers the
            // check and the write together.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // A null row is logged under the Entity Storage category and rejected before
                    // any connection is opened.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage", "DataSourceValue is NULL. Can not save DataSourceValue.");
                        throw new System.ArgumentException("DataSourceValue is NULL. Can not save DataSourceValue.");
                    }

                    // Insert and its last-ID query both need this one connection. Passing it down
                    // keeps the ID lookup on the session that did the insert.
                    using (var conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            if (AbstractEntityDataAccessor.EntityWithIdExists(conn, dr))
                                InternalAccessor.Update(conn, ref dr);
                            else
                                InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            // Close is only called on an Open connection, and dispose then runs as
                            // the using block ends. A failed open is left to dispose alone.
                            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                                conn.Close();
                        }
                    }
                    // For an update this is the ID the caller supplied. For an insert it is the ID
                    // that Insert read back from the database.
                    return dr.DataSourceValueID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        #endregion

        #region Delete Methods
        /// <summary>
        /// Returns the result of the shared delete-by-key helper for the single DataSourceValueID
        /// column.
        /// </summary>
        public bool DeleteDataSourceValueById(int id)
        {
            // Logged and locked like the other deletes, so a delete by ID cannot interleave with a
            // save that holds the same lock.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The bool comes straight from the shared
                    // AbstractEntityDataAccessor.DeleteById helper. Its meaning is whatever that
                    // helper defines, and this method adds no check of its own.
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Removes every value belonging to one data source. Matching no rows is not an error.
        /// </summary>
        public void DeleteDataSourceValuesByDataSourceId(int id)
        {
            // Same pattern as the other deletes. Nothing is returned, so callers cannot tell how
            // many rows were removed.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The data source ID is bound as a parameter, not inlined, so any int value is
                    // passed as given.
                    InternalAccessor.DeleteByDataSourceId(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Empties the whole table but keeps its auto-increment counter. Call ResetAutoIncrement
        /// afterwards if new IDs should start over.
        /// </summary>
        public void DeleteDataSourceValues()
        {
            // The whole-table delete runs under the lock, so a concurrent save using DatabaseLock
            // either finishes before it or starts after it.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // This issues a plain DELETE with no WHERE clause. Every row goes, and the
                    // table and its columns stay.
                    InternalAccessor.Delete();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        /// <summary>
        /// Resets the table's auto-increment counter, using the query from the shared base
        /// accessor. If rows still exist, new IDs could collide with or precede existing ones, so
        /// run this after DeleteDataSourceValues.
        /// </summary>
        public void ResetAutoIncrement()
        {
            // Separate from DeleteDataSourceValues, so callers choose whether to reset. The two
            // calls take the lock one after the other, not as a single locked step.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // The reset SQL comes from the base accessor, so how the counter is reset
                    // depends on that shared query.
                    InternalAccessor.ResetAutoIncrement();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }
        #endregion

        #region Internal Accessor
        /// <summary>
        /// Unlocked worker methods. Each one either opens its own connection or runs on the one it
        /// is given. Callers must already hold AbstractDataAccess.DatabaseLock; the outer class
        /// does this.
        /// </summary>
        internal class InternalAccessor
            : AbstractEntityDataAccessor
        {
            #region Maintenance and utilies


            /// <summary>
            /// Opens its own connection, unlike Insert and Update. It must be called with
            /// DatabaseLock already held, which the outer ResetAutoIncrement does.
            /// </summary>
            internal static void ResetAutoIncrement()
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // The table name is passed to the shared query builder, which returns
                            // the reset statement for that table.
                            command.CommandText = GetResetAutoIncrementQuery("DataSourceValues");
                            // ExecuteNonQuery is used because only the side effect matters. Any
                            // affected-row count is ignored.
                            command.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        // Same close-only-when-open pattern as in the public save methods. Dispose
                        // at the end of the using block still releases the connection.
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
            }


            #endregion

            #region Insert, Update and Delete Methods

            #region Get and Create Methods
            /// <summary>
            /// Pre script 35 did not contain DataSourceValueIsFailureValue, DataSourceValueAdditionalInfo or DataSourceValueDebugInfo. These values are not read.
            /// </summary>
            internal static WelreRel.Server.DataAccess.Schemas.ExternalData_V11 GetPre35()
            {
                // A new, empty typed dataset is created on each call. It is owned by the caller
                // once returned and is not tied to the connection.
                var schema = new WelreRel.Server.DataAccess.Schemas.ExternalData_V11();

                // The connection lives only for this read and is closed before the dataset is
                // returned.
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // SELECT * is used and each field is read by name, so column order in
                            // the table does not matter. Extra columns present on a newer table
                            // are fetched but ignored here.
                            command.CommandText = "SELECT * FROM DataSourceValues";
                            using (var reader = command.ExecuteReader())
                            {

                                // The fields are filled in the same way as in Get. Only the three
                                // columns added by script 35 are left out, so they stay at the
                                // defaults of the new row.
                                while (reader.Read())
                                {
                                    // NewDataSourceValuesRow gives a detached row shaped like the
                                    // typed table. It is not part of the table until Rows.Add
                                    // below.
                                    var dr = schema.DataSourceValues.NewDataSourceValuesRow();
                                    // Convert.ToInt32 accepts wider integer types from the
                                    // provider, so a 64-bit 7 becomes 7. A database NULL here
                                    // throws InvalidCastException, and a value above int.MaxValue
                                    // throws OverflowException.
                                    dr.DataSourceID = Convert.ToInt32(reader["DataSourceID"]);
                                    // The key is copied from the database as is, so rows keep
                                    // their stored IDs and can later be passed to the save and
                                    // delete methods.
                                    dr.DataSourceValueID = Convert.ToInt32(reader["DataSourceValueID"]);

                                    // IsDBNull is called with a column name, which relies on a
                                    // name-based extension from the common extensions namespace.
                                    // The plain ADO.NET overload takes an ordinal.
                                    if (reader.IsDBNull("DataSourceValueExpires"))
                                        dr.SetDataSourceValueExpiresNull();
                                    else
                                        dr.DataSourceValueExpires = Convert.ToDateTime(reader["DataSourceValueExpires"]);

                                    // Nullable columns follow one pattern: a database NULL is
                                    // recorded with the typed Set…Null method rather than by
                                    // assigning a value. The typed Is…Null checks used when saving
                                    // can then detect it.
                                    if (reader.IsDBNull("DataSourceValueLocalTimestamp"))
                                        dr.SetDataSourceValueLocalTimestampNull();
                                    else
                                        dr.DataSourceValueLocalTimestamp = Convert.ToDateTime(reader["DataSourceValueLocalTimestamp"]);

                                    // Text columns use a direct cast, not Convert. A non-null
                                    // value that the reader does not return as a string throws
                                    // InvalidCastException instead of being converted.
                                    if (reader.IsDBNull("DataSourceValueParameters"))
                                        dr.SetDataSourceValueParametersNull();
                                    else
                                        dr.DataSourceValueParameters = (string)reader["DataSourceValueParameters"];

                                    if (reader.IsDBNull("DataSourceValueString"))
                                        dr.SetDataSourceValueStringNull();
                                    else
                                        dr.DataSourceValueString = (string)reader["DataSourceValueString"];

                                    if (reader.IsDBNull("DataSourceValueStringRaw"))
                                        dr.SetDataSourceValueStringRawNull();
                                    else
                                        dr.DataSourceValueStringRaw = (string)reader["DataSourceValueStringRaw"];

                                    // Convert.ToDateTime returns a DateTime value as is. If the
                                    // reader yields text, it parses that text with the current
                                    // culture.
                                    if (reader.IsDBNull("DataSourceValueTimestamp"))
                                        dr.SetDataSourceValueTimestampNull();
                                    else
                                        dr.DataSourceValueTimestamp = Convert.ToDateTime(reader["DataSourceValueTimestamp"]);

                                    // Rows.Add attaches the filled row and sets its RowState to
                                    // Added. No AcceptChanges is called here, so rows come back in
                                    // that state.
                                    schema.DataSourceValues.Rows.Add(dr);

                                }
                            }
                        }
                    }
                    finally
                    {
                        // The close runs after the reader and command are disposed by their using
                        // blocks, because those sit inside the try.
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }

                // The dataset is disconnected, so it stays usable after the connection has been
                // closed.
                return schema;
            }

            /// <summary>
            /// Reads the same base fields as GetPre35 plus the three later columns. It requires
            /// them to exist, because IsDBNull is asked about each one by name.
            /// </summary>
            internal static WelreRel.Server.DataAccess.Schemas.ExternalData_V11 Get()
            {
                var schema = new WelreRel.Server.DataAccess.Schemas.ExternalData_V11();
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // The query text is the same as GetPre35. Only the fields copied from
                            // each row differ.
                            command.CommandText = "SELECT * FROM DataSourceValues";
                            using (var reader = command.ExecuteReader())
                            {
                                // One typed row is built per database row. An empty result leaves
                                // the DataSourceValues table empty.
                                while (reader.Read())
                                {
                                    var dr = schema.DataSourceValues.NewDataSourceValuesRow();
                                    // Same conversion rules as in GetPre35: a NULL or out-of-range
                                    // DataSourceID throws.
                                    dr.DataSourceID = Convert.ToInt32(reader["DataSourceID"]);
                                    dr.DataSourceValueID = Convert.ToInt32(reader["DataSourceValueID"]);

                                    // The nullable handling for expires, timestamps, parameters
                                    // and strings matches GetPre35 field for field, so both
                                    // readers fill these columns identically.
                                    if (reader.IsDBNull("DataSourceValueExpires"))
                                        dr.SetDataSourceValueExpiresNull();
                                    else
                                        dr.DataSourceValueExpires = Convert.ToDateTime(reader["DataSourceValueExpires"]);

                                    if (reader.IsDBNull("DataSourceValueLocalTimestamp"))
                                        dr.SetDataSourceValueLocalTimestampNull();
                                    else
                                        dr.DataSourceValueLocalTimestamp = Convert.ToDateTime(reader["DataSourceValueLocalTimestamp"]);

                                    if (reader.IsDBNull("DataSourceValueParameters"))
                                        dr.SetDataSourceValueParametersNull();
                                    else
                                        dr.DataSourceValueParameters = (string)reader["DataSourceValueParameters"];

                                    if (reader.IsDBNull("DataSourceValueString"))
                                        dr.SetDataSourceValueStringNull();
                                    else
                                        dr.DataSourceValueString = (string)reader["DataSourceValueString"];

                                    if (reader.IsDBNull("DataSourceValueStringRaw"))
                                        dr.SetDataSourceValueStringRawNull();
                                    else
                                        dr.DataSourceValueStringRaw = (string)reader["DataSourceValueStringRaw"];

                                    if (reader.IsDBNull("DataSourceValueTimestamp"))
                                        dr.SetDataSourceValueTimestampNull();
                                    else
                                        dr.DataSourceValueTimestamp = Convert.ToDateTime(reader["DataSourceValueTimestamp"]);

                                    // A NULL failure flag is read as false rather than as a null
                                    // column. This keeps the boolean non-null for rows written
                                    // before the column was filled.
                                    if (reader.IsDBNull("DataSourceValueIsFailureValue"))
                                        dr.DataSourceValueIsFailureValue = false;
                                    else
                                        dr.DataSourceValueIsFailureValue = Convert.ToBoolean(reader["DataSourceValueIsFailureValue"]);

                                    // Convert.ToBoolean on the failure flag just above accepts a
                                    // number, where non-zero is true, or the text True or False in
                                    // any case. Text such as 'True', which the string builders
                                    // write, is read back as true.
                                    if (reader.IsDBNull("DataSourceValueAdditionalInfo"))
                                        dr.SetDataSourceValueAdditionalInfoNull();
                                    else
                                        dr.DataSourceValueAdditionalInfo = (string)reader["DataSourceValueAdditionalInfo"];

                                    // Additional info and debug info keep database NULL as a typed
                                    // null, unlike the failure flag. Callers must check
                                    // IsDataSourceValueDebugInfoNull before reading them.
                                    if (reader.IsDBNull("DataSourceValueDebugInfo"))
                                        dr.SetDataSourceValueDebugInfoNull();
                                    else
                                        dr.DataSourceValueDebugInfo = (string)reader["DataSourceValueDebugInfo"];

                                    // Rows are appended in the order the reader returns them. No
                                    // ORDER BY is given, so that order is whatever the database
                                    // yields.
                                    schema.DataSourceValues.Rows.Add(dr);

                                }
                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
                // The dataset is returned only after the finally has closed the connection, and
                // all values have already been copied into rows.
                return schema;
            }


            /// <summary>
            /// The column order here must match the placeholder order in CreateInsertString. Both
            /// lists end with failure, debug info, additional info, in that order. This differs
            /// from the order that Insert uses.
            /// </summary>
            internal static string CreateInsertPrefix()
            {
                // string.Format is called with no arguments and the text has no braces, so the
                // literal comes back unchanged. The trailing space keeps the prefix apart from the
                // SELECT fragment appended to it.
                return string.Format("INSERT INTO DataSourceValues (DataSourceID, DataSourceValueString, DataSourceValueLocalTimestamp, DataSourceValueTimestamp, DataSourceValueExpires, DataSourceValueParameters, DataSourceValueStringRaw, DataSourceValueIsFailureValue, DataSourceValueDebugInfo, DataSourceValueAdditionalInfo) ");
            }
            /// <summary>
            /// Builds SQL by inlining literals rather than parameters, so each value is escaped by
            /// hand. Single quotes in text are doubled, so O'Hare becomes 'O''Hare'. Dates are
            /// written as yyyy-MM-dd HH:mm:ss, for example '2020-03-05 14:07:09', and any
            /// fractional seconds are dropped. A null local timestamp or timestamp becomes the
            /// current local time, not NULL. The failure flag is written as the quoted text of the
            /// boolean, 'True' or 'False'. DataSourceID is inlined as a plain number.
            /// </summary>
            internal static string CreateInsertString(ref WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
            {
                // Everything that can throw while reading row values is inside this try, so
                // failures are logged before they reach the caller.
                try
                {
                    // Placeholders map in order: {0} DataSourceID, {1} string, {2} local
                    // timestamp, {3} timestamp, {4} expires, {5} parameters, {6} raw string, {7}
                    // failure flag, {8} debug info, {9} additional info. The verbatim text starts
                    // and ends with a newline and spaces, so fragments joined with UNION ALL stay
                    // separate tokens. The two DateTime.Now calls run separately: at 14:07:09.999
                    // a row with both timestamps null can get :09 and :10.
                    string sqlCommand = string.Format(@"
                                    SELECT {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}
                                    ", dr.DataSourceID,
                            dr.IsDataSourceValueStringNull() ? "NULL" : "'" + dr.DataSourceValueString.Replace("'", "''") + "'",
                            dr.IsDataSourceValueLocalTimestampNull() ? "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" : "'" + dr.DataSourceValueLocalTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueTimestampNull() ? "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" : "'" + dr.DataSourceValueTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueExpiresNull() ? "NULL" : "'" + dr.DataSourceValueExpires.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueParametersNull() ? "NULL" : "'" + dr.DataSourceValueParameters.Replace("'", "''") + "'",
                            dr.IsDataSourceValueStringRawNull() ? "NULL" : "'" + dr.DataSourceValueStringRaw.Replace("'", "''") + "'",
                            "'" + dr.DataSourceValueIsFailureValue + "'",
                            dr.IsDataSourceValueDebugInfoNull() ? "NULL" : "'" + dr.DataSourceValueDebugInfo.Replace("'", "''") + "'",
                            dr.IsDataSourceValueAdditionalInfoNull() ? "NULL" : "'" + dr.DataSourceValueAdditionalInfo.Replace("'", "''") + "'");

                    // The result is only a fragment. It is valid SQL only after the
                    // CreateInsertPrefix text, and nothing is executed here.
                    return sqlCommand;
                }
                catch (Exception exception)
                {
                    // The full exception text, built by BuildExceptionString, goes to the log
                    // under the System Storage category before the exception continues up.
                    LogHelper.Logger.LogError("DataAccess - System Storage", string.Format("Failed to create DataSourceValue storage string. Error: {0}",
                        LogHelper.BuildExceptionString(exception)));
                    // A bare throw rethrows the same exception with its original stack trace. The
                    // caller sees the real failure and not a wrapped one.
                    throw;
                }
            }
            /// <summary>
            /// Builds a complete single-row INSERT with a trailing semicolon. It uses the same
            /// literals and escaping as CreateInsertString.
            /// </summary>
            internal static string CreateInsertString2(ref WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
            {
                // Unlike CreateInsertString, this needs no prefix. The column list and VALUES
                // clause are built in, so one call gives one executable statement.
                try
                {
                    // Columns and placeholders follow the same order as CreateInsertPrefix and
                    // CreateInsertString. The trailing semicolon lets several results be joined
                    // into one script text.
                    string sqlCommand = string.Format(@"INSERT INTO DataSourceValues 
                                    (DataSourceID, DataSourceValueString, DataSourceValueLocalTimestamp, DataSourceValueTimestamp, DataSourceValueExpires, DataSourceValueParameters, DataSourceValueStringRaw, DataSourceValueIsFailureValue, DataSourceValueDebugInfo, DataSourceValueAdditionalInfo)
                                    VALUES
                                    ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9});
                                    ", dr.DataSourceID,
                            dr.IsDataSourceValueStringNull() ? "NULL" : "'" + dr.DataSourceValueString.Replace("'", "''") + "'",
                            dr.IsDataSourceValueLocalTimestampNull() ? "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" : "'" + dr.DataSourceValueLocalTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueTimestampNull() ? "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" : "'" + dr.DataSourceValueTimestamp.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueExpiresNull() ? "NULL" : "'" + dr.DataSourceValueExpires.ToString("yyyy-MM-dd HH:mm:ss") + "'",
                            dr.IsDataSourceValueParametersNull() ? "NULL" : "'" + dr.DataSourceValueParameters.Replace("'", "''") + "'",
                            dr.IsDataSourceValueStringRawNull() ? "NULL" : "'" + dr.DataSourceValueStringRaw.Replace("'", "''") + "'",
                            "'" + dr.DataSourceValueIsFailureValue + "'",
                            dr.IsDataSourceValueDebugInfoNull() ? "NULL" : "'" + dr.DataSourceValueDebugInfo.Replace("'", "''") + "'",
                            dr.IsDataSourceValueAdditionalInfoNull() ? "NULL" : "'" + dr.DataSourceValueAdditionalInfo.Replace("'", "''") + "'");

                    // Nothing is executed here and no ID is read back. The row's DataSourceValueID
                    // is left unchanged.
                    return sqlCommand;
                }
                catch (Exception exception)
                {
                    // Logs under the same category and with the same message as
                    // CreateInsertString, so the log alone does not show which builder failed.
                    LogHelper.Logger.LogError("DataAccess - System Storage", string.Format("Failed to create DataSourceValue storage string. Error: {0}",
                        LogHelper.BuildExceptionString(exception)));
                    // Rethrows unchanged after logging, as CreateInsertString does.
                    throw;
                }
            }
            /// <summary>
            /// Parameterized insert. Parameters bind by name, so their order in the column list
            /// does not have to match CreateInsertPrefix. Null timestamps are replaced with
            /// DateTime.Now, the same as in the string builders.
            /// </summary>
            internal static void Insert(System.Data.Common.DbConnection conn, ref WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
            {
                // Runs on the caller's connection and neither opens nor closes it. The caller,
                // here SaveDataSourceValue, owns its lifetime and holds the lock.
                using (var command = DataObjectFactory.GetCommand(conn))
                {
                    // DataSourceValueID is not in the column list, so the database supplies the
                    // key. It is read back after the insert.
                    command.CommandText = "INSERT INTO DataSourceValues \r\n" +
                                    "                                    (DataSourceID, DataSourceValueString, DataSourceValueStringRaw, DataSourceValueLocalTimestamp, DataSourceValueTimestamp, DataSourceValueExpires, DataSourceValueParameters, DataSourceValueIsFailureValue, DataSourceValueAdditionalInfo, DataSourceValueDebugInfo)\r\n" +
                                    "                                    VALUES\r\n" +
                                    "                                    (@DataSourceID, @DataSourceValueString, @DataSourceValueStringRaw, @DataSourceValueLocalTimestamp, @DataSourceValueTimestamp, @DataSourceValueExpires, @DataSourceValueParameters, @DataSourceValueIsFailureValue, @DataSourceValueAdditionalInfo, @DataSourceValueDebugInfo)\r\n" +
                                    "                                    ";

                    // CreateParameter gives parameters of the provider behind the connection, so
                    // their types fit the command that will run them.
                    var paramDataSourceID = command.CreateParameter();
                    var paramDataSourceValueString = command.CreateParameter();
                    var paramDataSourceValueStringRaw = command.CreateParameter();
                    var paramDataSourceValueLocalTimestamp = command.CreateParameter();
                    var paramDataSourceValueTimestamp = command.CreateParameter();
                    var paramDataSourceValueExpires = command.CreateParameter();
                    var paramDataSourceValueParameters = command.CreateParameter();
                    var paramDataSourceValueIsFailureValue = command.CreateParameter();
                    var paramDataSourceValueAdditionalInfo = command.CreateParameter();
                    var paramDataSourceValueDebugInfo = command.CreateParameter();

                    // Each name must match a placeholder in the SQL text above exactly for the
                    // value to reach the right column.
                    paramDataSourceID.ParameterName = "@DataSourceID";
                    paramDataSourceValueString.ParameterName = "@DataSourceValueString";
                    paramDataSourceValueStringRaw.ParameterName = "@DataSourceValueStringRaw";
                    paramDataSourceValueLocalTimestamp.ParameterName = "@DataSourceValueLocalTimestamp";
                    paramDataSourceValueTimestamp.ParameterName = "@DataSourceValueTimestamp";
                    paramDataSourceValueExpires.ParameterName = "@DataSourceValueExpires";
                    paramDataSourceValueParameters.ParameterName = "@DataSourceValueParameters";
                    paramDataSourceValueIsFailureValue.ParameterName = "@DataSourceValueIsFailureValue";
                    paramDataSourceValueAdditionalInfo.ParameterName = "@DataSourceValueAdditionalInfo";
                    paramDataSourceValueDebugInfo.ParameterName = "@DataSourceValueDebugInfo";

                    // DataSourceID is always bound as a value, never as DBNull. The typed row does
                    // not null-check it here.
                    paramDataSourceID.Value = dr.DataSourceID;
                    paramDataSourceValueString.Value = dr.IsDataSourceValueStringNull() ? DBNull.Value : (object)dr.DataSourceValueString;
                    paramDataSourceValueStringRaw.Value = dr.IsDataSourceValueStringRawNull() ? DBNull.Value : (object)dr.DataSourceValueStringRaw;
                    // DateTime.Now is read separately for the local timestamp and the timestamp,
                    // so when both are null the two stored values can differ slightly.
                    paramDataSourceValueLocalTimestamp.Value = dr.IsDataSourceValueLocalTimestampNull() ? DateTime.Now : dr.DataSourceValueLocalTimestamp;
                    paramDataSourceValueTimestamp.Value = dr.IsDataSourceValueTimestampNull() ? DateTime.Now : dr.DataSourceValueTimestamp;
                    paramDataSourceValueExpires.Value = dr.IsDataSourceValueExpiresNull() ? DBNull.Value : (object)dr.DataSourceValueExpires;
                    paramDataSourceValueParameters.Value = dr.IsDataSourceValueParametersNull() ? DBNull.Value : (object)dr.DataSourceValueParameters;
                    // The failure flag is bound as a bool with no null check. The provider chooses
                    // its stored form, which can differ from the quoted 'True' or 'False' text the
                    // string builders write.
                    paramDataSourceValueIsFailureValue.Value = dr.DataSourceValueIsFailureValue;
                    paramDataSourceValueAdditionalInfo.Value = dr.IsDataSourceValueAdditionalInfoNull() ? DBNull.Value : (object)dr.DataSourceValueAdditionalInfo;
                    paramDataSourceValueDebugInfo.Value = dr.IsDataSourceValueDebugInfoNull() ? DBNull.Value : (object)dr.DataSourceValueDebugInfo;

                    // Each of the ten parameters is added once. Adding one twice or leaving one
                    // out would leave a placeholder unmatched or doubled.
                    command.Parameters.Add(paramDataSourceID);
                    command.Parameters.Add(paramDataSourceValueString);
                    command.Parameters.Add(paramDataSourceValueStringRaw);
                    command.Parameters.Add(paramDataSourceValueLocalTimestamp);
                    command.Parameters.Add(paramDataSourceValueTimestamp);
                    command.Parameters.Add(paramDataSourceValueExpires);
                    command.Parameters.Add(paramDataSourceValueParameters);
                    command.Parameters.Add(paramDataSourceValueIsFailureValue);
                    command.Parameters.Add(paramDataSourceValueAdditionalInfo);
                    command.Parameters.Add(paramDataSourceValueDebugInfo);
                    // The insert runs first. Only after it succeeds is the second command created
                    // to fetch the new key.
                    command.ExecuteNonQuery();
                }

                // The last-ID query runs on the same connection right after the insert, so it
                // picks up the ID just generated. Running it on another connection, or after
                // another insert, would return the wrong ID.
                using (var command = DataObjectFactory.GetCommand(conn))
                {
                    // GetLastIdQuery comes from the base accessor, so the text of the last-ID
                    // query is defined there.
                    command.CommandText = GetLastIdQuery();
                    // Example: the scalar comes back as a 64-bit 42, and Convert.ToInt32 turns it
                    // into 42 on the caller's row. A key above int.MaxValue throws
                    // OverflowException, and a null result would throw InvalidCastException.
                    dr.DataSourceValueID = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            /// <summary>
            /// Fails with DataException when the ID is missing, instead of silently updating zero
            /// rows. All columns are written, including the three added by script 35.
            /// </summary>
            internal static void Update(System.Data.Common.DbConnection conn, ref WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
            {
                // The check runs on the caller's connection, so it sees the same database state as
                // the update that follows.
                if (!EntityWithIdExists(conn, dr))
                {
                    // The message includes the ID, so a missing row 42 reads "Invalid ID 42."
                    throw new System.Data.DataException(string.Format("DataSourceValue with supplied ID does not exist. Invalid ID {0}.", dr.DataSourceValueID));
                }
                using (var command = DataObjectFactory.GetCommand(conn))
                {
                    // DataSourceValueID appears only in the WHERE clause, so an update never
                    // changes a row's key. All other columns are overwritten, nulls included.
                    command.CommandText = "UPDATE DataSourceValues SET DataSourceID=@DataSourceID, DataSourceValueString=@DataSourceValueString, DataSourceValueStringRaw=@DataSourceValueStringRaw, DataSourceValueLocalTimestamp=@DataSourceValueLocalTimestamp, DataSourceValueTimestamp=@DataSourceValueTimestamp, DataSourceValueExpires=@DataSourceValueExpires, DataSourceValueIsFailureValue=@DataSourceValueIsFailureValue, DataSourceValueAdditionalInfo=@DataSourceValueAdditionalInfo, DataSourceValueDebugInfo=@DataSourceValueDebugInfo, DataSourceValueParameters=@DataSourceValueParameters WHERE DataSourceValueID=@DataSourceValueID";

                    var paramDataSourceID = command.CreateParameter();
                    var paramDataSourceValueString = command.CreateParameter();
                    var paramDataSourceValueStringRaw = command.CreateParameter();
                    var paramDataSourceValueLocalTimestamp = command.CreateParameter();
                    var paramDataSourceValueTimestamp = command.CreateParameter();
                    var paramDataSourceValueExpires = command.CreateParameter();
                    var paramDataSourceValueParameters = command.CreateParameter();
                    // The key parameter selects the row. It is added among the others, and binding
                    // is by name, so its place in the list does not matter.
                    var paramDataSourceValueID = command.CreateParameter();
                    var paramDataSourceValueIsFailureValue = command.CreateParameter();
                    var paramDataSourceValueAdditionalInfo = command.CreateParameter();
                    var paramDataSourceValueDebugInfo = command.CreateParameter();

                    paramDataSourceID.ParameterName = "@DataSourceID";
                    paramDataSourceValueString.ParameterName = "@DataSourceValueString";
                    paramDataSourceValueStringRaw.ParameterName = "@DataSourceValueStringRaw";
                    paramDataSourceValueLocalTimestamp.ParameterName = "@DataSourceValueLocalTimestamp";
                    paramDataSourceValueTimestamp.ParameterName = "@DataSourceValueTimestamp";
                    paramDataSourceValueExpires.ParameterName = "@DataSourceValueExpires";
                    paramDataSourceValueParameters.ParameterName = "@DataSourceValueParameters";
                    paramDataSourceValueID.ParameterName = "@DataSourceValueID";
                    paramDataSourceValueIsFailureValue.ParameterName = "@DataSourceValueIsFailureValue";
                    paramDataSourceValueAdditionalInfo.ParameterName = "@DataSourceValueAdditionalInfo";
                    paramDataSourceValueDebugInfo.ParameterName = "@DataSourceValueDebugInfo";

                    paramDataSourceID.Value = dr.DataSourceID;
                    paramDataSourceValueString.Value = dr.IsDataSourceValueStringNull() ? DBNull.Value : (object)dr.DataSourceValueString;
                    paramDataSourceValueStringRaw.Value = dr.IsDataSourceValueStringRawNull() ? DBNull.Value : (object)dr.DataSourceValueStringRaw;
                    // Null timestamps are replaced with the current time, as in Insert. Saving a
                    // row read with null timestamps therefore stores real times, not NULL.
                    paramDataSourceValueLocalTimestamp.Value = dr.IsDataSourceValueLocalTimestampNull() ? DateTime.Now : dr.DataSourceValueLocalTimestamp;
                    paramDataSourceValueTimestamp.Value = dr.IsDataSourceValueTimestampNull() ? DateTime.Now : dr.DataSourceValueTimestamp;
                    paramDataSourceValueExpires.Value = dr.IsDataSourceValueExpiresNull() ? DBNull.Value : (object)dr.DataSourceValueExpires;
                    paramDataSourceValueParameters.Value = dr.IsDataSourceValueParametersNull() ? DBNull.Value : (object)dr.DataSourceValueParameters;
                    paramDataSourceValueID.Value = dr.DataSourceValueID;
                    // The flag is written as given. A row read by Get with a NULL flag now carries
                    // false, so an update stores false there.
                    paramDataSourceValueIsFailureValue.Value = dr.DataSourceValueIsFailureValue;
                    paramDataSourceValueAdditionalInfo.Value = dr.IsDataSourceValueAdditionalInfoNull() ? DBNull.Value : (object)dr.DataSourceValueAdditionalInfo;
                    paramDataSourceValueDebugInfo.Value = dr.IsDataSourceValueDebugInfoNull() ? DBNull.Value : (object)dr.DataSourceValueDebugInfo;

                    command.Parameters.Add(paramDataSourceID);
                    command.Parameters.Add(paramDataSourceValueString);
                    command.Parameters.Add(paramDataSourceValueStringRaw);
                    command.Parameters.Add(paramDataSourceValueLocalTimestamp);
                    command.Parameters.Add(paramDataSourceValueTimestamp);
                    command.Parameters.Add(paramDataSourceValueExpires);
                    command.Parameters.Add(paramDataSourceValueParameters);
                    command.Parameters.Add(paramDataSourceValueID);
                    command.Parameters.Add(paramDataSourceValueIsFailureValue);
                    command.Parameters.Add(paramDataSourceValueAdditionalInfo);
                    command.Parameters.Add(paramDataSourceValueDebugInfo);

                    // The affected-row count is not checked. The existence check above is what
                    // guards against a missing row.
                    command.ExecuteNonQuery();
                }
            }
            /// <summary>
            /// Same as Update, but it leaves out the failure, additional info and debug info
            /// columns so it works on the pre-script-35 layout.
            /// </summary>
            internal static void Update35(System.Data.Common.DbConnection conn, ref WelreRel.Server.DataAccess.Schemas.ExternalData_V11.DataSourceValuesRow dr)
            {
                // Same guard as Update, on the caller's connection, with the same DataException
                // and message.
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new System.Data.DataException(string.Format("DataSourceValue with supplied ID does not exist. Invalid ID {0}.", dr.DataSourceValueID));
                }
                using (var command = DataObjectFactory.GetCommand(conn))
                {
                    // The SET list names only the older columns, so the failure, additional info
                    // and debug info values in the database stay as they were.
                    command.CommandText = "UPDATE DataSourceValues SET DataSourceID=@DataSourceID, DataSourceValueString=@DataSourceValueString, DataSourceValueStringRaw=@DataSourceValueStringRaw, DataSourceValueLocalTimestamp=@DataSourceValueLocalTimestamp, DataSourceValueTimestamp=@DataSourceValueTimestamp, DataSourceValueExpires=@DataSourceValueExpires, DataSourceValueParameters=@DataSourceValueParameters WHERE DataSourceValueID=@DataSourceValueID";

                    var paramDataSourceID = command.CreateParameter();
                    var paramDataSourceValueString = command.CreateParameter();
                    var paramDataSourceValueStringRaw = command.CreateParameter();
                    var paramDataSourceValueLocalTimestamp = command.CreateParameter();
                    var paramDataSourceValueTimestamp = command.CreateParameter();
                    var paramDataSourceValueExpires = command.CreateParameter();
                    var paramDataSourceValueParameters = command.CreateParameter();
                    // Eight parameters: seven written columns plus the key used in the WHERE
                    // clause.
                    var paramDataSourceValueID = command.CreateParameter();

                    paramDataSourceID.ParameterName = "@DataSourceID";
                    paramDataSourceValueString.ParameterName = "@DataSourceValueString";
                    paramDataSourceValueStringRaw.ParameterName = "@DataSourceValueStringRaw";
                    paramDataSourceValueLocalTimestamp.ParameterName = "@DataSourceValueLocalTimestamp";
                    paramDataSourceValueTimestamp.ParameterName = "@DataSourceValueTimestamp";
                    paramDataSourceValueExpires.ParameterName = "@DataSourceValueExpires";
                    paramDataSourceValueParameters.ParameterName = "@DataSourceValueParameters";
                    paramDataSourceValueID.ParameterName = "@DataSourceValueID";

                    paramDataSourceID.Value = dr.DataSourceID;
                    paramDataSourceValueString.Value = dr.IsDataSourceValueStringNull() ? DBNull.Value : (object)dr.DataSourceValueString;
                    paramDataSourceValueStringRaw.Value = dr.IsDataSourceValueStringRawNull() ? DBNull.Value : (object)dr.DataSourceValueStringRaw;
                    // Null timestamp handling is the same as in Update and Insert: the current
                    // local time is stored.
                    paramDataSourceValueLocalTimestamp.Value = dr.IsDataSourceValueLocalTimestampNull() ? DateTime.Now : dr.DataSourceValueLocalTimestamp;
                    paramDataSourceValueTimestamp.Value = dr.IsDataSourceValueTimestampNull() ? DateTime.Now : dr.DataSourceValueTimestamp;
                    paramDataSourceValueExpires.Value = dr.IsDataSourceValueExpiresNull() ? DBNull.Value : (object)dr.DataSourceValueExpires;
                    paramDataSourceValueParameters.Value = dr.IsDataSourceValueParametersNull() ? DBNull.Value : (object)dr.DataSourceValueParameters;
                    paramDataSourceValueID.Value = dr.DataSourceValueID;

                    command.Parameters.Add(paramDataSourceID);
                    command.Parameters.Add(paramDataSourceValueString);
                    command.Parameters.Add(paramDataSourceValueStringRaw);
                    command.Parameters.Add(paramDataSourceValueLocalTimestamp);
                    command.Parameters.Add(paramDataSourceValueTimestamp);
                    command.Parameters.Add(paramDataSourceValueExpires);
                    command.Parameters.Add(paramDataSourceValueParameters);
                    command.Parameters.Add(paramDataSourceValueID);

                    // As in Update, the row count is ignored and no value on the row is changed.
                    command.ExecuteNonQuery();
                }
            }
            #endregion
            #endregion
            #region Delete methods.
        
            /// <summary>
            /// Opens its own connection, like Delete and ResetAutoIncrement. The caller must
            /// already hold DatabaseLock.
            /// </summary>
            internal static void DeleteByDataSourceId(int id)
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // The SQL uses @DataSourceId while the parameter is named
                            // @DataSourceID. SQLite matches parameter names without regard to
                            // case, so the two bind.
                            command.CommandText = "DELETE FROM DataSourceValues WHERE DataSourceId=@DataSourceId;";
                            // One parameter carries the data source ID, so the value never becomes
                            // part of the SQL text.
                            var param = command.CreateParameter();
                            param.ParameterName = "@DataSourceID";
                            param.Value = id;
                            command.Parameters.Add(param);
                            // Rows whose DataSourceId does not match are untouched. If none match,
                            // the statement succeeds and removes nothing.
                            command.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Whole-table delete on its own connection. It leaves the auto-increment counter
            /// alone; only ResetAutoIncrement changes that.
            /// </summary>
            internal static void Delete()
            {
                using (var conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (var command = DataObjectFactory.GetCommand(conn))
                        {
                            // No WHERE clause, so every row of the table is removed in one
                            // statement.
                            command.CommandText = "DELETE FROM DataSourceValues;";
                            command.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// The column and value arrays must have the same length and order. Each name pairs
            /// with the value at the same index.
            /// </summary>
            internal static bool DeleteById(int id)
            {
                // The table name is passed as a string to the shared helper, which builds the
                // delete for that table.
                var tablename = "DataSourceValues";
                // A single key column is given, so the helper deletes by DataSourceValueID alone.
                var columns = new String[] { "DataSourceValueID" };
                var values = new Object[] { id };
                // Unlike the other deletes here, this one gets its connection through the base
                // helper, and its bool result is passed up unchanged.
                return AbstractEntityDataAccessor.DeleteById(tablename, columns, values);
            }
            
            #endregion
        }
        #endregion
    }
}
