/*
 * Reads and changes rows of the ScheduledDeviceEvents table. The outer class has one public method
 * per operation: each logs that it is taking the shared AbstractDataAccess.DatabaseLock, holds the
 * lock while it calls the static InternalAccessor method of the same name, and logs the release.
 * Most inner methods open their own connection from DataObjectFactory, run one parameterized
 * command and close the connection in a finally block. Insert and Execute instead work on a
 * connection the caller passes in. A row's state is held in its columns: pending rows have no
 * executed date and are not cancelled, MarkAsHistoricEvent stamps the executed date, CancelEvent
 * and CancelAllFutureDeviceEvents set the cancelled flag, and the delete methods remove rows.
 */
using WelreRel.Common.Helpers;
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;


namespace WelreRel.Server.DataAccess.Invocation
{
    /// <summary>
    /// Wraps every event operation in a lock on AbstractDataAccess.DatabaseLock, the same lock
    /// object in every method here, so calls through this class run one at a time. A C# lock can be
    /// taken again by the thread that already holds it, so a method here can call another public
    /// method inside its own lock, as DeleteHistoricEventsOlderThanDate does.
    /// </summary>
    public sealed class DeviceEventAccess
    {
        /// <summary>
        /// Returns every row of the table (pending, executed and cancelled) in a new
        /// InvocationData_V10 filled from a reader. The caller gets an in-memory copy that later
        /// database changes do not update.
        /// </summary>
        public WelreRel.Server.DataAccess.Schemas.InvocationData_V10 GetScheduledDeviceEvents()
        {
            // The taken entry is written before the lock statement runs, so it appears even while
            // this thread is still waiting for another holder to leave.
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            // The finally writes the released entry whether the read returns or throws, so the
            // taken and released entries stay paired in the log.
            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.GetScheduledDeviceEvents();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Returns only rows that carry an executed date, which are the rows MarkAsHistoricEvent
        /// has stamped. Nulls in the other columns come back as plain defaults, not as null flags.
        /// </summary>
        public WelreRel.Server.DataAccess.Schemas.InvocationData_V10 GetHistoricDeviceEvents()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.GetHistoricDeviceEvents();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Stamps the matching database row as executed, so it drops out of the pending check and
        /// appears in GetHistoricDeviceEvents. The row is found by ID, date, action and device, and
        /// dr itself is only read.
        /// </summary>
        public void MarkAsHistoricEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.MarkAsHistoricEvent(dr);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Sets the cancelled flag on the database row that matches dr on ID, date, action and
        /// device. The flag keeps the row out of HasScheduledDeviceEventsThatHasExpired, but the
        /// row stays in the table.
        /// </summary>
        public void CancelEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.CancelEvent(dr);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes executed events dated at or before d, with one DELETE per row. Only historic
        /// rows are loaded, so pending events are never touched, whatever their date. Example: with
        /// d at 12:00, an executed event dated 12:00 is deleted and one dated 12:01 is kept.
        /// </summary>
        public void DeleteHistoricEventsOlderThanDate(DateTime d)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // This call takes the same lock again, which the holding thread may do, so a
                    // second taken/released pair is logged inside this one. The rows are loaded
                    // into memory first, so deleting from the database inside the loop does not
                    // change the collection being enumerated.
                    var histEvents = GetHistoricDeviceEvents();
                    foreach (
                        WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow evt in
                            histEvents.ScheduledDeviceEvents.Rows)
                    {
                        // CompareTo <= 0 makes the cutoff inclusive. Each DeleteHistoricEvent
                        // opens and closes its own connection, so if a later delete throws, the
                        // rows deleted before it stay deleted.
                        if (evt.DeviceEventDate.CompareTo(d) <= 0)
                            InternalAccessor.DeleteHistoricEvent(evt);
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Removes events of one source whose date lies between fromDate and toDate, with both ends
        /// included. Other sources and the other rows of this source are left alone.
        /// </summary>
        public void DeleteScheduledEventsByPeriod(DateTime fromDate, DateTime toDate, string source)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.DeleteScheduledEventsByPeriod(fromDate, toDate, source);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// True when the earliest pending event (not executed and not cancelled) is due now or
        /// earlier. False when it lies in the future or when no pending event exists.
        /// </summary>
        public bool HasScheduledDeviceEventsThatHasExpired()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    return InternalAccessor.HasScheduledDeviceEventsThatHasExpired();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Deletes the events of the given source, together with every row whose source is a
        /// database null or the four-letter text NULL.
        /// </summary>
        public void PurgePrecalculatedDeviceEvents(string deviceEventSourceToPurge)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.PurgePrecalculatedDeviceEvents(deviceEventSourceToPurge);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Flags as cancelled every event dated after the current local time. Events at or before
        /// that moment keep their flag, and no row is deleted.
        /// </summary>
        public void CancelAllFutureDeviceEvents()
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    InternalAccessor.CancelAllFutureDeviceEvents();
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Opens a connection here and hands it to Insert, because Insert neither opens nor closes
        /// the connection it is given.
        /// </summary>
        public void SaveScheduledDeviceEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Get relevant connection
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        // The finally closes the connection when the insert throws as well, before
                        // the using block disposes it.
                        try
                        {
                            // Save it
                            InternalAccessor.Insert(conn, ref dr);
                        }
                        finally
                        {
                            // Clean the connection
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Runs the given text unchanged as one non-query command on a new connection under the
        /// shared lock. Nothing here parameterizes or checks the text.
        /// </summary>
        public void Execute(string sql)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            try
            {
                lock(AbstractDataAccess.DatabaseLock)
                {
                    // Get relevant connection
                    using (DbConnection conn = DataObjectFactory.GetConnection(true))
                    {
                        try
                        {
                            // Run it
                            InternalAccessor.Execute(conn, sql);
                        }
                        finally
                        {
                            // Clean the connection
                            if (conn != null && conn.State == ConnectionState.Open)
                                conn.Close();
                        }
                    }
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Appends one INSERT statement for dr to sb and does not touch the database. The call
        /// still runs under the shared lock, though it opens no connection.
        /// </summary>
        public void BuildSQLQueryForSavingScheduledDeviceEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr, ref StringBuilder sb)
        {
            LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod(), "DatabaseLock");

            lock (AbstractDataAccess.DatabaseLock)
            {
                InternalAccessor.BuildSQLQueryForSavingScheduledDeviceEvent(dr, ref sb);
            }

            LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod(), "DatabaseLock");
        }
        /// <summary>
        /// Holds the static methods that do the database work. None of them takes the lock itself;
        /// the outer class takes it around each call.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            public static void PurgePrecalculatedDeviceEvents(string deviceEventSourceToPurge)
            {
                // Every call gets a new connection, so commands issued by separate calls do not
                // share a connection.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            string auditInfo = String.Format("Deleting precalculated events.");
                            // The audit text is built on every call, but it is written only when
                            // debug logging is on.
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - Entity Storage", auditInfo);
                            }

                            // The WHERE clause matches three cases: the given source, a database
                            // NULL, and the text NULL. BuildSQLQueryForSavingScheduledDeviceEvent
                            // writes that text for a null source because it wraps every string
                            // value in quotes.
                            cmd.CommandText = @"DELETE FROM ScheduledDeviceEvents WHERE
                                DeviceEventSource = @DeviceEventSource OR DeviceEventSource IS NULL OR DeviceEventSource = 'NULL';";

                            DbParameter oParam = cmd.CreateParameter();
                            oParam.ParameterName = "@DeviceEventSource";
                            oParam.Value = deviceEventSourceToPurge;

                            cmd.Parameters.Add(oParam);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            public static void CancelAllFutureDeviceEvents()
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            string auditInfo = String.Format("Deleting precalculated events.");
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - Entity Storage", auditInfo);
                            }

                            // Rows are only flagged, not deleted, so they still come back from
                            // GetScheduledDeviceEvents with DeviceEventCancelled set.
                            cmd.CommandText = @"UPDATE ScheduledDeviceEvents SET DeviceEventCancelled = 1 WHERE
                                DeviceEventDate > @DeviceEventDate;";

                            DbParameter oParam = cmd.CreateParameter();
                            oParam.ParameterName = "@DeviceEventDate";
                            // DateTime.Now is read once when the parameter is set, and the
                            // comparison is strict. A row dated exactly at that instant, and every
                            // earlier row, keeps its current flag.
                            oParam.Value = DateTime.Now;

                            cmd.Parameters.Add(oParam);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            internal static void CancelEvent(
                WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            #region Audit
                            // The audit line is written as a warning on every call, not only under
                            // debug logging. A null ID is shown as <null> instead of being
                            // formatted.
                            string auditInfo = String.Format(
                                "Cancelling event with ID {0}, Date {1}, Action {2} and DeviceID {3}.",
                                dr.IsDeviceEventIDNull() ? "<null>" : dr.DeviceEventID.ToString(),
                                dr.DeviceEventDate,
                                dr.DeviceEventActionID,
                                dr.DeviceEventDeviceID);
                            LogHelper.Logger.LogWarning("DataAccess - Entity Storage", auditInfo);
                            #endregion

                            // Only the flag changes. The executed date stays null, so the row is
                            // still not historic, but the pending check skips it because that
                            // check tests DeviceEventCancelled <> 1.
                            cmd.CommandText = @"UPDATE ScheduledDeviceEvents 
                                SET
                                    DeviceEventCancelled = 1
                                WHERE
                                    DeviceEventID = @DeviceEventID AND 
                                    DeviceEventDate = @DeviceEventDate AND 
                                    DeviceEventActionID = @DeviceEventActionID AND 
                                    DeviceEventDeviceID = @DeviceEventDeviceID;";

                            DbParameter oParam, oParamDate, oParamActionID, oParamDeviceID;

                            oParam = cmd.CreateParameter();
                            oParamDate = cmd.CreateParameter();
                            oParamActionID = cmd.CreateParameter();
                            oParamDeviceID = cmd.CreateParameter();

                            oParam.ParameterName = "@DeviceEventID";
                            oParamDate.ParameterName = "@DeviceEventDate";
                            oParamActionID.ParameterName = "@DeviceEventActionID";
                            oParamDeviceID.ParameterName = "@DeviceEventDeviceID";

                            oParam.Value = dr.IsDeviceEventIDNull() ? DBNull.Value : (object) dr.DeviceEventID;
                            oParamDate.Value = dr.DeviceEventDate;
                            oParamActionID.Value = dr.DeviceEventActionID;
                            oParamDeviceID.Value = dr.DeviceEventDeviceID;

                            cmd.Parameters.Add(oParam);
                            cmd.Parameters.Add(oParamDate);
                            cmd.Parameters.Add(oParamActionID);
                            cmd.Parameters.Add(oParamDeviceID);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Deletes the single stored row that equals dr on all six listed columns, and no other
            /// row.
            /// </summary>
            internal static void DeleteHistoricEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            #region Audit
                            string auditInfo = String.Format(
                                "Deleting historic event with ID {0}, Date {1}, Action {2} and DeviceID {3}.",
                                dr.IsDeviceEventIDNull() ? "<null>" : dr.DeviceEventID.ToString(),
                                dr.DeviceEventDate,
                                dr.DeviceEventActionID,
                                dr.DeviceEventDeviceID);
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - Entity Storage", auditInfo);
                            }
                            #endregion

                            // The queued and executed dates must also match, so dr has to carry
                            // these values as stored, down to the fraction of a second, or no row
                            // is deleted.
                            cmd.CommandText = @"DELETE FROM ScheduledDeviceEvents WHERE
                                DeviceEventID = @DeviceEventID AND 
                                DeviceEventDate = @DeviceEventDate AND 
                                DeviceEventActionID = @DeviceEventActionID AND 
                                DeviceEventDeviceID = @DeviceEventDeviceID AND 
                                DeviceEventQueuedDate = @DeviceEventQueuedDate AND
                                DeviceEventExecutedDate = @DeviceEventExecutedDate;";

                            DbParameter oParam, oParamDate, oParamActionID, oParamDeviceID, oParamQueuedDate, oParamExecutedDate;
                            oParam = cmd.CreateParameter();
                            oParamDate = cmd.CreateParameter();
                            oParamActionID = cmd.CreateParameter();
                            oParamDeviceID = cmd.CreateParameter();
                            oParamQueuedDate = cmd.CreateParameter();
                            oParamExecutedDate = cmd.CreateParameter();

                            oParam.ParameterName = "@DeviceEventID";
                            oParamDate.ParameterName = "@DeviceEventDate";
                            oParamActionID.ParameterName = "@DeviceEventActionID";
                            oParamDeviceID.ParameterName = "@DeviceEventDeviceID";
                            oParamQueuedDate.ParameterName = "@DeviceEventQueuedDate";
                            oParamExecutedDate.ParameterName = "@DeviceEventExecutedDate";

                            // Each nullable key is sent as DBNull only when dr flags it as null.
                            // Rows from GetHistoricDeviceEvents never carry such flags for the ID
                            // and the dates, because that method stores 0 or DateTime.MinValue in
                            // their place.
                            oParam.Value = dr.IsDeviceEventIDNull() ? DBNull.Value : (object) dr.DeviceEventID;
                            oParamDate.Value = dr.DeviceEventDate;
                            oParamActionID.Value = dr.DeviceEventActionID;
                            oParamDeviceID.Value = dr.DeviceEventDeviceID;
                            oParamQueuedDate.Value = dr.IsDeviceEventQueuedDateNull() ? DBNull.Value : (object) dr.DeviceEventQueuedDate;
                            oParamExecutedDate.Value = dr.IsDeviceEventExecutedDateNull() ? DBNull.Value : (object)dr.DeviceEventExecutedDate;

                            cmd.Parameters.Add(oParam);
                            cmd.Parameters.Add(oParamDate);
                            cmd.Parameters.Add(oParamActionID);
                            cmd.Parameters.Add(oParamDeviceID);
                            cmd.Parameters.Add(oParamQueuedDate);
                            cmd.Parameters.Add(oParamExecutedDate);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Each call opens its own connection and runs a single DELETE.
            /// </summary>
            internal static void DeleteScheduledEventsByPeriod(DateTime fromDate, DateTime toDate, string source)
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // The bounds use >= and <=, so events exactly at fromDate or toDate
                            // are removed. Rows with a database-null source stay, because equality
                            // with NULL is never true in SQL.
                            cmd.CommandText = @"DELETE FROM ScheduledDeviceEvents WHERE
                                        DeviceEventDate >= @FromDate AND DeviceEventDate <= @ToDate AND DeviceEventSource=@DeviceEventSource;";

                            DbParameter oFromDate, oToDate, oSource;

                            oFromDate = cmd.CreateParameter();
                            oToDate = cmd.CreateParameter();
                            oSource = cmd.CreateParameter();

                            oFromDate.ParameterName = "@FromDate";
                            oToDate.ParameterName = "@ToDate";
                            oSource.ParameterName = "@DeviceEventSource";

                            oFromDate.Value = fromDate;
                            oToDate.Value = toDate;
                            oSource.Value = source;

                            cmd.Parameters.Add(oFromDate);
                            cmd.Parameters.Add(oToDate);
                            cmd.Parameters.Add(oSource);

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Writes the executed date and clears the cancelled flag on the row matched by ID,
            /// date, action and device.
            /// </summary>
            internal static void MarkAsHistoricEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Setting DeviceEventCancelled back to 0 means that marking a
                            // cancelled row as executed also clears its cancellation.
                            cmd.CommandText = @"UPDATE ScheduledDeviceEvents 
                                SET
                                    DeviceEventExecutedDate = @DeviceEventExecutedDate,
                                    DeviceEventCancelled = 0
                                WHERE
                                    DeviceEventID = @DeviceEventID AND 
                                    DeviceEventDate = @DeviceEventDate AND 
                                    DeviceEventActionID = @DeviceEventActionID AND 
                                    DeviceEventDeviceID = @DeviceEventDeviceID;";

                            DbParameter oParam, oParamDate, oParamActionID, oParamDeviceID, oParamExecutedDate;
                            oParam = cmd.CreateParameter();
                            oParamDate = cmd.CreateParameter();
                            oParamActionID = cmd.CreateParameter();
                            oParamDeviceID = cmd.CreateParameter();
                            oParamExecutedDate = cmd.CreateParameter();

                            oParam.ParameterName = "@DeviceEventID";
                            oParamDate.ParameterName = "@DeviceEventDate";
                            oParamActionID.ParameterName = "@DeviceEventActionID";
                            oParamDeviceID.ParameterName = "@DeviceEventDeviceID";
                            oParamExecutedDate.ParameterName = "@DeviceEventExecutedDate";

                            // The two date parameters are given the DateTime type explicitly. The
                            // other parameters leave their type to be inferred from the assigned
                            // value.
                            oParamDate.DbType = DbType.DateTime;
                            oParamExecutedDate.DbType = DbType.DateTime;

                            oParam.Value = dr.IsDeviceEventIDNull() ? DBNull.Value : (object) dr.DeviceEventID;
                            oParamDate.Value = dr.DeviceEventDate;
                            oParamActionID.Value = dr.DeviceEventActionID;
                            oParamDeviceID.Value = dr.DeviceEventDeviceID;
                            // An executed date already present on dr is kept. Otherwise the
                            // current local time is written.
                            if (dr.IsDeviceEventExecutedDateNull())
                            {
                                oParamExecutedDate.Value = DateTime.Now;
                            }
                            else
                            {
                                oParamExecutedDate.Value = dr.DeviceEventExecutedDate;
                            }

                            cmd.Parameters.Add(oParam);
                            cmd.Parameters.Add(oParamDate);
                            cmd.Parameters.Add(oParamActionID);
                            cmd.Parameters.Add(oParamDeviceID);
                            cmd.Parameters.Add(oParamExecutedDate);

                            // The debug entry lists the four key values used to find the row, not
                            // the executed date being written.
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("DataAccess - System Storage", 
                                    String.Format("Marking event with data {0}, {1}, {2}, {3}",
                                        oParam.Value, oParamDate.Value, oParamActionID.Value, oParamDeviceID.Value));
                            }

                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Opens its own connection and reads a single value to decide whether anything pending
            /// is due.
            /// </summary>
            internal static bool HasScheduledDeviceEventsThatHasExpired()
            {
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // ORDER BY with LIMIT 1 returns only the earliest pending date. Rows
                            // with a null cancelled flag fail <> 1 under SQL rules, so they are
                            // not counted as pending.
                            cmd.CommandText = "SELECT DeviceEventDate FROM ScheduledDeviceEvents WHERE DeviceEventExecutedDate IS NULL AND DeviceEventCancelled <> 1 ORDER BY DeviceEventDate LIMIT 1";

                            object result = cmd.ExecuteScalar();

                            // ExecuteScalar gives null when no row qualifies, and DBNull if the
                            // selected date itself is null; both mean nothing is due.
                            if (result == null || DBNull.Value.Equals(result))
                                return false;

                            // Due means not after now. Example: if the earliest pending event is
                            // at 09:00 and the time is now 09:05, the result is true; at 08:55 it
                            // is false. Every later pending event sorts after the earliest one, so
                            // checking that one is enough.
                            return Convert.ToDateTime(result).CompareTo(DateTime.Now) <= 0;
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }
            }

            /// <summary>
            /// Builds a typed copy of the whole table and keeps every null as a null flag on the
            /// row.
            /// </summary>
            internal static InvocationData_V10 GetScheduledDeviceEvents()
            {
                InvocationData_V10 InvocationInfo = new InvocationData_V10();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // The select uses *, and each column is then read by name, so the
                            // order of columns in the table does not matter here.
                            cmd.CommandText = "SELECT * FROM ScheduledDeviceEvents";

                            using (DbDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    InvocationData_V10.ScheduledDeviceEventsRow dr = InvocationInfo.ScheduledDeviceEvents.NewScheduledDeviceEventsRow();

                                    // Action, device and date are read without a null check.
                                    // Convert throws on DBNull, so a null in any of these columns
                                    // ends the whole read.
                                    dr.DeviceEventActionID = Convert.ToInt32(r["DeviceEventActionID"]);
                                    dr.DeviceEventDeviceID = Convert.ToInt32(r["DeviceEventDeviceID"]);
                                    dr.DeviceEventDate = Convert.ToDateTime(r["DeviceEventDate"]);

                                    // Each nullable column either sets the row's null flag or
                                    // takes the converted value, so the IsXNull checks on the
                                    // result report what the table holds.
                                    if (r.IsDBNull("DeviceEventAutoGenerated")) dr.SetDeviceEventAutoGeneratedNull(); else dr.DeviceEventAutoGenerated = Convert.ToBoolean(r["DeviceEventAutoGenerated"]);
                                    if (r.IsDBNull("DeviceEventCalculationMode")) dr.SetDeviceEventCalculationModeNull(); else dr.DeviceEventCalculationMode = (string)r["DeviceEventCalculationMode"];
                                    if (r.IsDBNull("DeviceEventCancelled")) dr.SetDeviceEventCancelledNull(); else dr.DeviceEventCancelled = Convert.ToBoolean(r["DeviceEventCancelled"]);
                                    if (r.IsDBNull("DeviceEventDebugInfo")) dr.SetDeviceEventDebugInfoNull(); else dr.DeviceEventDebugInfo = (string)r["DeviceEventDebugInfo"];
                                    if (r.IsDBNull("DeviceEventExecutedDate")) dr.SetDeviceEventExecutedDateNull(); else dr.DeviceEventExecutedDate = Convert.ToDateTime(r["DeviceEventExecutedDate"]);
                                    if (r.IsDBNull("DeviceEventForced")) dr.SetDeviceEventForcedNull(); else dr.DeviceEventForced = Convert.ToBoolean(r["DeviceEventForced"]);
                                    if (r.IsDBNull("DeviceEventID")) dr.SetDeviceEventIDNull(); else dr.DeviceEventID = Convert.ToInt32(r["DeviceEventID"]);
                                    if (r.IsDBNull("DeviceEventQueuedDate")) dr.SetDeviceEventQueuedDateNull(); else dr.DeviceEventQueuedDate = Convert.ToDateTime(r["DeviceEventQueuedDate"]);
                                    if (r.IsDBNull("DeviceEventSource")) dr.SetDeviceEventSourceNull(); else dr.DeviceEventSource = (string)r["DeviceEventSource"];

                                    // The row is added only after every field is set, so an
                                    // exception partway leaves it out and ends the read.
                                    InvocationInfo.ScheduledDeviceEvents.AddScheduledDeviceEventsRow(dr);
                                }

                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }

                return InvocationInfo;

            }

            /// <summary>
            /// Builds a typed copy of the executed rows only, reading each column by name.
            /// </summary>
            internal static InvocationData_V10 GetHistoricDeviceEvents()
            {
                InvocationData_V10 InvocationInfo = new InvocationData_V10();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    try
                    {
                        using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                        {
                            // Only rows with a stored executed date are selected, and pending or
                            // cancelled-only rows are excluded.
                            cmd.CommandText = "SELECT * FROM ScheduledDeviceEvents WHERE DeviceEventExecutedDate IS NOT NULL";

                            using (DbDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    InvocationData_V10.ScheduledDeviceEventsRow dr = InvocationInfo.ScheduledDeviceEvents.NewScheduledDeviceEventsRow();

                                    dr.DeviceEventActionID = Convert.ToInt32(r["DeviceEventActionID"]);
                                    // Unlike GetScheduledDeviceEvents, nulls here become plain
                                    // values: false for flags, DateTime.MinValue for dates and 0
                                    // for the ID. For those columns, the IsXNull checks on the
                                    // result cannot tell a stored null from the default.
                                    dr.DeviceEventAutoGenerated = r.IsDBNull("DeviceEventAutoGenerated") ? false : Convert.ToBoolean(r["DeviceEventAutoGenerated"]);
                                    dr.DeviceEventCalculationMode = r.IsDBNull("DeviceEventCalculationMode") ? null : (string)r["DeviceEventCalculationMode"];
                                    dr.DeviceEventCancelled = r.IsDBNull("DeviceEventCancelled") ? false : Convert.ToBoolean(r["DeviceEventCancelled"]);
                                    // Action and device IDs still have no null check and throw on
                                    // DBNull, while the date columns do get one.
                                    dr.DeviceEventDate = r.IsDBNull("DeviceEventDate") ? DateTime.MinValue : Convert.ToDateTime(r["DeviceEventDate"]);
                                    dr.DeviceEventDebugInfo = r.IsDBNull("DeviceEventDebugInfo") ? null : (string)r["DeviceEventDebugInfo"];
                                    dr.DeviceEventDeviceID = Convert.ToInt32(r["DeviceEventDeviceID"]);
                                    dr.DeviceEventExecutedDate = r.IsDBNull("DeviceEventExecutedDate") ? DateTime.MinValue : Convert.ToDateTime(r["DeviceEventExecutedDate"]);
                                    dr.DeviceEventForced = r.IsDBNull("DeviceEventForced") ? false : Convert.ToBoolean(r["DeviceEventForced"]);
                                    dr.DeviceEventID = r.IsDBNull("DeviceEventID") ? 0 : Convert.ToInt32(r["DeviceEventID"]);
                                    dr.DeviceEventQueuedDate = r.IsDBNull("DeviceEventQueuedDate") ? DateTime.MinValue : Convert.ToDateTime(r["DeviceEventQueuedDate"]);
                                    dr.DeviceEventSource = r.IsDBNull("DeviceEventSource") ? null : (string)r["DeviceEventSource"];

                                    InvocationInfo.ScheduledDeviceEvents.AddScheduledDeviceEventsRow(dr);

                                }

                            }
                        }
                    }
                    finally
                    {
                        if (conn != null && conn.State == ConnectionState.Open)
                            conn.Close();
                    }
                }

                return InvocationInfo;

            }

            /// <summary>
            /// Date format used when dates are written into SQL text. FFFFFFF prints up to seven
            /// fraction digits and drops trailing zeros, so 08:30:00.500 is written as 08:30:00.5
            /// and a whole second gets no fraction at all.
            /// </summary>
            private const string DateFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

            /// <summary>
            /// Writes the same columns, in the same order, as Insert, but as literal text with no
            /// parameters. Each ' in a string is doubled so the value stays inside its quotes. The
            /// ID, action and device are written unquoted, while every other value is wrapped in
            /// single quotes.
            /// </summary>
            public static void BuildSQLQueryForSavingScheduledDeviceEvent(WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr, ref StringBuilder sb)
            {
                sb.Append("INSERT INTO ScheduledDeviceEvents \r\n(DeviceEventID, DeviceEventDate, DeviceEventCalculationMode, DeviceEventActionID, DeviceEventDeviceID, DeviceEventForced, DeviceEventDebugInfo, DeviceEventAutoGenerated, DeviceEventQueuedDate, DeviceEventSource, DeviceEventCancelled)\r\nVALUES\r\n(");

                // A null ID is written as a bare NULL, which is a real SQL null. A null string
                // column instead becomes the quoted text 'NULL'.
                sb.Append(dr.IsDeviceEventIDNull() ? "NULL" : dr.DeviceEventID.ToString());
                sb.Append(",'");
                // Dates are written in the format the provider gives date parameters, whatever
                // the thread culture, so they compare and sort with the parameterized ones.
                sb.Append(dr.DeviceEventDate.ToString(DateFormat, CultureInfo.InvariantCulture));
                sb.Append("','");
                sb.Append(dr.IsDeviceEventCalculationModeNull() ? "NULL" : dr.DeviceEventCalculationMode.ToString().Replace("'", "''"));
                sb.Append("',");
                sb.Append(dr.DeviceEventActionID.ToString());
                sb.Append(",");
                sb.Append(dr.DeviceEventDeviceID);
                sb.Append(",'");
                // When Forced is set it becomes '0' or '1', but a null Forced writes
                // false.ToString(), the text False. Example: Forced true gives '1', while a null
                // Forced gives 'False'.
                sb.Append(dr.IsDeviceEventForcedNull() ? false.ToString() : !dr.DeviceEventForced ? "0" : "1");
                sb.Append("','");
                sb.Append(dr.IsDeviceEventDebugInfoNull() ? "NULL" : dr.DeviceEventDebugInfo.Replace("'", "''"));
                sb.Append("','");
                sb.Append(dr.IsDeviceEventAutoGeneratedNull() ? false.ToString() : dr.DeviceEventAutoGenerated.ToString());
                sb.Append("','");
                // A null queued date is replaced by the current local time, as Insert also does.
                sb.Append((dr.IsDeviceEventQueuedDateNull() ? DateTime.Now : dr.DeviceEventQueuedDate).ToString(DateFormat, CultureInfo.InvariantCulture));
                sb.Append("','");
                sb.Append(dr.IsDeviceEventSourceNull() ? "NULL" : dr.DeviceEventSource.Replace("'", "''"));
                sb.Append("','");
                // The cancelled column is always '0', so a built statement inserts an uncancelled
                // event.
                sb.Append("0");
                sb.Append("');");
                // Each statement ends with a semicolon and a newline, so repeated calls leave one
                // statement per line in sb. The existing content of sb is kept.
                sb.Append("\n");
            }

            /// <summary>
            /// Runs on the connection it is given and neither opens nor closes it; the caller owns
            /// the connection and its cleanup.
            /// </summary>
            internal static void Execute(DbConnection conn, string sql)
            {
                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = sql;
                    
                    cmd.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Inserts one row from dr through the given connection, using parameters for every
            /// value. dr is taken by ref but is only read, so after the call it holds exactly what
            /// it held before.
            /// </summary>
            internal static void Insert(DbConnection conn, ref WelreRel.Server.DataAccess.Schemas.InvocationData_V10.ScheduledDeviceEventsRow dr)
            {

                using (DbCommand cmd = DataObjectFactory.GetCommand(conn))
                {
                    cmd.CommandText = @"INSERT INTO ScheduledDeviceEvents 
                                (DeviceEventID, DeviceEventDate, DeviceEventCalculationMode, DeviceEventActionID, DeviceEventDeviceID, DeviceEventForced, DeviceEventDebugInfo, DeviceEventAutoGenerated, DeviceEventQueuedDate, DeviceEventSource, DeviceEventCancelled)
                                VALUES
                                (@DeviceEventID, @DeviceEventDate, @DeviceEventCalculationMode, @DeviceEventActionID, @DeviceEventDeviceID, @DeviceEventForced, @DeviceEventDebugInfo, @DeviceEventAutoGenerated, @DeviceEventQueuedDate, @DeviceEventSource, @DeviceEventCancelled)
                                ";

                    DbParameter oParamDeviceEventID = cmd.CreateParameter();
                    DbParameter oParamDate = cmd.CreateParameter();
                    DbParameter oParamDeviceEventCalculationMode = cmd.CreateParameter();
                    DbParameter oParamActionID = cmd.CreateParameter();
                    DbParameter oParamDeviceID = cmd.CreateParameter();
                    DbParameter oParamDeviceEventForced = cmd.CreateParameter();
                    DbParameter oParamDebugInfo = cmd.CreateParameter();
                    DbParameter oParamAutoGenerated = cmd.CreateParameter();
                    DbParameter oParamQueuedDate = cmd.CreateParameter();
                    DbParameter oParamSource = cmd.CreateParameter();
                    DbParameter oParamDeviceEventCancelled = cmd.CreateParameter();

                    oParamDeviceEventID.ParameterName = "@DeviceEventID";
                    oParamDate.ParameterName = "@DeviceEventDate";
                    oParamDeviceEventCalculationMode.ParameterName = "@DeviceEventCalculationMode";
                    oParamActionID.ParameterName = "@DeviceEventActionID";
                    oParamDeviceID.ParameterName = "@DeviceEventDeviceID";
                    oParamDeviceEventForced.ParameterName = "@DeviceEventForced";
                    oParamDebugInfo.ParameterName = "@DeviceEventDebugInfo";
                    oParamAutoGenerated.ParameterName = "@DeviceEventAutoGenerated";
                    oParamQueuedDate.ParameterName = "@DeviceEventQueuedDate";
                    oParamSource.ParameterName = "@DeviceEventSource";
                    oParamDeviceEventCancelled.ParameterName = "@DeviceEventCancelled";

                    // Null handling follows BuildSQLQueryForSavingScheduledDeviceEvent, except
                    // that null strings are stored as real nulls rather than as the text NULL.
                    oParamDeviceEventID.Value = dr.IsDeviceEventIDNull() ? DBNull.Value : (object) dr.DeviceEventID;
                    oParamDate.Value = dr.DeviceEventDate;
                    oParamDeviceEventCalculationMode.Value = dr.IsDeviceEventCalculationModeNull() ? DBNull.Value : (object) dr.DeviceEventCalculationMode.ToString();
                    oParamActionID.Value = dr.DeviceEventActionID;
                    oParamDeviceID.Value = dr.DeviceEventDeviceID;
                    oParamDeviceEventForced.Value = (!dr.IsDeviceEventForcedNull() && dr.DeviceEventForced);
                    oParamDebugInfo.Value = dr.IsDeviceEventDebugInfoNull() ? DBNull.Value : (object) dr.DeviceEventDebugInfo;
                    oParamAutoGenerated.Value = (!dr.IsDeviceEventAutoGeneratedNull() && dr.DeviceEventAutoGenerated);
                    // A null queued date becomes the current local time, so every inserted row
                    // carries a queued date.
                    oParamQueuedDate.Value = dr.IsDeviceEventQueuedDateNull() ? DateTime.Now : dr.DeviceEventQueuedDate;
                    oParamSource.Value = dr.IsDeviceEventSourceNull() ? DBNull.Value : (object) dr.DeviceEventSource;
                    // Every inserted row starts uncancelled, whatever dr's own cancelled flag
                    // says.
                    oParamDeviceEventCancelled.Value = 0;

                    cmd.Parameters.Add(oParamDeviceEventID);
                    cmd.Parameters.Add(oParamDate);
                    cmd.Parameters.Add(oParamDeviceEventCalculationMode);
                    cmd.Parameters.Add(oParamActionID);
                    cmd.Parameters.Add(oParamDeviceID);
                    cmd.Parameters.Add(oParamDeviceEventForced);
                    cmd.Parameters.Add(oParamDebugInfo);
                    cmd.Parameters.Add(oParamAutoGenerated);
                    cmd.Parameters.Add(oParamQueuedDate);
                    cmd.Parameters.Add(oParamSource);
                    cmd.Parameters.Add(oParamDeviceEventCancelled);

                    cmd.ExecuteNonQuery();
                }

            }

        }
    }
}
