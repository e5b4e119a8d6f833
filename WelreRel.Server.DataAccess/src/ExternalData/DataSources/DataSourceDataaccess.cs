/*
 * Reads, writes and deletes rows of the DataSources table, moving them through the typed
 * ExternalData_V11 dataset. Each of the seven public methods of DataSourceDataAccess logs a lock
 * entry, enters the shared AbstractDataAccess.DatabaseLock, and hands the SQL work to the nested
 * InternalAccessor, whose static methods build parameterized commands column by column. Two
 * readers map either the older column set or the full set with graph and mapping-content columns,
 * so callers must pick the one that matches the table. Saving picks insert or update by whether
 * the row's ID already exists, and an insert copies the generated ID back into the row.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using WelreRel.Common.Helpers;
using WelreRel.Server.DataAccess.Factories;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.DataAccess.ExternalData.DataSources
{
    /// <summary>
    /// DataSource / Tags access.
    /// </summary>
    public sealed class DataSourceDataAccess
    {
        #region Methods - Public

        /// <summary>
        /// Gets a DataSource / Tag collection.
        /// Specially targeted for deserializing DataSources pre 3.3
        /// </summary>
        /// <returns></returns>
        public ExternalData_V11 GetDataSourcesPreScript33()
        {
            // The "taken" entry is logged before the lock is actually entered, so a thread blocked
            // on the lock already shows as having taken it.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            // The try/finally wraps the lock, so the release entry is logged even when the read
            // throws. It is written after the lock has been left.
            try
            {
                // The lock is a Monitor on one shared object, so only one thread at a time can be
                // inside any of the seven public methods here, and a second caller blocks until
                // the first leaves its block. Monitor locks are reentrant, so a thread that
                // already holds DatabaseLock can call these methods again without blocking itself.
                // The lock is held for the whole of GetPre33, including opening the connection and
                // reading every row.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // GetPre33 reads only the columns present before the 3.3 schema. Use it while
                    // the table may still lack the graph and mapping-content columns.
                    return InternalAccessor.GetPre33();
                }
            }

            finally
            {
                // GetCurrentMethod is evaluated again here instead of being kept from the entry
                // call, but both calls run in this same method, so the taken and released entries
                // name the same method and can be paired in the log.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Gets a DataSource / Tag collection.
        /// </summary>
        /// <returns></returns>
        public ExternalData_V11 GetDataSources()
        {
            // GetDataSources has no fallback to the pre-3.3 reader. On a table without the newer
            // columns, Get throws as soon as it reaches those columns on the first row, and no
            // dataset, not even a partial one, is returned. With an empty table no row is read, so
            // the call succeeds and returns zero rows even then. Choosing between this method and
            // GetDataSourcesPreScript33 is left to the caller.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            // The try starts only after LogLockTaken returns. If writing the taken entry throws,
            // the lock is never entered and no release entry is written, so the two log entries
            // stay balanced.
            try
            {
                // Because every public method locks this same object, a read here waits while
                // another thread is inside a save or delete, and it cannot run between that
                // method's existence check and its write.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Get reads graph config and mapping content as well, so it needs a table that
                    // already has those columns.
                    return InternalAccessor.Get();
                }
            }

            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Saves DataSource / Tag.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns>ID of saved or updated DataSource / Tag.</returns>
        public int SaveDataSource(ExternalData_V11.DataSourcesRow dr)
        {
            // Taking the lock is logged before entry, and releasing it is logged in the finally
            // after exit. The two entries surround the whole call, including a thrown exception.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            // The whole save runs as one lock hold: null check, opening the connection, the
            // existence check, exactly one of Insert or Update, then reading back the ID. The
            // connection is disposed at the end of its using block, before the ID is returned, and
            // the returned ID comes from the row object, which Insert changes in place.
            try
            {
                // Holding the lock across EntityWithIdExists and the following Insert or Update
                // means no other method of this class, on another thread of the same process, can
                // add or remove a row with this ID between the check and the write.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // A null row is rejected inside the lock, and the finally still logs the
                    // release.
                    if (dr == null)
                    {
                        // The error is logged under the "DataAccess - Entity Storage" category
                        // before the throw, so the rejected call is on record even when a caller
                        // catches the exception and carries on.
                        LogHelper.Logger.LogError("DataAccess - Entity Storage",
                                                  "DataSource is NULL. Can not save DataSource.");
                        // A null row raises ArgumentException, not ArgumentNullException, so
                        // callers catching by type must catch ArgumentException.
                        throw new ArgumentException("DataSource is NULL. Can not save DataSource.");
                    }

                    // Attempt to open the connection to the database
                    using (DbConnection connection = DataObjectFactory.GetConnection(true))
                    {
                        // Update or Insert DataSource / Tag
                        if (AbstractEntityDataAccessor.EntityWithIdExists(connection, dr))
                            InternalAccessor.Update(connection, ref dr);
                        else
                            InternalAccessor.Insert(connection, ref dr);
                    }

                    // After an insert this is the generated ID, and after an update it is the ID
                    // already on the row.
                    return dr.DataSourceID;
                }
            }
            finally
            {
                // Runs after a successful return and also after any exception from opening the
                // connection, from the existence check, or from Insert or Update, so each taken
                // entry is matched by a release entry.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Saves DataSource / Tag.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns>ID of saved or updated DataSource / Tag.</returns>
        public int SaveDataSourcePre33(ExternalData_V11.DataSourcesRow dr)
        {
            // SaveDataSourcePre33 can only change rows that already exist. For a row whose
            // DataSourceID has no match in the table, the else branch below throws
            // NotSupportedException after the connection is opened and before anything is written.
            // For example, a row with ID 42 on a table without ID 42 fails here, where
            // SaveDataSource would insert it instead.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            try
            {
                // Same shared lock as the other methods, held across the existence check and
                // Update33, so no other method of this class can change the table between those
                // two steps.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Same null rule as SaveDataSource: an ArgumentException is thrown and the
                    // release is still logged.
                    if (dr == null)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage",
                                                  "DataSource is NULL. Can not save DataSource.");
                        // The message and exception type match SaveDataSource, so a caller can
                        // handle a null row from either save path the same way.
                        throw new ArgumentException("DataSource is NULL. Can not save DataSource.");
                    }

                    // Attempt to open the connection to the database
                    using (DbConnection connection = DataObjectFactory.GetConnection(true))
                    {
                        // Update or Insert Pre 3.3 DataSource / Tag
                        if (AbstractEntityDataAccessor.EntityWithIdExists(connection, dr))
                            InternalAccessor.Update33(connection, ref dr);
                        else
                            throw new NotSupportedException();
                    }

                    // Update33 never assigns DataSourceID, so the value returned is the ID the row
                    // already carried when it was passed in.
                    return dr.DataSourceID;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Saves DataSource / Tag run date and status.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lastRun"></param>
        /// <param name="nextRun"></param>
        /// <param name="status"></param>
        /// <returns>ID of saved or updated DataSource / Tag.</returns>
        public int SaveDataSourceRunDatesAndStatus(int id, DateTime? lastRun, DateTime? nextRun, string status)
        {
            // Status and both run dates are written in one statement without reading the row
            // first. A caller that wants to change only the next run must therefore pass the
            // current last run and status back in, since a null for either would clear it rather
            // than keep it.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            try
            {
                // The range check runs inside the lock but before any connection is opened, so a
                // rejected ID costs no database round trip.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // IDs below 1 are rejected before any connection is opened. A positive ID with
                    // no matching row still passes and is returned unchanged.
                    if (id < 1)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage",
                                                  "DataSource has invalid id. Can not save DataSource properties.");
                        // The same message text is used by SaveDataSourceValueLastStoredDate, so
                        // the text alone does not tell which of the two methods rejected the ID;
                        // the method name in the lock log entries around it does.
                        throw new ArgumentException("DataSource has invalid id. Can not save DataSource properties.");
                    }

                    // Attempt to open the connection to the database
                    using (DbConnection connection = DataObjectFactory.GetConnection(true))
                    {
                        // The count of changed rows is discarded, so a call for a missing ID still
                        // returns the ID without an error.
                        InternalAccessor.UpdateRunDatesAndStatus(connection, id, lastRun, nextRun, status);
                    }

                    // The returned value is always the ID that was passed in, not a count of
                    // changed rows.
                    return id;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        /// <summary>
        /// Save DataSource / Tag last stored date.
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <param name="dateTimeLastStored"></param>
        /// <returns></returns>
        public int SaveDataSourceValueLastStoredDate(int dataSourceId, DateTime dateTimeLastStored)
        {
            // SaveDataSourceValueLastStoredDate changes only DataSourceValueLastStored. Because
            // the date parameter is a non-nullable DateTime, this path can set the column but
            // never clear it; clearing it takes a full save with a null field, which Insert,
            // Update and Update33 bind as DBNull.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            try
            {
                // Because a full Update also writes DataSourceValueLastStored from the row, this
                // call and a full save of the same row cannot interleave, and whichever enters the
                // lock later decides the stored value.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // Same range rule as the run-date save: 0 and negative IDs throw
                    // ArgumentException.
                    if (dataSourceId < 1)
                    {
                        LogHelper.Logger.LogError("DataAccess - Entity Storage",
                                                  "DataSource has invalid id. Can not save DataSource properties.");
                        throw new ArgumentException("DataSource has invalid id. Can not save DataSource properties.");
                    }

                    // Attempt to open the connection to the database
                    using (DbConnection connection = DataObjectFactory.GetConnection(true))
                    {
                        // As above, a missing row is not reported, and the passed-in ID is
                        // returned.
                        InternalAccessor.UpdateLastStoredDate(connection, dataSourceId, dateTimeLastStored);
                    }

                    return dataSourceId;
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }


        /// <summary>
        /// Deletes DataSource / Tag for the supplied ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>True is record was deleted successfully</returns>
        public bool DeleteDataSourceById(int id)
        {
            // No connection is opened in this method, unlike the save methods;
            // InternalAccessor.DeleteById passes the table name and key on to the inherited
            // delete. An ID of 0 or below reaches that delete unchanged.
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod(), "DatabaseLock");

            try
            {
                // Same lock as the saves, so a delete cannot land between SaveDataSource's
                // existence check and its insert or update.
                lock (AbstractDataAccess.DatabaseLock)
                {
                    // No range check here, unlike the save methods. The result of the base delete
                    // is returned as is.
                    return InternalAccessor.DeleteById(id);
                }
            }
            finally
            {
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod(), "DatabaseLock");
            }
        }

        #endregion

        #region Internal Classes - Internal Accessor

        /// <summary>
        /// This class holds the SQL for the DataSources table. Its methods assume the caller
        /// already holds DatabaseLock. Get and the delete run on their own connection, while insert
        /// and update use the connection passed in.
        /// </summary>
        internal class InternalAccessor : AbstractEntityDataAccessor
        {
            /// <summary>
            /// Gets a DataSource / Tag collection. 
            /// Specifically targeted at reading DataSource objects generated from Pre 3.3 database.
            /// </summary>
            /// <returns></returns>
            internal static ExternalData_V11 GetPre33()
            {
                // Each call builds a fresh, empty dataset. An empty table gives a dataset with no
                // rows, not null.
                ExternalData_V11 externalData = new ExternalData_V11();

                // GetPre33 opens a connection of its own instead of taking one from the caller.
                // The nested using blocks dispose the reader, then the command, then the
                // connection, in that order, whether the loop finishes or a cast throws.
                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    using (DbCommand command = DataObjectFactory.GetCommand(conn))
                    {
                        // SELECT * is used, but columns are read by name, so the column order in
                        // the table does not matter. Every column read below must exist in the
                        // table or the read throws.
                        command.CommandText = "SELECT * FROM DataSources";

                        // The reader moves forward only, one row at a time, and keeps the command
                        // busy until it is disposed at the end of this block.
                        using (DbDataReader rd = command.ExecuteReader())
                        {
                            // Read advances one row per pass and returns false after the last, so
                            // the loop adds exactly one typed row per database row.
                            while (rd.Read())
                            {
                                // The new row has the DataSources table's columns but is not in
                                // DataSources.Rows until the Add at the end of this pass, so a
                                // cast that throws partway through leaves no half-filled row in
                                // the dataset; the exception still ends the whole read.
                                ExternalData_V11.DataSourcesRow row = externalData.DataSources.NewDataSourcesRow();

                                // These six fields are read without a null check. A NULL in any of
                                // them fails the cast or conversion and aborts the whole read.
                                row.DataSourceID = Convert.ToInt32(rd["DataSourceID"]);
                                // Convert.ToBoolean maps a nonzero number to true and zero to
                                // false, and accepts text only as true or false in any letter
                                // case; for example a stored numeric 1 reads as true.
                                row.DataSourceEnabled = Convert.ToBoolean(rd["DataSourceEnabled"]);
                                // A direct cast takes the value only if the provider returns it as
                                // a string. It does no conversion, so text is copied unchanged,
                                // and a number stored in this column would throw
                                // InvalidCastException.
                                row.DataSourceName = (string)(rd["DataSourceName"]);
                                row.DataSourcePollScheduleType = (string)(rd["DataSourcePollScheduleType"]);
                                row.DataSourceSourceType = (string)(rd["DataSourceSourceType"]);
                                row.DataSourceTypeName = (string)(rd["DataSourceTypeName"]);

                                // Each nullable column follows the same pattern: a database NULL
                                // becomes a null field on the typed row, and anything else is
                                // converted. Dropping the check would make the cast throw on NULL.
                                if (rd.IsDBNull("DataSourceAddress")) row.SetDataSourceAddressNull();
                                else row.DataSourceAddress = (string)(rd["DataSourceAddress"]);

                                // SetDataSourceDescriptionNull marks the field null rather than
                                // storing an empty string. Insert, Update and Update33 test the
                                // same flag with IsDataSourceDescriptionNull and bind DBNull, so a
                                // NULL read here is written back as NULL.
                                if (rd.IsDBNull("DataSourceDescription")) row.SetDataSourceDescriptionNull();
                                else row.DataSourceDescription = (string)(rd["DataSourceDescription"]);

                                // Convert.ToInt32 accepts any numeric type the provider returns;
                                // for example a stored 7 held as a long becomes 7, but a value
                                // above Int32.MaxValue such as 3000000000 throws OverflowException
                                // and ends the read.
                                if (rd.IsDBNull("DataSourceGroupID")) row.SetDataSourceGroupIDNull();
                                else row.DataSourceGroupID = Convert.ToInt32(rd["DataSourceGroupID"]);

                                // Engineering unit is read as nullable here, and every save path
                                // tests its null flag before binding it, so unlike the name and
                                // type columns it may be missing in both directions.
                                if (rd.IsDBNull("DataSourceEngineeringUnit")) row.SetDataSourceEngineeringUnitNull();
                                else row.DataSourceEngineeringUnit = (string)(rd["DataSourceEngineeringUnit"]);

                                // The expiration limit stays text; nothing here parses it into a
                                // number or time span, so its format is whatever the saves stored.
                                if (rd.IsDBNull("DataSourceExpirationLimit")) row.SetDataSourceExpirationLimitNull();
                                else row.DataSourceExpirationLimit = (string)(rd["DataSourceExpirationLimit"]);

                                // Convert.ToDateTime passes a DateTime through and parses a string
                                // with the current culture, so the provider may return this column
                                // as either. SaveDataSourceRunDatesAndStatus also writes this
                                // column, and a null lastRun there is read back here as a null
                                // field.
                                if (rd.IsDBNull("DataSourceLastRun")) row.SetDataSourceLastRunNull();
                                else row.DataSourceLastRun = Convert.ToDateTime(rd["DataSourceLastRun"]);

                                // Minimum and maximum values are kept as strings, while the graph
                                // minimum and maximum that Get reads are converted to double; no
                                // check here compares the two pairs.
                                if (rd.IsDBNull("DataSourceMaxValue")) row.SetDataSourceMaxValueNull();
                                else row.DataSourceMaxValue = (string)(rd["DataSourceMaxValue"]);

                                if (rd.IsDBNull("DataSourceMinValue")) row.SetDataSourceMinValueNull();
                                else row.DataSourceMinValue = (string)(rd["DataSourceMinValue"]);

                                // Next run is the other date set by
                                // SaveDataSourceRunDatesAndStatus; after a call there with nextRun
                                // null, this field reads back null.
                                if (rd.IsDBNull("DataSourceNextRun")) row.SetDataSourceNextRunNull();
                                else row.DataSourceNextRun = Convert.ToDateTime(rd["DataSourceNextRun"]);

                                // Parameters text is copied as stored; any structure inside it is
                                // left to whatever code reads the field later.
                                if (rd.IsDBNull("DataSourceParameters")) row.SetDataSourceParametersNull();
                                else row.DataSourceParameters = (string)(rd["DataSourceParameters"]);

                                if (rd.IsDBNull("DataSourcePollScheduleRate")) row.SetDataSourcePollScheduleRateNull();
                                else row.DataSourcePollScheduleRate = (string)(rd["DataSourcePollScheduleRate"]);

                                if (rd.IsDBNull("DataSourcePollScheduleValue")) row.SetDataSourcePollScheduleValueNull();
                                else row.DataSourcePollScheduleValue = (string)(rd["DataSourcePollScheduleValue"]);

                                // After SaveDataSourceRunDatesAndStatus the status is either a
                                // non-empty string or NULL, because that path stores an empty
                                // status as NULL. A full save, by contrast, writes whatever string
                                // the row holds, including an empty one.
                                if (rd.IsDBNull("DataSourceStatus")) row.SetDataSourceStatusNull();
                                else row.DataSourceStatus = (string)(rd["DataSourceStatus"]);

                                // Value mappings is a separate column from the value mapping
                                // content that only Get reads; GetPre33 fills this one and leaves
                                // the content field as the new row created it.
                                if (rd.IsDBNull("DataSourceValueMappings")) row.SetDataSourceValueMappingsNull();
                                else row.DataSourceValueMappings = (string)(rd["DataSourceValueMappings"]);

                                if (rd.IsDBNull("DataSourceValueMinStorageInterval")) row.SetDataSourceValueMinStorageIntervalNull();
                                else row.DataSourceValueMinStorageInterval = (string)(rd["DataSourceValueMinStorageInterval"]);

                                // Unlike the run dates, this uses a direct DateTime cast, so the
                                // provider must return a DateTime; a date stored as text would
                                // throw InvalidCastException instead of being parsed.
                                // UpdateLastStoredDate binds a DateTime to this column.
                                if (rd.IsDBNull("DataSourceValueLastStored")) row.SetDataSourceValueLastStoredNull();
                                else row.DataSourceValueLastStored = (DateTime)(rd["DataSourceValueLastStored"]);

                                if (rd.IsDBNull("DataSourceValueStorageLimitType")) row.SetDataSourceValueStorageLimitTypeNull();
                                else row.DataSourceValueStorageLimitType = (string)(rd["DataSourceValueStorageLimitType"]);

                                if (rd.IsDBNull("DataSourceValueStorageLimitValue")) row.SetDataSourceValueStorageLimitValueNull();
                                else row.DataSourceValueStorageLimitValue = (string)(rd["DataSourceValueStorageLimitValue"]);

                                if (rd.IsDBNull("DataSourceFailureValue")) row.SetDataSourceFailureValueNull();
                                else row.DataSourceFailureValue = (string)(rd["DataSourceFailureValue"]);

                                // Insert, Update and Update33 all bind false for a null
                                // EvalMinMax, so rows written through them never hold NULL in this
                                // column, and the null branch here applies only to rows written
                                // some other way.
                                if (rd.IsDBNull("DataSourceEvalMinMax")) row.SetDataSourceEvalMinMaxNull();
                                else row.DataSourceEvalMinMax = Convert.ToBoolean(rd["DataSourceEvalMinMax"]);

                                // Convert.ToDecimal gives an exact decimal, for example a stored
                                // 0.5 becomes 0.5m; a double too large for decimal, or NaN, throws
                                // OverflowException.
                                if (rd.IsDBNull("DataSourceMaxDiffBtwTwoReads")) row.SetDataSourceMaxDiffBtwTwoReadsNull();
                                else row.DataSourceMaxDiffBtwTwoReads = Convert.ToDecimal(rd["DataSourceMaxDiffBtwTwoReads"]);


                                // The impersonation strings go through Convert.ToString, which
                                // turns any non-null stored value into text.
                                if (rd.IsDBNull("DataSourceImpersonate")) row.SetDataSourceImpersonateNull();
                                else row.DataSourceImpersonate = Convert.ToBoolean(rd["DataSourceImpersonate"]);

                                // Domain, user and password are each null-checked on their own, so
                                // a row can hold a user with no domain; all three save paths bind
                                // each of them separately as well.
                                if (rd.IsDBNull("DataSourceImpersonateDomain")) row.SetDataSourceImpersonateDomainNull();
                                else row.DataSourceImpersonateDomain = Convert.ToString(rd["DataSourceImpersonateDomain"]);

                                if (rd.IsDBNull("DataSourceImpersonatePass")) row.SetDataSourceImpersonatePassNull();
                                else row.DataSourceImpersonatePass = Convert.ToString(rd["DataSourceImpersonatePass"]);

                                if (rd.IsDBNull("DataSourceImpersonateUser")) row.SetDataSourceImpersonateUserNull();
                                else row.DataSourceImpersonateUser = Convert.ToString(rd["DataSourceImpersonateUser"]);

                                // Don't include Graph config data and Value Mapping Content
                                // This information is present in pre 3.3 serialized config files

                                externalData.DataSources.Rows.Add(row);
                            }
                        }
                    }
                }

                // The dataset is returned after the reader, command and connection are disposed.
                // Its rows live only in memory, and edits to them reach the table only by passing
                // a row to one of the save methods.
                return externalData;
            }

            /// <summary>
            /// Gets a DataSource / Tag collection.
            /// </summary>
            /// <returns></returns>
            internal static ExternalData_V11 Get()
            {
                // As in GetPre33, this returns a new dataset, and an empty table gives zero rows.
                ExternalData_V11 externalData = new ExternalData_V11();

                using (DbConnection conn = DataObjectFactory.GetConnection(true))
                {
                    using (DbCommand command = DataObjectFactory.GetCommand(conn))
                    {
                        command.CommandText = "SELECT * FROM DataSources";

                        using (DbDataReader rd = command.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                ExternalData_V11.DataSourcesRow row = externalData.DataSources.NewDataSourcesRow();

                                // A NULL in any of these required columns aborts the whole read,
                                // not just that row.
                                row.DataSourceID = Convert.ToInt32(rd["DataSourceID"]);
                                row.DataSourceEnabled = Convert.ToBoolean(rd["DataSourceEnabled"]);
                                row.DataSourceName = (string)(rd["DataSourceName"]);
                                row.DataSourcePollScheduleType = (string)(rd["DataSourcePollScheduleType"]);
                                row.DataSourceSourceType = (string)(rd["DataSourceSourceType"]);
                                row.DataSourceTypeName = (string)(rd["DataSourceTypeName"]);

                                // From address through the impersonation user, each column is
                                // converted the same way as in GetPre33. A change to how one of
                                // these columns is converted belongs in both readers, or the same
                                // stored value will read differently depending on which reader a
                                // caller used.
                                if (rd.IsDBNull("DataSourceAddress")) row.SetDataSourceAddressNull();
                                else row.DataSourceAddress = (string)(rd["DataSourceAddress"]);

                                if (rd.IsDBNull("DataSourceDescription")) row.SetDataSourceDescriptionNull();
                                else row.DataSourceDescription = (string)(rd["DataSourceDescription"]);

                                if (rd.IsDBNull("DataSourceGroupID")) row.SetDataSourceGroupIDNull();
                                else row.DataSourceGroupID = Convert.ToInt32(rd["DataSourceGroupID"]);

                                if (rd.IsDBNull("DataSourceEngineeringUnit")) row.SetDataSourceEngineeringUnitNull();
                                else row.DataSourceEngineeringUnit = (string)(rd["DataSourceEngineeringUnit"]);

                                if (rd.IsDBNull("DataSourceExpirationLimit")) row.SetDataSourceExpirationLimitNull();
                                else row.DataSourceExpirationLimit = (string)(rd["DataSourceExpirationLimit"]);

                                if (rd.IsDBNull("DataSourceLastRun")) row.SetDataSourceLastRunNull();
                                else row.DataSourceLastRun = Convert.ToDateTime(rd["DataSourceLastRun"]);

                                if (rd.IsDBNull("DataSourceMaxValue")) row.SetDataSourceMaxValueNull();
                                else row.DataSourceMaxValue = (string)(rd["DataSourceMaxValue"]);

                                if (rd.IsDBNull("DataSourceMinValue")) row.SetDataSourceMinValueNull();
                                else row.DataSourceMinValue = (string)(rd["DataSourceMinValue"]);

                                if (rd.IsDBNull("DataSourceNextRun")) row.SetDataSourceNextRunNull();
                                else row.DataSourceNextRun = Convert.ToDateTime(rd["DataSourceNextRun"]);

                                if (rd.IsDBNull("DataSourceParameters")) row.SetDataSourceParametersNull();
                                else row.DataSourceParameters = (string)(rd["DataSourceParameters"]);

                                if (rd.IsDBNull("DataSourcePollScheduleRate")) row.SetDataSourcePollScheduleRateNull();
                                else row.DataSourcePollScheduleRate = (string)(rd["DataSourcePollScheduleRate"]);

                                if (rd.IsDBNull("DataSourcePollScheduleValue")) row.SetDataSourcePollScheduleValueNull();
                                else row.DataSourcePollScheduleValue = (string)(rd["DataSourcePollScheduleValue"]);

                                if (rd.IsDBNull("DataSourceStatus")) row.SetDataSourceStatusNull();
                                else row.DataSourceStatus = (string)(rd["DataSourceStatus"]);

                                if (rd.IsDBNull("DataSourceValueMappings")) row.SetDataSourceValueMappingsNull();
                                else row.DataSourceValueMappings = (string)(rd["DataSourceValueMappings"]);

                                if (rd.IsDBNull("DataSourceValueMinStorageInterval")) row.SetDataSourceValueMinStorageIntervalNull();
                                else row.DataSourceValueMinStorageInterval = (string)(rd["DataSourceValueMinStorageInterval"]);

                                if (rd.IsDBNull("DataSourceValueLastStored")) row.SetDataSourceValueLastStoredNull();
                                else row.DataSourceValueLastStored = (DateTime)(rd["DataSourceValueLastStored"]);

                                if (rd.IsDBNull("DataSourceValueStorageLimitType")) row.SetDataSourceValueStorageLimitTypeNull();
                                else row.DataSourceValueStorageLimitType = (string)(rd["DataSourceValueStorageLimitType"]);

                                if (rd.IsDBNull("DataSourceValueStorageLimitValue")) row.SetDataSourceValueStorageLimitValueNull();
                                else row.DataSourceValueStorageLimitValue = (string)(rd["DataSourceValueStorageLimitValue"]);

                                if (rd.IsDBNull("DataSourceFailureValue")) row.SetDataSourceFailureValueNull();
                                else row.DataSourceFailureValue = (string)(rd["DataSourceFailureValue"]);

                                if (rd.IsDBNull("DataSourceEvalMinMax")) row.SetDataSourceEvalMinMaxNull();
                                else row.DataSourceEvalMinMax = Convert.ToBoolean(rd["DataSourceEvalMinMax"]);

                                if (rd.IsDBNull("DataSourceMaxDiffBtwTwoReads")) row.SetDataSourceMaxDiffBtwTwoReadsNull();
                                else row.DataSourceMaxDiffBtwTwoReads = Convert.ToDecimal(rd["DataSourceMaxDiffBtwTwoReads"]);


                                if (rd.IsDBNull("DataSourceImpersonate")) row.SetDataSourceImpersonateNull();
                                else row.DataSourceImpersonate = Convert.ToBoolean(rd["DataSourceImpersonate"]);

                                if (rd.IsDBNull("DataSourceImpersonateDomain")) row.SetDataSourceImpersonateDomainNull();
                                else row.DataSourceImpersonateDomain = Convert.ToString(rd["DataSourceImpersonateDomain"]);

                                if (rd.IsDBNull("DataSourceImpersonatePass")) row.SetDataSourceImpersonatePassNull();
                                else row.DataSourceImpersonatePass = Convert.ToString(rd["DataSourceImpersonatePass"]);

                                if (rd.IsDBNull("DataSourceImpersonateUser")) row.SetDataSourceImpersonateUserNull();
                                else row.DataSourceImpersonateUser = Convert.ToString(rd["DataSourceImpersonateUser"]);

                                // These graph and mapping-content columns are what separate this
                                // reader from GetPre33. On a pre-3.3 table they do not exist, and
                                // reading them throws.
                                if (rd.IsDBNull("DataSourceGraphConfigName")) row.SetDataSourceGraphConfigNameNull();
                                else row.DataSourceGraphConfigName = Convert.ToString(rd["DataSourceGraphConfigName"]);

                                // Graph name and description go through Convert.ToString, so a
                                // non-string value is turned into text instead of throwing as the
                                // plain string casts above would.
                                if (rd.IsDBNull("DataSourceGraphConfigDescription")) row.SetDataSourceGraphConfigDescriptionNull();
                                else row.DataSourceGraphConfigDescription = Convert.ToString(rd["DataSourceGraphConfigDescription"]);

                                // Graph min and max are read as double, while MaxDiffBtwTwoReads
                                // above is read as decimal. Keep the types in step with the typed
                                // dataset's columns.
                                if (rd.IsDBNull("DataSourceGraphConfigMinValue")) row.SetDataSourceGraphConfigMinValueNull();
                                else row.DataSourceGraphConfigMinValue = Convert.ToDouble(rd["DataSourceGraphConfigMinValue"]);

                                // For example a stored integer 100 comes back as 100.0. Insert and
                                // Update bind the double back without conversion and write a null
                                // field as DBNull.
                                if (rd.IsDBNull("DataSourceGraphConfigMaxValue")) row.SetDataSourceGraphConfigMaxValueNull();
                                else row.DataSourceGraphConfigMaxValue = Convert.ToDouble(rd["DataSourceGraphConfigMaxValue"]);

                                // A stored NULL auto-scale stays null here. This is the only way
                                // to tell it apart from an explicit false.
                                if (rd.IsDBNull("DataSourceGraphConfigAutoScale")) row.SetDataSourceGraphConfigAutoScaleNull();
                                else row.DataSourceGraphConfigAutoScale = Convert.ToBoolean(rd["DataSourceGraphConfigAutoScale"]);

                                // Graph limit type and value are strings kept in their own
                                // columns, apart from the value storage limit type and value read
                                // earlier; nothing here ties one pair to the other.
                                if (rd.IsDBNull("DataSourceGraphConfigLimitType")) row.SetDataSourceGraphConfigLimitTypeNull();
                                else row.DataSourceGraphConfigLimitType = Convert.ToString(rd["DataSourceGraphConfigLimitType"]);

                                if (rd.IsDBNull("DataSourceGraphConfigLimitValue")) row.SetDataSourceGraphConfigLimitValueNull();
                                else row.DataSourceGraphConfigLimitValue = Convert.ToString(rd["DataSourceGraphConfigLimitValue"]);

                                // Update33 leaves this column out of its SET list, so content
                                // saved through SaveDataSource survives a later
                                // SaveDataSourcePre33 and still comes back here.
                                if (rd.IsDBNull("DataSourceValueMappingContent")) row.SetDataSourceValueMappingContentNull();
                                else row.DataSourceValueMappingContent = Convert.ToString(rd["DataSourceValueMappingContent"]);

                                // Rows are added in the order the reader returns them, and that
                                // order is not fixed because the query has no ORDER BY.
                                externalData.DataSources.Rows.Add(row);
                            }
                        }
                    }
                }

                return externalData;
            }

            /// <summary>
            /// Inserts a DataSource / Tag. Inserted data is supplied by ref.
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="dr"></param>
            internal static void Insert(DbConnection conn, ref ExternalData_V11.DataSourcesRow dr)
            {
                // DataSources Table
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // The column list and the VALUES list must stay in the same order and count.
                    // Parameters are matched by name, so the order of Parameters.Add further down
                    // does not have to match.
                    command.CommandText = "INSERT INTO DataSources " +
                                          "(DataSourceName, DataSourceDescription, DataSourceGroupID, DataSourceAddress, DataSourceSourceType, DataSourceTypeName, DataSourceEngineeringUnit, DataSourcePollScheduleValue, DataSourcePollScheduleType, DataSourcePollScheduleRate, DataSourceMinValue, DataSourceMaxValue, DataSourceExpirationLimit, DataSourceStatus, DataSourceLastRun, DataSourceNextRun, DataSourceValueMappingContent, DataSourceValueMappings, DataSourceParameters, DataSourceEnabled, DataSourceValueMinStorageInterval, DataSourceValueLastStored, DataSourceValueStorageLimitType, DataSourceValueStorageLimitValue, DataSourceFailureValue, DataSourceEvalMinMax, DataSourceMaxDiffBtwTwoReads, DataSourceImpersonate, DataSourceImpersonateDomain, DataSourceImpersonateUser, DataSourceImpersonatePass, DataSourceGraphConfigName, DataSourceGraphConfigDescription, DataSourceGraphConfigMinValue, DataSourceGraphConfigMaxValue, DataSourceGraphConfigAutoScale, DataSourceGraphConfigLimitType, DataSourceGraphConfigLimitValue)" +
                                          "VALUES" +
                                          "(@DataSourceName, @DataSourceDescription, @DataSourceGroupID, @DataSourceAddress, @DataSourceSourceType, @DataSourceTypeName, @DataSourceEngineeringUnit, @DataSourcePollScheduleValue, @DataSourcePollScheduleType, @DataSourcePollScheduleRate, @DataSourceMinValue, @DataSourceMaxValue, @DataSourceExpirationLimit, @DataSourceStatus, @DataSourceLastRun, @DataSourceNextRun, @DataSourceValueMappingContent, @DataSourceValueMappings, @DataSourceParameters, @DataSourceEnabled, @DataSourceValueMinStorageInterval, @DataSourceValueLastStored, @DataSourceValueStorageLimitType, @DataSourceValueStorageLimitValue, @DataSourceFailureValue, @DataSourceEvalMinMax, @DataSourceMaxDiffBtwTwoReads, @DataSourceImpersonate, @DataSourceImpersonateDomain, @DataSourceImpersonateUser, @DataSourceImpersonatePass, @DataSourceGraphConfigName, @DataSourceGraphConfigDescription, @DataSourceGraphConfigMinValue, @DataSourceGraphConfigMaxValue, @DataSourceGraphConfigAutoScale, @DataSourceGraphConfigLimitType, @DataSourceGraphConfigLimitValue)" +
                                          "";

                    // Thirty-eight parameters are created, one per column in the INSERT list.
                    // DataSourceID is neither a column nor a parameter here, so the table supplies
                    // the key and it is read back after the insert.
                    DbParameter DataSourceNameParam = command.CreateParameter(); // @DataSourceName
                    DbParameter DataSourceEnabledParam = command.CreateParameter(); // @DataSourceEnabled 
                    DbParameter DataSourceDescriptionParam = command.CreateParameter(); // @DataSourceDescription
                    DbParameter DataSourceGroupIDParam = command.CreateParameter(); // @DataSourceGroupID
                    DbParameter DataSourceAddressParam = command.CreateParameter(); // @DataSourceAddress
                    DbParameter DataSourceTypeNameParam = command.CreateParameter(); // @DataSourceTypeName
                    DbParameter DataSourceEngineeringUnitParam = command.CreateParameter(); // @DataSourceEngineeringUnit
                    DbParameter DataSourcePollScheduleValueParam = command.CreateParameter(); // @DataSourcePollScheduleValue
                    DbParameter DataSourcePollScheduleTypeParam = command.CreateParameter(); // @DataSourcePollScheduleType
                    DbParameter DataSourcePollScheduleRateParam = command.CreateParameter(); // @DataSourcePollScheduleRate
                    DbParameter DataSourceMinValueParam = command.CreateParameter(); // @DataSourceMinValue
                    DbParameter DataSourceMaxValueParam = command.CreateParameter(); // @DataSourceMaxValue
                    DbParameter DataSourceExpirationLimitParam = command.CreateParameter(); // @DataSourceExpirationLimit
                    DbParameter DataSourceSourceTypeParam = command.CreateParameter(); // @DataSourceSourceType
                    DbParameter DataSourceStatusParam = command.CreateParameter(); // @DataSourceStatus
                    DbParameter DataSourceLastRunParam = command.CreateParameter(); // @DataSourceLastRun
                    DbParameter DataSourceNextRunParam = command.CreateParameter(); // @DataSourceNextRun
                    DbParameter DataSourceParametersParam = command.CreateParameter(); // @DataSourceParameters
                    DbParameter DataSourceValueMappingsParam = command.CreateParameter(); // @DataSourceValueMappings
                    DbParameter DataSourceValueMinStorageIntervalParam = command.CreateParameter(); // @DataSourceValueMinStorageInterval
                    DbParameter DataSourceValueLastStoredParam = command.CreateParameter(); // @DataSourceValueLastStored
                    DbParameter DataSourceValueStorageLimitTypeParam = command.CreateParameter(); // @DataSourceValueStorageLimitType
                    DbParameter DataSourceValueStorageLimitValueParam = command.CreateParameter(); // @DataSourceValueStorageLimitValue
                    DbParameter DataSourceFailureValueParam = command.CreateParameter(); // @DataSourceFailureValue
                    DbParameter DataSourceEvalMinMaxParam = command.CreateParameter(); // @DataSourceEvalMinMax
                    DbParameter DataSourceMaxDiffBtwTwoReadsParam = command.CreateParameter(); // @DataSourceMaxDiffBtwTwoReads
                    DbParameter DataSourceImpersonateParam = command.CreateParameter(); // @DataSourceImpersonate
                    DbParameter DataSourceImpersonateDomainParam = command.CreateParameter(); // @DataSourceImpersonateDomain
                    DbParameter DataSourceImpersonateUserParam = command.CreateParameter(); // @DataSourceImpersonateUser
                    DbParameter DataSourceImpersonatePassParam = command.CreateParameter(); // @DataSourceImpersonatePass
                    DbParameter DataSourceGraphConfigNameParam = command.CreateParameter(); // @DataSourceGraphConfigName
                    DbParameter DataSourceGraphConfigDescriptionParam = command.CreateParameter(); // @DataSourceGraphConfigDescription
                    DbParameter DataSourceGraphConfigMinValueParam = command.CreateParameter(); // @DataSourceGraphConfigMinValue
                    DbParameter DataSourceGraphConfigMaxValueParam = command.CreateParameter(); // @DataSourceGraphConfigMaxValue
                    DbParameter DataSourceGraphConfigAutoScaleParam = command.CreateParameter(); // @DataSourceGraphConfigAutoScale
                    DbParameter DataSourceGraphConfigLimitTypeParam = command.CreateParameter(); // @DataSourceGraphConfigLimitType
                    DbParameter DataSourceGraphConfigLimitValueParam = command.CreateParameter(); // @DataSourceGraphConfigLimitValue
                    DbParameter DataSourceValueMappingContentParam = command.CreateParameter(); // @DataSourceValueMappingContent

                    // Each name carries the @ prefix used by the placeholders in CommandText, so a
                    // name changed here must be changed there too, and the reverse.
                    DataSourceNameParam.ParameterName = "@DataSourceName";
                    DataSourceEnabledParam.ParameterName = "@DataSourceEnabled";
                    DataSourceDescriptionParam.ParameterName = "@DataSourceDescription";
                    DataSourceGroupIDParam.ParameterName = "@DataSourceGroupID";
                    DataSourceAddressParam.ParameterName = "@DataSourceAddress";
                    DataSourceTypeNameParam.ParameterName = "@DataSourceTypeName";
                    DataSourceEngineeringUnitParam.ParameterName = "@DataSourceEngineeringUnit";
                    DataSourcePollScheduleValueParam.ParameterName = "@DataSourcePollScheduleValue";
                    DataSourcePollScheduleTypeParam.ParameterName = "@DataSourcePollScheduleType";
                    DataSourcePollScheduleRateParam.ParameterName = "@DataSourcePollScheduleRate";
                    DataSourceMinValueParam.ParameterName = "@DataSourceMinValue";
                    DataSourceMaxValueParam.ParameterName = "@DataSourceMaxValue";
                    DataSourceExpirationLimitParam.ParameterName = "@DataSourceExpirationLimit";
                    DataSourceSourceTypeParam.ParameterName = "@DataSourceSourceType";
                    DataSourceStatusParam.ParameterName = "@DataSourceStatus";
                    DataSourceLastRunParam.ParameterName = "@DataSourceLastRun";
                    DataSourceNextRunParam.ParameterName = "@DataSourceNextRun";
                    DataSourceParametersParam.ParameterName = "@DataSourceParameters";
                    DataSourceValueMappingsParam.ParameterName = "@DataSourceValueMappings";
                    DataSourceValueMinStorageIntervalParam.ParameterName = "@DataSourceValueMinStorageInterval";
                    DataSourceValueLastStoredParam.ParameterName = "@DataSourceValueLastStored";
                    DataSourceValueStorageLimitTypeParam.ParameterName = "@DataSourceValueStorageLimitType";
                    DataSourceValueStorageLimitValueParam.ParameterName = "@DataSourceValueStorageLimitValue";
                    DataSourceFailureValueParam.ParameterName = "@DataSourceFailureValue";
                    DataSourceEvalMinMaxParam.ParameterName = "@DataSourceEvalMinMax";
                    DataSourceMaxDiffBtwTwoReadsParam.ParameterName = "@DataSourceMaxDiffBtwTwoReads";
                    DataSourceImpersonateParam.ParameterName = "@DataSourceImpersonate";
                    DataSourceImpersonateDomainParam.ParameterName = "@DataSourceImpersonateDomain";
                    DataSourceImpersonateUserParam.ParameterName = "@DataSourceImpersonateUser";
                    DataSourceImpersonatePassParam.ParameterName = "@DataSourceImpersonatePass";
                    DataSourceGraphConfigNameParam.ParameterName = "@DataSourceGraphConfigName";
                    DataSourceGraphConfigDescriptionParam.ParameterName = "@DataSourceGraphConfigDescription";
                    DataSourceGraphConfigMinValueParam.ParameterName = "@DataSourceGraphConfigMinValue";
                    DataSourceGraphConfigMaxValueParam.ParameterName = "@DataSourceGraphConfigMaxValue";
                    DataSourceGraphConfigAutoScaleParam.ParameterName = "@DataSourceGraphConfigAutoScale";
                    DataSourceGraphConfigLimitTypeParam.ParameterName = "@DataSourceGraphConfigLimitType";
                    DataSourceGraphConfigLimitValueParam.ParameterName = "@DataSourceGraphConfigLimitValue";
                    DataSourceValueMappingContentParam.ParameterName = "@DataSourceValueMappingContent";

                    // Name, type name, engineering unit, poll schedule type and source type are
                    // bound without a null check. The typed row's getters for these are read
                    // directly, so these fields must be set before saving. Get reads name, type
                    // name, poll schedule type and source type back with a plain cast, which also
                    // expects them to be non-null in the table.
                    DataSourceNameParam.Value = dr.DataSourceName;

                    // Enabled is stored as the text "1" or "0". Get turns it back with
                    // Convert.ToBoolean.
                    DataSourceEnabledParam.Value = dr.DataSourceEnabled ? "1" : "0";

                    DataSourceDescriptionParam.Value = !dr.IsDataSourceDescriptionNull()
                                                           ? dr.DataSourceDescription
                                                           : System.DBNull.Value;

                    // GroupID is read back by Get and GetPre33; a NULL means no group.
                    DataSourceGroupIDParam.Value =
                        dr.IsDataSourceGroupIDNull() ? System.DBNull.Value : (object)dr.DataSourceGroupID;

                    DataSourceAddressParam.Value =
                        !dr.IsDataSourceAddressNull() ? dr.DataSourceAddress : System.DBNull.Value;

                    DataSourceTypeNameParam.Value = dr.DataSourceTypeName;
                    // Unlike name, type name and poll schedule type, engineering unit is tested
                    // for null and bound as DBNull when missing. Here the cast to object sits on
                    // the DBNull side of the conditional instead of the value side.
                    DataSourceEngineeringUnitParam.Value = dr.IsDataSourceEngineeringUnitNull() ? (object)DBNull.Value : dr.DataSourceEngineeringUnit;
                    DataSourcePollScheduleValueParam.Value = !dr.IsDataSourcePollScheduleValueNull()
                                                                 ? dr.DataSourcePollScheduleValue
                                                                 : System.DBNull.Value;

                    DataSourcePollScheduleTypeParam.Value = dr.DataSourcePollScheduleType;
                    DataSourcePollScheduleRateParam.Value = !dr.IsDataSourcePollScheduleRateNull()
                                                                ? dr.DataSourcePollScheduleRate
                                                                : System.DBNull.Value;
                    // Min and max values are bound as strings, matching how both readers read them
                    // back with a plain string cast.
                    DataSourceMinValueParam.Value = !dr.IsDataSourceMinValueNull()
                                                        ? dr.DataSourceMinValue
                                                        : System.DBNull.Value;

                    DataSourceMaxValueParam.Value = !dr.IsDataSourceMaxValueNull()
                                                        ? dr.DataSourceMaxValue
                                                        : System.DBNull.Value;

                    DataSourceExpirationLimitParam.Value = !dr.IsDataSourceExpirationLimitNull()
                                                               ? dr.DataSourceExpirationLimit
                                                               : System.DBNull.Value;

                    DataSourceSourceTypeParam.Value = dr.DataSourceSourceType;

                    // A null status binds DBNull, but an empty string is written as is. Of the
                    // write paths here, only UpdateRunDatesAndStatus turns an empty status into
                    // NULL.
                    DataSourceStatusParam.Value = !dr.IsDataSourceStatusNull()
                                                      ? dr.DataSourceStatus
                                                      : System.DBNull.Value;

                    // A null date binds DBNull and clears the column. Any other value is boxed so
                    // the ternary has one type.
                    DataSourceLastRunParam.Value = dr.IsDataSourceLastRunNull() ? System.DBNull.Value : (object)dr.DataSourceLastRun;

                    DataSourceNextRunParam.Value = dr.IsDataSourceNextRunNull() ? System.DBNull.Value : (object)dr.DataSourceNextRun;

                    DataSourceParametersParam.Value = !dr.IsDataSourceParametersNull()
                                                          ? dr.DataSourceParameters
                                                          : System.DBNull.Value;

                    DataSourceValueMappingsParam.Value = !dr.IsDataSourceValueMappingsNull()
                                                             ? dr.DataSourceValueMappings
                                                             : System.DBNull.Value;

                    DataSourceValueMinStorageIntervalParam.Value = !dr.IsDataSourceValueMinStorageIntervalNull()
                                                                       ? dr.DataSourceValueMinStorageInterval
                                                                       : System.DBNull.Value;

                    // A null last-stored date is written as NULL, which the readers turn back into
                    // a null field.
                    DataSourceValueLastStoredParam.Value = dr.IsDataSourceValueLastStoredNull()
                                                               ? System.DBNull.Value
                                                               : (object)dr.DataSourceValueLastStored;

                    DataSourceValueStorageLimitTypeParam.Value = !dr.IsDataSourceValueStorageLimitTypeNull()
                                                                     ? dr.DataSourceValueStorageLimitType
                                                                     : System.DBNull.Value;
                    DataSourceValueStorageLimitValueParam.Value = !dr.IsDataSourceValueStorageLimitValueNull()
                                                                      ? dr.DataSourceValueStorageLimitValue
                                                                      : System.DBNull.Value;
                    DataSourceFailureValueParam.Value = !dr.IsDataSourceFailureValueNull()
                                                            ? dr.DataSourceFailureValue
                                                            : System.DBNull.Value;
                    // A null EvalMinMax is written as false, so a row saved with no value reads
                    // back as false, not as null.
                    DataSourceEvalMinMaxParam.Value = !dr.IsDataSourceEvalMinMaxNull() && dr.DataSourceEvalMinMax;
                    // Unlike EvalMinMax just above, a null MaxDiffBtwTwoReads stays NULL in the
                    // table instead of becoming a default, so the readers can still tell a missing
                    // value from 0.
                    DataSourceMaxDiffBtwTwoReadsParam.Value = dr.IsDataSourceMaxDiffBtwTwoReadsNull()
                                                                  ? System.DBNull.Value
                                                                  : (object)dr.DataSourceMaxDiffBtwTwoReads;
                    // A null Impersonate flag is also written as false.
                    DataSourceImpersonateParam.Value = !dr.IsDataSourceImpersonateNull() && dr.DataSourceImpersonate;
                    DataSourceImpersonateDomainParam.Value = !dr.IsDataSourceImpersonateDomainNull()
                                                                 ? dr.DataSourceImpersonateDomain
                                                                 : System.DBNull.Value;
                    DataSourceImpersonateUserParam.Value = !dr.IsDataSourceImpersonateUserNull()
                                                               ? dr.DataSourceImpersonateUser
                                                               : System.DBNull.Value;
                    DataSourceImpersonatePassParam.Value = !dr.IsDataSourceImpersonatePassNull()
                                                               ? dr.DataSourceImpersonatePass
                                                               : System.DBNull.Value;
                    // The graph name and the fields after it exist only in the 3.3 column set, so
                    // on a pre-3.3 table this INSERT fails as a whole; SaveDataSourcePre33 has no
                    // insert path for that case.
                    DataSourceGraphConfigNameParam.Value = !dr.IsDataSourceGraphConfigNameNull()
                                                               ? dr.DataSourceGraphConfigName
                                                               : System.DBNull.Value;
                    DataSourceGraphConfigDescriptionParam.Value = !dr.IsDataSourceGraphConfigDescriptionNull()
                                                                      ? dr.DataSourceGraphConfigDescription
                                                                      : System.DBNull.Value;
                    // Graph minimum and maximum are bound as boxed doubles, the same type Get
                    // converts them back to.
                    DataSourceGraphConfigMinValueParam.Value = dr.IsDataSourceGraphConfigMinValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMinValue;
                    DataSourceGraphConfigMaxValueParam.Value = dr.IsDataSourceGraphConfigMaxValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMaxValue;
                    // Unlike the other flags, a null auto-scale is inserted as true, so a new tag
                    // with no graph setting starts with auto-scale on. Update keeps the null as
                    // DBNull instead.
                    DataSourceGraphConfigAutoScaleParam.Value = dr.IsDataSourceGraphConfigAutoScaleNull() || dr.DataSourceGraphConfigAutoScale;
                    DataSourceGraphConfigLimitTypeParam.Value = !dr.IsDataSourceGraphConfigLimitTypeNull()
                                                                    ? dr.DataSourceGraphConfigLimitType
                                                                    : System.DBNull.Value;
                    DataSourceGraphConfigLimitValueParam.Value = !dr.IsDataSourceGraphConfigLimitValueNull()
                                                                     ? dr.DataSourceGraphConfigLimitValue
                                                                     : System.DBNull.Value;
                    // Value mapping content is written here and by Update, but not by Update33.
                    DataSourceValueMappingContentParam.Value = !dr.IsDataSourceValueMappingContentNull()
                                                                   ? dr.DataSourceValueMappingContent
                                                                   : System.DBNull.Value;

                    // Each parameter created above is added exactly once, so the command carries
                    // one parameter for each placeholder in the INSERT.
                    command.Parameters.Add(DataSourceNameParam);
                    command.Parameters.Add(DataSourceEnabledParam);
                    command.Parameters.Add(DataSourceDescriptionParam);
                    command.Parameters.Add(DataSourceGroupIDParam);
                    command.Parameters.Add(DataSourceAddressParam);
                    command.Parameters.Add(DataSourceTypeNameParam);
                    command.Parameters.Add(DataSourceEngineeringUnitParam);
                    command.Parameters.Add(DataSourcePollScheduleValueParam);
                    command.Parameters.Add(DataSourcePollScheduleTypeParam);
                    command.Parameters.Add(DataSourcePollScheduleRateParam);
                    command.Parameters.Add(DataSourceMinValueParam);
                    command.Parameters.Add(DataSourceMaxValueParam);
                    command.Parameters.Add(DataSourceExpirationLimitParam);
                    command.Parameters.Add(DataSourceSourceTypeParam);
                    command.Parameters.Add(DataSourceStatusParam);
                    command.Parameters.Add(DataSourceLastRunParam);
                    command.Parameters.Add(DataSourceNextRunParam);
                    command.Parameters.Add(DataSourceParametersParam);
                    command.Parameters.Add(DataSourceValueMappingsParam);
                    command.Parameters.Add(DataSourceValueMinStorageIntervalParam);
                    command.Parameters.Add(DataSourceValueLastStoredParam);
                    command.Parameters.Add(DataSourceValueStorageLimitTypeParam);
                    command.Parameters.Add(DataSourceValueStorageLimitValueParam);
                    command.Parameters.Add(DataSourceFailureValueParam);
                    command.Parameters.Add(DataSourceEvalMinMaxParam);
                    command.Parameters.Add(DataSourceMaxDiffBtwTwoReadsParam);
                    command.Parameters.Add(DataSourceImpersonateParam);
                    command.Parameters.Add(DataSourceImpersonateDomainParam);
                    command.Parameters.Add(DataSourceImpersonateUserParam);
                    command.Parameters.Add(DataSourceImpersonatePassParam);
                    command.Parameters.Add(DataSourceGraphConfigNameParam);
                    command.Parameters.Add(DataSourceGraphConfigDescriptionParam);
                    command.Parameters.Add(DataSourceGraphConfigMinValueParam);
                    command.Parameters.Add(DataSourceGraphConfigMaxValueParam);
                    command.Parameters.Add(DataSourceGraphConfigAutoScaleParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitTypeParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitValueParam);
                    command.Parameters.Add(DataSourceValueMappingContentParam);
                    // The affected-row count is not read; the new ID is fetched by the next
                    // command on the same connection.
                    command.ExecuteNonQuery();
                }

                // Get id of row that was just inserted
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // GetLastIdQuery supplies the query text, and it runs on the same connection
                    // straight after the INSERT. Convert.ToInt32 turns a numeric result into the
                    // ID, returns 0 if ExecuteScalar gives null, and throws InvalidCastException
                    // if it gives DBNull.
                    command.CommandText = GetLastIdQuery();
                    // The generated ID is written back into the caller's row. SaveDataSource
                    // returns it from dr.DataSourceID after this call.
                    dr.DataSourceID = Convert.ToInt32(command.ExecuteScalar());
                } // using 
            }

            /// <summary>
            /// Updates DataSource / Tag. Updated data is updated through ref.
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="dr"></param>
            internal static void Update(DbConnection conn, ref ExternalData_V11.DataSourcesRow dr)
            {
                // The check runs on the caller's connection before any parameters are built. An
                // unknown ID throws instead of running an UPDATE that affects zero rows.
                if (!EntityWithIdExists(conn, dr))
                {
                    // For example, a row with DataSourceID 42 and no row 42 in the table throws
                    // "DataSource with supplied ID does not exist. Invalid ID 42." before any
                    // parameter is built.
                    throw new DataException(string.Format("DataSource with supplied ID does not exist. Invalid ID {0}.",
                                                          dr.DataSourceID));
                }

                // The command is created on the caller's connection, which this method neither
                // opens nor disposes; SaveDataSource owns it through its using block.
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // The WHERE clause keys only on DataSourceID. Every other listed column is
                    // overwritten from the row, and null fields become NULL in the table.
                    command.CommandText = "UPDATE DataSources SET DataSourceName=@DataSourceName, DataSourceDescription=@DataSourceDescription, DataSourceGroupID=@DataSourceGroupID, DataSourceAddress=@DataSourceAddress, DataSourceSourceType=@DataSourceSourceType, DataSourceTypeName=@DataSourceTypeName, DataSourceEngineeringUnit=@DataSourceEngineeringUnit, DataSourcePollScheduleValue=@DataSourcePollScheduleValue, DataSourcePollScheduleType=@DataSourcePollScheduleType, DataSourcePollScheduleRate=@DataSourcePollScheduleRate, DataSourceMinValue=@DataSourceMinValue, DataSourceMaxValue=@DataSourceMaxValue, DataSourceExpirationLimit=@DataSourceExpirationLimit, DataSourceStatus=@DataSourceStatus, DataSourceLastRun=@DataSourceLastRun, DataSourceNextRun=@DataSourceNextRun, DataSourceEnabled=@DataSourceEnabled, DataSourceValueMappingContent=@DataSourceValueMappingContent, DataSourceValueMappings=@DataSourceValueMappings ,DataSourceParameters=@DataSourceParameters, DataSourceValueMinStorageInterval=@DataSourceValueMinStorageInterval, DataSourceValueLastStored=@DataSourceValueLastStored, DataSourceValueStorageLimitType=@DataSourceValueStorageLimitType, DataSourceValueStorageLimitValue=@DataSourceValueStorageLimitValue, DataSourceFailureValue=@DataSourceFailureValue, DataSourceEvalMinMax=@DataSourceEvalMinMax, DataSourceMaxDiffBtwTwoReads=@DataSourceMaxDiffBtwTwoReads, DataSourceImpersonate=@DataSourceImpersonate, DataSourceImpersonateDomain=@DataSourceImpersonateDomain, DataSourceImpersonateUser=@DataSourceImpersonateUser, DataSourceImpersonatePass=@DataSourceImpersonatePass, DataSourceGraphConfigName=@DataSourceGraphConfigName, DataSourceGraphConfigDescription=@DataSourceGraphConfigDescription, DataSourceGraphConfigMinValue=@DataSourceGraphConfigMinValue, DataSourceGraphConfigMaxValue=@DataSourceGraphConfigMaxValue, DataSourceGraphConfigAutoScale=@DataSourceGraphConfigAutoScale, DataSourceGraphConfigLimitType=@DataSourceGraphConfigLimitType, DataSourceGraphConfigLimitValue=@DataSourceGraphConfigLimitValue WHERE DataSourceID=@DataSourceID";

                    // Thirty-nine parameters: the 38 SET columns plus the ID that is used only in
                    // the WHERE clause.
                    DbParameter DataSourceIDParam = command.CreateParameter(); // @DataSourceID
                    DbParameter DataSourceNameParam = command.CreateParameter(); // @DataSourceName
                    DbParameter DataSourceEnabledParam = command.CreateParameter(); // @DataSourceEnabled 
                    DbParameter DataSourceDescriptionParam = command.CreateParameter(); // @DataSourceDescription
                    DbParameter DataSourceGroupIDParam = command.CreateParameter(); // @DataSourceGroupID
                    DbParameter DataSourceAddressParam = command.CreateParameter(); // @DataSourceAddress
                    DbParameter DataSourceTypeNameParam = command.CreateParameter(); // @DataSourceTypeName
                    DbParameter DataSourceEngineeringUnitParam = command.CreateParameter(); // @DataSourceEngineeringUnit
                    DbParameter DataSourcePollScheduleValueParam = command.CreateParameter(); // @DataSourcePollScheduleValue
                    DbParameter DataSourcePollScheduleTypeParam = command.CreateParameter(); // @DataSourcePollScheduleType
                    DbParameter DataSourcePollScheduleRateParam = command.CreateParameter(); // @DataSourcePollScheduleRate
                    DbParameter DataSourceMinValueParam = command.CreateParameter(); // @DataSourceMinValue
                    DbParameter DataSourceMaxValueParam = command.CreateParameter(); // @DataSourceMaxValue
                    DbParameter DataSourceExpirationLimitParam = command.CreateParameter(); // @DataSourceExpirationLimit
                    DbParameter DataSourceSourceTypeParam = command.CreateParameter(); // @DataSourceSourceType
                    DbParameter DataSourceStatusParam = command.CreateParameter(); // @DataSourceStatus
                    DbParameter DataSourceLastRunParam = command.CreateParameter(); // @DataSourceLastRun
                    DbParameter DataSourceNextRunParam = command.CreateParameter(); // @DataSourceNextRun
                    DbParameter DataSourceParametersParam = command.CreateParameter(); // @DataSourceParameters
                    DbParameter DataSourceValueMappingsParam = command.CreateParameter(); // @DataSourceValueMappings
                    DbParameter DataSourceValueMinStorageIntervalParam = command.CreateParameter(); // @DataSourceValueMinStorageInterval
                    DbParameter DataSourceValueLastStoredParam = command.CreateParameter(); // @DataSourceValueLastStored
                    DbParameter DataSourceValueStorageLimitTypeParam = command.CreateParameter(); // @DataSourceValueStorageLimitType
                    DbParameter DataSourceValueStorageLimitValueParam = command.CreateParameter(); // @DataSourceValueStorageLimitValue
                    DbParameter DataSourceFailureValueParam = command.CreateParameter(); // @DataSourceFailureValue
                    DbParameter DataSourceEvalMinMaxParam = command.CreateParameter(); // @DataSourceEvalMinMax
                    DbParameter DataSourceMaxDiffBtwTwoReadsParam = command.CreateParameter(); // @DataSourceMaxDiffBtwTwoReads
                    DbParameter DataSourceImpersonateParam = command.CreateParameter(); // @DataSourceImpersonate
                    DbParameter DataSourceImpersonateDomainParam = command.CreateParameter(); // @DataSourceImpersonateDomain
                    DbParameter DataSourceImpersonateUserParam = command.CreateParameter(); // @DataSourceImpersonateUser
                    DbParameter DataSourceImpersonatePassParam = command.CreateParameter(); // @DataSourceImpersonatePass
                    DbParameter DataSourceGraphConfigNameParam = command.CreateParameter(); // @DataSourceGraphConfigName
                    DbParameter DataSourceGraphConfigDescriptionParam = command.CreateParameter(); // @DataSourceGraphConfigDescription
                    DbParameter DataSourceGraphConfigMinValueParam = command.CreateParameter(); // @DataSourceGraphConfigMinValue
                    DbParameter DataSourceGraphConfigMaxValueParam = command.CreateParameter(); // @DataSourceGraphConfigMaxValue
                    DbParameter DataSourceGraphConfigAutoScaleParam = command.CreateParameter(); // @DataSourceGraphConfigAutoScale
                    DbParameter DataSourceGraphConfigLimitTypeParam = command.CreateParameter(); // @DataSourceGraphConfigLimitType
                    DbParameter DataSourceGraphConfigLimitValueParam = command.CreateParameter(); // @DataSourceGraphConfigLimitValue
                    DbParameter DataSourceValueMappingContentParam = command.CreateParameter(); // @DataSourceValueMappingContent

                    // Parameters are matched by name, so the order of these assignments and of the
                    // Add calls does not need to follow the SET list.
                    DataSourceValueMappingsParam.ParameterName = "@DataSourceValueMappings";
                    DataSourceIDParam.ParameterName = "@DataSourceID";
                    DataSourceNameParam.ParameterName = "@DataSourceName";
                    DataSourceEnabledParam.ParameterName = "@DataSourceEnabled";
                    DataSourceDescriptionParam.ParameterName = "@DataSourceDescription";
                    DataSourceGroupIDParam.ParameterName = "@DataSourceGroupID";
                    DataSourceAddressParam.ParameterName = "@DataSourceAddress";
                    DataSourceTypeNameParam.ParameterName = "@DataSourceTypeName";
                    DataSourceEngineeringUnitParam.ParameterName = "@DataSourceEngineeringUnit";
                    DataSourcePollScheduleValueParam.ParameterName = "@DataSourcePollScheduleValue";
                    DataSourcePollScheduleTypeParam.ParameterName = "@DataSourcePollScheduleType";
                    DataSourcePollScheduleRateParam.ParameterName = "@DataSourcePollScheduleRate";
                    DataSourceMinValueParam.ParameterName = "@DataSourceMinValue";
                    DataSourceMaxValueParam.ParameterName = "@DataSourceMaxValue";
                    DataSourceExpirationLimitParam.ParameterName = "@DataSourceExpirationLimit";
                    DataSourceSourceTypeParam.ParameterName = "@DataSourceSourceType";
                    DataSourceStatusParam.ParameterName = "@DataSourceStatus";
                    DataSourceLastRunParam.ParameterName = "@DataSourceLastRun";
                    DataSourceNextRunParam.ParameterName = "@DataSourceNextRun";
                    DataSourceParametersParam.ParameterName = "@DataSourceParameters";
                    DataSourceValueMinStorageIntervalParam.ParameterName = "@DataSourceValueMinStorageInterval";
                    DataSourceValueLastStoredParam.ParameterName = "@DataSourceValueLastStored";
                    DataSourceValueStorageLimitTypeParam.ParameterName = "@DataSourceValueStorageLimitType";
                    DataSourceValueStorageLimitValueParam.ParameterName = "@DataSourceValueStorageLimitValue";
                    DataSourceFailureValueParam.ParameterName = "@DataSourceFailureValue";
                    DataSourceEvalMinMaxParam.ParameterName = "@DataSourceEvalMinMax";
                    DataSourceMaxDiffBtwTwoReadsParam.ParameterName = "@DataSourceMaxDiffBtwTwoReads";
                    DataSourceImpersonateParam.ParameterName = "@DataSourceImpersonate";
                    DataSourceImpersonateDomainParam.ParameterName = "@DataSourceImpersonateDomain";
                    DataSourceImpersonateUserParam.ParameterName = "@DataSourceImpersonateUser";
                    DataSourceImpersonatePassParam.ParameterName = "@DataSourceImpersonatePass";
                    DataSourceGraphConfigNameParam.ParameterName = "@DataSourceGraphConfigName";
                    DataSourceGraphConfigDescriptionParam.ParameterName = "@DataSourceGraphConfigDescription";
                    DataSourceGraphConfigMinValueParam.ParameterName = "@DataSourceGraphConfigMinValue";
                    DataSourceGraphConfigMaxValueParam.ParameterName = "@DataSourceGraphConfigMaxValue";
                    DataSourceGraphConfigAutoScaleParam.ParameterName = "@DataSourceGraphConfigAutoScale";
                    DataSourceGraphConfigLimitTypeParam.ParameterName = "@DataSourceGraphConfigLimitType";
                    DataSourceGraphConfigLimitValueParam.ParameterName = "@DataSourceGraphConfigLimitValue";
                    DataSourceValueMappingContentParam.ParameterName = "@DataSourceValueMappingContent";

                    // The ID is bound only for the WHERE clause. It is never part of the SET list,
                    // so the key itself is never changed.
                    DataSourceIDParam.Value = dr.DataSourceID;
                    // Name, type name, poll schedule type and source type are bound without null
                    // checks here too, matching Insert, so both paths expect the same fields to be
                    // set on the row.
                    DataSourceNameParam.Value = dr.DataSourceName;
                    // Stored as "1" or "0" text, the same as on insert.
                    DataSourceEnabledParam.Value = dr.DataSourceEnabled ? "1" : "0";

                    DataSourceDescriptionParam.Value = !dr.IsDataSourceDescriptionNull()
                                                           ? dr.DataSourceDescription
                                                           : System.DBNull.Value;

                    // GroupID follows the same rule as Insert: a null field clears the group in
                    // the table instead of keeping the stored one.
                    DataSourceGroupIDParam.Value =
                        dr.IsDataSourceGroupIDNull() ? System.DBNull.Value : (object)dr.DataSourceGroupID;

                    DataSourceAddressParam.Value =
                        !dr.IsDataSourceAddressNull() ? dr.DataSourceAddress : System.DBNull.Value;
                    DataSourceTypeNameParam.Value = dr.DataSourceTypeName;

                    DataSourceEngineeringUnitParam.Value = dr.IsDataSourceEngineeringUnitNull() ? (object)DBNull.Value : dr.DataSourceEngineeringUnit;

                    DataSourcePollScheduleValueParam.Value = !dr.IsDataSourcePollScheduleValueNull()
                                                                 ? dr.DataSourcePollScheduleValue
                                                                 : System.DBNull.Value;
                    DataSourcePollScheduleTypeParam.Value = dr.DataSourcePollScheduleType;

                    DataSourcePollScheduleRateParam.Value = !dr.IsDataSourcePollScheduleRateNull()
                                                                ? dr.DataSourcePollScheduleRate
                                                                : System.DBNull.Value;
                    DataSourceMinValueParam.Value = !dr.IsDataSourceMinValueNull()
                                                        ? dr.DataSourceMinValue
                                                        : System.DBNull.Value;

                    DataSourceMaxValueParam.Value = !dr.IsDataSourceMaxValueNull()
                                                        ? dr.DataSourceMaxValue
                                                        : System.DBNull.Value;

                    DataSourceExpirationLimitParam.Value = !dr.IsDataSourceExpirationLimitNull()
                                                               ? dr.DataSourceExpirationLimit
                                                               : System.DBNull.Value;

                    DataSourceSourceTypeParam.Value = dr.DataSourceSourceType;

                    DataSourceStatusParam.Value = !dr.IsDataSourceStatusNull()
                                                      ? dr.DataSourceStatus
                                                      : System.DBNull.Value;

                    // Update writes both run dates and the status from the row, so a row loaded
                    // before a SaveDataSourceRunDatesAndStatus call and saved afterwards puts the
                    // older dates and status back.
                    DataSourceLastRunParam.Value = dr.IsDataSourceLastRunNull() ? System.DBNull.Value : (object)dr.DataSourceLastRun;

                    DataSourceNextRunParam.Value = dr.IsDataSourceNextRunNull() ? System.DBNull.Value : (object)dr.DataSourceNextRun;

                    DataSourceValueMappingsParam.Value = !dr.IsDataSourceValueMappingsNull()
                                                             ? dr.DataSourceValueMappings
                                                             : System.DBNull.Value;

                    DataSourceParametersParam.Value = !dr.IsDataSourceParametersNull()
                                                          ? dr.DataSourceParameters
                                                          : System.DBNull.Value;

                    DataSourceValueMinStorageIntervalParam.Value = !dr.IsDataSourceValueMinStorageIntervalNull()
                                                                       ? dr.DataSourceValueMinStorageInterval
                                                                       : System.DBNull.Value;

                    // Likewise the last-stored date is taken from the row, so a newer value
                    // written by SaveDataSourceValueLastStoredDate after the row was read is
                    // replaced by the row's older one.
                    DataSourceValueLastStoredParam.Value = dr.IsDataSourceValueLastStoredNull()
                                                               ? System.DBNull.Value
                                                               : (object)dr.DataSourceValueLastStored;

                    DataSourceValueStorageLimitTypeParam.Value = !dr.IsDataSourceValueStorageLimitTypeNull()
                                                                     ? dr.DataSourceValueStorageLimitType
                                                                     : System.DBNull.Value;
                    DataSourceValueStorageLimitValueParam.Value = !dr.IsDataSourceValueStorageLimitValueNull()
                                                                      ? dr.DataSourceValueStorageLimitValue
                                                                      : System.DBNull.Value;
                    DataSourceFailureValueParam.Value = !dr.IsDataSourceFailureValueNull()
                                                            ? dr.DataSourceFailureValue
                                                            : System.DBNull.Value;
                    // A null EvalMinMax becomes false, the same as on insert.
                    DataSourceEvalMinMaxParam.Value = !dr.IsDataSourceEvalMinMaxNull() && dr.DataSourceEvalMinMax;
                    DataSourceMaxDiffBtwTwoReadsParam.Value = dr.IsDataSourceMaxDiffBtwTwoReadsNull()
                                                                  ? System.DBNull.Value
                                                                  : (object)dr.DataSourceMaxDiffBtwTwoReads;
                    // A null Impersonate flag becomes false, the same as on insert.
                    DataSourceImpersonateParam.Value = !dr.IsDataSourceImpersonateNull() && dr.DataSourceImpersonate;
                    DataSourceImpersonateDomainParam.Value = !dr.IsDataSourceImpersonateDomainNull()
                                                                 ? dr.DataSourceImpersonateDomain
                                                                 : System.DBNull.Value;
                    DataSourceImpersonateUserParam.Value = !dr.IsDataSourceImpersonateUserNull()
                                                               ? dr.DataSourceImpersonateUser
                                                               : System.DBNull.Value;
                    DataSourceImpersonatePassParam.Value = !dr.IsDataSourceImpersonatePassNull()
                                                               ? dr.DataSourceImpersonatePass
                                                               : System.DBNull.Value;
                    DataSourceGraphConfigNameParam.Value = !dr.IsDataSourceGraphConfigNameNull()
                                                               ? dr.DataSourceGraphConfigName
                                                               : System.DBNull.Value;
                    DataSourceGraphConfigDescriptionParam.Value = !dr.IsDataSourceGraphConfigDescriptionNull()
                                                                      ? dr.DataSourceGraphConfigDescription
                                                                      : System.DBNull.Value;
                    DataSourceGraphConfigMinValueParam.Value = dr.IsDataSourceGraphConfigMinValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMinValue;
                    DataSourceGraphConfigMaxValueParam.Value = dr.IsDataSourceGraphConfigMaxValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMaxValue;
                    // Update binds a null auto-scale as DBNull, while Insert turns it into true.
                    // The same row can therefore store different values depending on the path.
                    DataSourceGraphConfigAutoScaleParam.Value = dr.IsDataSourceGraphConfigAutoScaleNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigAutoScale;
                    DataSourceGraphConfigLimitTypeParam.Value = !dr.IsDataSourceGraphConfigLimitTypeNull()
                                                                    ? dr.DataSourceGraphConfigLimitType
                                                                    : System.DBNull.Value;
                    DataSourceGraphConfigLimitValueParam.Value = !dr.IsDataSourceGraphConfigLimitValueNull()
                                                                     ? dr.DataSourceGraphConfigLimitValue
                                                                     : System.DBNull.Value;
                    // Value mapping content is in the SET list, so saving a row read by GetPre33,
                    // whose content field was never filled, writes NULL over any stored content.
                    DataSourceValueMappingContentParam.Value = !dr.IsDataSourceValueMappingContentNull()
                                                                   ? dr.DataSourceValueMappingContent
                                                                   : System.DBNull.Value;

                    // Each of the 39 parameters, the ID among them, is added once.
                    command.Parameters.Add(DataSourceIDParam);
                    command.Parameters.Add(DataSourceNameParam);
                    command.Parameters.Add(DataSourceEnabledParam);
                    command.Parameters.Add(DataSourceDescriptionParam);
                    command.Parameters.Add(DataSourceGroupIDParam);
                    command.Parameters.Add(DataSourceAddressParam);
                    command.Parameters.Add(DataSourceTypeNameParam);
                    command.Parameters.Add(DataSourceEngineeringUnitParam);
                    command.Parameters.Add(DataSourcePollScheduleValueParam);
                    command.Parameters.Add(DataSourcePollScheduleTypeParam);
                    command.Parameters.Add(DataSourcePollScheduleRateParam);
                    command.Parameters.Add(DataSourceMinValueParam);
                    command.Parameters.Add(DataSourceMaxValueParam);
                    command.Parameters.Add(DataSourceExpirationLimitParam);
                    command.Parameters.Add(DataSourceSourceTypeParam);
                    command.Parameters.Add(DataSourceStatusParam);
                    command.Parameters.Add(DataSourceLastRunParam);
                    command.Parameters.Add(DataSourceNextRunParam);
                    command.Parameters.Add(DataSourceValueMappingsParam);
                    command.Parameters.Add(DataSourceParametersParam);
                    command.Parameters.Add(DataSourceValueMinStorageIntervalParam);
                    command.Parameters.Add(DataSourceValueLastStoredParam);
                    command.Parameters.Add(DataSourceValueStorageLimitTypeParam);
                    command.Parameters.Add(DataSourceValueStorageLimitValueParam);
                    command.Parameters.Add(DataSourceFailureValueParam);
                    command.Parameters.Add(DataSourceEvalMinMaxParam);
                    command.Parameters.Add(DataSourceMaxDiffBtwTwoReadsParam);
                    command.Parameters.Add(DataSourceImpersonateParam);
                    command.Parameters.Add(DataSourceImpersonateDomainParam);
                    command.Parameters.Add(DataSourceImpersonateUserParam);
                    command.Parameters.Add(DataSourceImpersonatePassParam);
                    command.Parameters.Add(DataSourceGraphConfigNameParam);
                    command.Parameters.Add(DataSourceGraphConfigDescriptionParam);
                    command.Parameters.Add(DataSourceGraphConfigMinValueParam);
                    command.Parameters.Add(DataSourceGraphConfigMaxValueParam);
                    command.Parameters.Add(DataSourceGraphConfigAutoScaleParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitTypeParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitValueParam);
                    command.Parameters.Add(DataSourceValueMappingContentParam);
                    // The changed-row count is not checked; an unknown ID has already been turned
                    // into a DataException above.
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Updates DataSource / Tag. Works exlusively with Schema From Version 1.1 - Pre 3.3. (CustomLinksManager.Script3.3.sql).
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="dr"></param>
            internal static void Update33(DbConnection conn, ref ExternalData_V11.DataSourcesRow dr)
            {
                // The existence check is repeated here even though SaveDataSourcePre33 checks
                // first, so a direct caller of Update33 also gets a DataException for an unknown
                // ID instead of an update that silently touches zero rows.
                if (!EntityWithIdExists(conn, dr))
                {
                    throw new DataException(string.Format("DataSource with supplied ID does not exist. Invalid ID {0}.",
                                                          dr.DataSourceID));
                }

                // The command runs on the caller's connection, the same one the existence check
                // above used.
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // The SET list stops at the impersonation columns. Graph config and
                    // ValueMappingContent are not written, so a pre-3.3 table that lacks those
                    // columns can still be updated, and on a newer table those columns keep
                    // whatever they already hold.
                    command.CommandText = "UPDATE DataSources SET DataSourceName=@DataSourceName, DataSourceDescription=@DataSourceDescription, DataSourceGroupID=@DataSourceGroupID, DataSourceAddress=@DataSourceAddress, DataSourceSourceType=@DataSourceSourceType, DataSourceTypeName=@DataSourceTypeName, DataSourceEngineeringUnit=@DataSourceEngineeringUnit, DataSourcePollScheduleValue=@DataSourcePollScheduleValue, DataSourcePollScheduleType=@DataSourcePollScheduleType, DataSourcePollScheduleRate=@DataSourcePollScheduleRate, DataSourceMinValue=@DataSourceMinValue, DataSourceMaxValue=@DataSourceMaxValue, DataSourceExpirationLimit=@DataSourceExpirationLimit, DataSourceStatus=@DataSourceStatus, DataSourceLastRun=@DataSourceLastRun, DataSourceNextRun=@DataSourceNextRun, DataSourceEnabled=@DataSourceEnabled, DataSourceValueMappings=@DataSourceValueMappings ,DataSourceParameters=@DataSourceParameters, DataSourceValueMinStorageInterval=@DataSourceValueMinStorageInterval, DataSourceValueLastStored=@DataSourceValueLastStored, DataSourceValueStorageLimitType=@DataSourceValueStorageLimitType, DataSourceValueStorageLimitValue=@DataSourceValueStorageLimitValue, DataSourceFailureValue=@DataSourceFailureValue, DataSourceEvalMinMax=@DataSourceEvalMinMax, DataSourceMaxDiffBtwTwoReads=@DataSourceMaxDiffBtwTwoReads, DataSourceImpersonate=@DataSourceImpersonate, DataSourceImpersonateDomain=@DataSourceImpersonateDomain, DataSourceImpersonateUser=@DataSourceImpersonateUser, DataSourceImpersonatePass=@DataSourceImpersonatePass WHERE DataSourceID=@DataSourceID";

                    DbParameter DataSourceIDParam = command.CreateParameter(); // @DataSourceID
                    DbParameter DataSourceNameParam = command.CreateParameter(); // @DataSourceName
                    DbParameter DataSourceEnabledParam = command.CreateParameter(); // @DataSourceEnabled 
                    DbParameter DataSourceDescriptionParam = command.CreateParameter(); // @DataSourceDescription
                    DbParameter DataSourceGroupIDParam = command.CreateParameter(); // @DataSourceGroupID
                    DbParameter DataSourceAddressParam = command.CreateParameter(); // @DataSourceAddress
                    DbParameter DataSourceTypeNameParam = command.CreateParameter(); // @DataSourceTypeName
                    DbParameter DataSourceEngineeringUnitParam = command.CreateParameter(); // @DataSourceEngineeringUnit
                    DbParameter DataSourcePollScheduleValueParam = command.CreateParameter(); // @DataSourcePollScheduleValue
                    DbParameter DataSourcePollScheduleTypeParam = command.CreateParameter(); // @DataSourcePollScheduleType
                    DbParameter DataSourcePollScheduleRateParam = command.CreateParameter(); // @DataSourcePollScheduleRate
                    DbParameter DataSourceMinValueParam = command.CreateParameter(); // @DataSourceMinValue
                    DbParameter DataSourceMaxValueParam = command.CreateParameter(); // @DataSourceMaxValue
                    DbParameter DataSourceExpirationLimitParam = command.CreateParameter(); // @DataSourceExpirationLimit
                    DbParameter DataSourceSourceTypeParam = command.CreateParameter(); // @DataSourceSourceType
                    DbParameter DataSourceStatusParam = command.CreateParameter(); // @DataSourceStatus
                    DbParameter DataSourceLastRunParam = command.CreateParameter(); // @DataSourceLastRun
                    DbParameter DataSourceNextRunParam = command.CreateParameter(); // @DataSourceNextRun
                    DbParameter DataSourceParametersParam = command.CreateParameter(); // @DataSourceParameters
                    DbParameter DataSourceValueMappingsParam = command.CreateParameter(); // @DataSourceValueMappings
                    DbParameter DataSourceValueMinStorageIntervalParam = command.CreateParameter(); // @DataSourceValueMinStorageInterval
                    DbParameter DataSourceValueLastStoredParam = command.CreateParameter(); // @DataSourceValueLastStored
                    DbParameter DataSourceValueStorageLimitTypeParam = command.CreateParameter(); // @DataSourceValueStorageLimitType
                    DbParameter DataSourceValueStorageLimitValueParam = command.CreateParameter(); // @DataSourceValueStorageLimitValue
                    DbParameter DataSourceFailureValueParam = command.CreateParameter(); // @DataSourceFailureValue
                    DbParameter DataSourceEvalMinMaxParam = command.CreateParameter(); // @DataSourceEvalMinMax
                    DbParameter DataSourceMaxDiffBtwTwoReadsParam = command.CreateParameter(); // @DataSourceMaxDiffBtwTwoReads
                    DbParameter DataSourceImpersonateParam = command.CreateParameter(); // @DataSourceImpersonate
                    DbParameter DataSourceImpersonateDomainParam = command.CreateParameter(); // @DataSourceImpersonateDomain
                    DbParameter DataSourceImpersonateUserParam = command.CreateParameter(); // @DataSourceImpersonateUser
                    DbParameter DataSourceImpersonatePassParam = command.CreateParameter(); // @DataSourceImpersonatePass
                    DbParameter DataSourceGraphConfigNameParam = command.CreateParameter(); // @DataSourceGraphConfigName
                    DbParameter DataSourceGraphConfigDescriptionParam = command.CreateParameter(); // @DataSourceGraphConfigDescription
                    DbParameter DataSourceGraphConfigMinValueParam = command.CreateParameter(); // @DataSourceGraphConfigMinValue
                    DbParameter DataSourceGraphConfigMaxValueParam = command.CreateParameter(); // @DataSourceGraphConfigMaxValue
                    DbParameter DataSourceGraphConfigAutoScaleParam = command.CreateParameter(); // @DataSourceGraphConfigAutoScale
                    DbParameter DataSourceGraphConfigLimitTypeParam = command.CreateParameter(); // @DataSourceGraphConfigLimitType
                    DbParameter DataSourceGraphConfigLimitValueParam = command.CreateParameter(); // @DataSourceGraphConfigLimitValue
                    DbParameter DataSourceValueMappingContentParam = command.CreateParameter(); // @DataSourceValueMappingContent

                    DataSourceValueMappingsParam.ParameterName = "@DataSourceValueMappings";
                    DataSourceIDParam.ParameterName = "@DataSourceID";
                    DataSourceNameParam.ParameterName = "@DataSourceName";
                    DataSourceEnabledParam.ParameterName = "@DataSourceEnabled";
                    DataSourceDescriptionParam.ParameterName = "@DataSourceDescription";
                    DataSourceGroupIDParam.ParameterName = "@DataSourceGroupID";
                    DataSourceAddressParam.ParameterName = "@DataSourceAddress";
                    DataSourceTypeNameParam.ParameterName = "@DataSourceTypeName";
                    DataSourceEngineeringUnitParam.ParameterName = "@DataSourceEngineeringUnit";
                    DataSourcePollScheduleValueParam.ParameterName = "@DataSourcePollScheduleValue";
                    DataSourcePollScheduleTypeParam.ParameterName = "@DataSourcePollScheduleType";
                    DataSourcePollScheduleRateParam.ParameterName = "@DataSourcePollScheduleRate";
                    DataSourceMinValueParam.ParameterName = "@DataSourceMinValue";
                    DataSourceMaxValueParam.ParameterName = "@DataSourceMaxValue";
                    DataSourceExpirationLimitParam.ParameterName = "@DataSourceExpirationLimit";
                    DataSourceSourceTypeParam.ParameterName = "@DataSourceSourceType";
                    DataSourceStatusParam.ParameterName = "@DataSourceStatus";
                    DataSourceLastRunParam.ParameterName = "@DataSourceLastRun";
                    DataSourceNextRunParam.ParameterName = "@DataSourceNextRun";
                    DataSourceParametersParam.ParameterName = "@DataSourceParameters";
                    DataSourceValueMinStorageIntervalParam.ParameterName = "@DataSourceValueMinStorageInterval";
                    DataSourceValueLastStoredParam.ParameterName = "@DataSourceValueLastStored";
                    DataSourceValueStorageLimitTypeParam.ParameterName = "@DataSourceValueStorageLimitType";
                    DataSourceValueStorageLimitValueParam.ParameterName = "@DataSourceValueStorageLimitValue";
                    DataSourceFailureValueParam.ParameterName = "@DataSourceFailureValue";
                    DataSourceEvalMinMaxParam.ParameterName = "@DataSourceEvalMinMax";
                    DataSourceMaxDiffBtwTwoReadsParam.ParameterName = "@DataSourceMaxDiffBtwTwoReads";
                    DataSourceImpersonateParam.ParameterName = "@DataSourceImpersonate";
                    DataSourceImpersonateDomainParam.ParameterName = "@DataSourceImpersonateDomain";
                    DataSourceImpersonateUserParam.ParameterName = "@DataSourceImpersonateUser";
                    DataSourceImpersonatePassParam.ParameterName = "@DataSourceImpersonatePass";
                    DataSourceGraphConfigNameParam.ParameterName = "@DataSourceGraphConfigName";
                    DataSourceGraphConfigDescriptionParam.ParameterName = "@DataSourceGraphConfigDescription";
                    DataSourceGraphConfigMinValueParam.ParameterName = "@DataSourceGraphConfigMinValue";
                    DataSourceGraphConfigMaxValueParam.ParameterName = "@DataSourceGraphConfigMaxValue";
                    DataSourceGraphConfigAutoScaleParam.ParameterName = "@DataSourceGraphConfigAutoScale";
                    DataSourceGraphConfigLimitTypeParam.ParameterName = "@DataSourceGraphConfigLimitType";
                    DataSourceGraphConfigLimitValueParam.ParameterName = "@DataSourceGraphConfigLimitValue";
                    DataSourceValueMappingContentParam.ParameterName = "@DataSourceValueMappingContent";

                    // Parameter values below follow the same null rules as Update, so a row saved
                    // through either path binds its shared columns the same way.
                    DataSourceIDParam.Value = dr.DataSourceID;
                    // Enabled is bound as "1" or "0" text here too, so all three save paths write
                    // the same values to that column.
                    DataSourceNameParam.Value = dr.DataSourceName;
                    DataSourceEnabledParam.Value = dr.DataSourceEnabled ? "1" : "0";

                    DataSourceDescriptionParam.Value = !dr.IsDataSourceDescriptionNull()
                                                           ? dr.DataSourceDescription
                                                           : System.DBNull.Value;

                    DataSourceGroupIDParam.Value =
                        dr.IsDataSourceGroupIDNull() ? System.DBNull.Value : (object)dr.DataSourceGroupID;

                    DataSourceAddressParam.Value =
                        !dr.IsDataSourceAddressNull() ? dr.DataSourceAddress : System.DBNull.Value;
                    DataSourceTypeNameParam.Value = dr.DataSourceTypeName;

                    DataSourceEngineeringUnitParam.Value = dr.IsDataSourceEngineeringUnitNull() ? (object)DBNull.Value : dr.DataSourceEngineeringUnit;

                    DataSourcePollScheduleValueParam.Value = !dr.IsDataSourcePollScheduleValueNull()
                                                                 ? dr.DataSourcePollScheduleValue
                                                                 : System.DBNull.Value;
                    DataSourcePollScheduleTypeParam.Value = dr.DataSourcePollScheduleType;

                    DataSourcePollScheduleRateParam.Value = !dr.IsDataSourcePollScheduleRateNull()
                                                                ? dr.DataSourcePollScheduleRate
                                                                : System.DBNull.Value;
                    DataSourceMinValueParam.Value = !dr.IsDataSourceMinValueNull()
                                                        ? dr.DataSourceMinValue
                                                        : System.DBNull.Value;

                    DataSourceMaxValueParam.Value = !dr.IsDataSourceMaxValueNull()
                                                        ? dr.DataSourceMaxValue
                                                        : System.DBNull.Value;

                    DataSourceExpirationLimitParam.Value = !dr.IsDataSourceExpirationLimitNull()
                                                               ? dr.DataSourceExpirationLimit
                                                               : System.DBNull.Value;

                    DataSourceSourceTypeParam.Value = dr.DataSourceSourceType;

                    DataSourceStatusParam.Value = !dr.IsDataSourceStatusNull()
                                                      ? dr.DataSourceStatus
                                                      : System.DBNull.Value;

                    DataSourceLastRunParam.Value = dr.IsDataSourceLastRunNull() ? System.DBNull.Value : (object)dr.DataSourceLastRun;

                    DataSourceNextRunParam.Value = dr.IsDataSourceNextRunNull() ? System.DBNull.Value : (object)dr.DataSourceNextRun;

                    DataSourceValueMappingsParam.Value = !dr.IsDataSourceValueMappingsNull()
                                                             ? dr.DataSourceValueMappings
                                                             : System.DBNull.Value;

                    DataSourceParametersParam.Value = !dr.IsDataSourceParametersNull()
                                                          ? dr.DataSourceParameters
                                                          : System.DBNull.Value;

                    DataSourceValueMinStorageIntervalParam.Value = !dr.IsDataSourceValueMinStorageIntervalNull()
                                                                       ? dr.DataSourceValueMinStorageInterval
                                                                       : System.DBNull.Value;

                    DataSourceValueLastStoredParam.Value = dr.IsDataSourceValueLastStoredNull()
                                                               ? System.DBNull.Value
                                                               : (object)dr.DataSourceValueLastStored;

                    DataSourceValueStorageLimitTypeParam.Value = !dr.IsDataSourceValueStorageLimitTypeNull()
                                                                     ? dr.DataSourceValueStorageLimitType
                                                                     : System.DBNull.Value;
                    DataSourceValueStorageLimitValueParam.Value = !dr.IsDataSourceValueStorageLimitValueNull()
                                                                      ? dr.DataSourceValueStorageLimitValue
                                                                      : System.DBNull.Value;
                    DataSourceFailureValueParam.Value = !dr.IsDataSourceFailureValueNull()
                                                            ? dr.DataSourceFailureValue
                                                            : System.DBNull.Value;
                    // EvalMinMax and Impersonate become false when null, exactly as in Insert and
                    // Update.
                    DataSourceEvalMinMaxParam.Value = !dr.IsDataSourceEvalMinMaxNull() && dr.DataSourceEvalMinMax;
                    DataSourceMaxDiffBtwTwoReadsParam.Value = dr.IsDataSourceMaxDiffBtwTwoReadsNull()
                                                                  ? System.DBNull.Value
                                                                  : (object)dr.DataSourceMaxDiffBtwTwoReads;
                    DataSourceImpersonateParam.Value = !dr.IsDataSourceImpersonateNull() && dr.DataSourceImpersonate;
                    DataSourceImpersonateDomainParam.Value = !dr.IsDataSourceImpersonateDomainNull()
                                                                 ? dr.DataSourceImpersonateDomain
                                                                 : System.DBNull.Value;
                    DataSourceImpersonateUserParam.Value = !dr.IsDataSourceImpersonateUserNull()
                                                               ? dr.DataSourceImpersonateUser
                                                               : System.DBNull.Value;
                    DataSourceImpersonatePassParam.Value = !dr.IsDataSourceImpersonatePassNull()
                                                               ? dr.DataSourceImpersonatePass
                                                               : System.DBNull.Value;
                    DataSourceGraphConfigNameParam.Value = !dr.IsDataSourceGraphConfigNameNull()
                                                               ? dr.DataSourceGraphConfigName
                                                               : System.DBNull.Value;
                    DataSourceGraphConfigDescriptionParam.Value = !dr.IsDataSourceGraphConfigDescriptionNull()
                                                                      ? dr.DataSourceGraphConfigDescription
                                                                      : System.DBNull.Value;
                    DataSourceGraphConfigMinValueParam.Value = dr.IsDataSourceGraphConfigMinValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMinValue;
                    DataSourceGraphConfigMaxValueParam.Value = dr.IsDataSourceGraphConfigMaxValueNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigMaxValue;
                    // As in Update, a null auto-scale binds DBNull here. Insert is the only path
                    // that turns a null into true.
                    DataSourceGraphConfigAutoScaleParam.Value = dr.IsDataSourceGraphConfigAutoScaleNull()
                                                                   ? System.DBNull.Value
                                                                   : (object)dr.DataSourceGraphConfigAutoScale;
                    DataSourceGraphConfigLimitTypeParam.Value = !dr.IsDataSourceGraphConfigLimitTypeNull()
                                                                    ? dr.DataSourceGraphConfigLimitType
                                                                    : System.DBNull.Value;
                    DataSourceGraphConfigLimitValueParam.Value = !dr.IsDataSourceGraphConfigLimitValueNull()
                                                                     ? dr.DataSourceGraphConfigLimitValue
                                                                     : System.DBNull.Value;
                    DataSourceValueMappingContentParam.Value = !dr.IsDataSourceValueMappingContentNull()
                                                                   ? dr.DataSourceValueMappingContent
                                                                   : System.DBNull.Value;

                    command.Parameters.Add(DataSourceIDParam);
                    command.Parameters.Add(DataSourceNameParam);
                    command.Parameters.Add(DataSourceEnabledParam);
                    command.Parameters.Add(DataSourceDescriptionParam);
                    command.Parameters.Add(DataSourceGroupIDParam);
                    command.Parameters.Add(DataSourceAddressParam);
                    command.Parameters.Add(DataSourceTypeNameParam);
                    command.Parameters.Add(DataSourceEngineeringUnitParam);
                    command.Parameters.Add(DataSourcePollScheduleValueParam);
                    command.Parameters.Add(DataSourcePollScheduleTypeParam);
                    command.Parameters.Add(DataSourcePollScheduleRateParam);
                    command.Parameters.Add(DataSourceMinValueParam);
                    command.Parameters.Add(DataSourceMaxValueParam);
                    command.Parameters.Add(DataSourceExpirationLimitParam);
                    command.Parameters.Add(DataSourceSourceTypeParam);
                    command.Parameters.Add(DataSourceStatusParam);
                    command.Parameters.Add(DataSourceLastRunParam);
                    command.Parameters.Add(DataSourceNextRunParam);
                    command.Parameters.Add(DataSourceValueMappingsParam);
                    command.Parameters.Add(DataSourceParametersParam);
                    command.Parameters.Add(DataSourceValueMinStorageIntervalParam);
                    command.Parameters.Add(DataSourceValueLastStoredParam);
                    command.Parameters.Add(DataSourceValueStorageLimitTypeParam);
                    command.Parameters.Add(DataSourceValueStorageLimitValueParam);
                    command.Parameters.Add(DataSourceFailureValueParam);
                    command.Parameters.Add(DataSourceEvalMinMaxParam);
                    command.Parameters.Add(DataSourceMaxDiffBtwTwoReadsParam);
                    command.Parameters.Add(DataSourceImpersonateParam);
                    command.Parameters.Add(DataSourceImpersonateDomainParam);
                    command.Parameters.Add(DataSourceImpersonateUserParam);
                    command.Parameters.Add(DataSourceImpersonatePassParam);
                    command.Parameters.Add(DataSourceGraphConfigNameParam);
                    command.Parameters.Add(DataSourceGraphConfigDescriptionParam);
                    command.Parameters.Add(DataSourceGraphConfigMinValueParam);
                    command.Parameters.Add(DataSourceGraphConfigMaxValueParam);
                    command.Parameters.Add(DataSourceGraphConfigAutoScaleParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitTypeParam);
                    command.Parameters.Add(DataSourceGraphConfigLimitValueParam);
                    command.Parameters.Add(DataSourceValueMappingContentParam);
                    // As in Update, the row count is ignored. Update33 sets no field on the row,
                    // so after it returns the caller's row is unchanged.
                    command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Updates the updated status and dates of supplied DataSource / Tag id.
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="id"></param>
            /// <param name="lastRun"></param>
            /// <param name="nextRun"></param>
            /// <param name="status"></param>
            /// <returns></returns>
            internal static int UpdateRunDatesAndStatus(DbConnection conn, int id, DateTime? lastRun, DateTime? nextRun, string status)
            {
                // Unlike Update and Update33, there is no existence check before this UPDATE; an
                // unknown ID just changes no rows and raises no error.
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // Only status and the two run dates change. All other columns of the row keep
                    // their stored values.
                    command.CommandText =
                         "UPDATE DataSources SET DataSourceStatus=@DataSourceStatus, DataSourceLastRun=@DataSourceLastRun, DataSourceNextRun=@DataSourceNextRun WHERE DataSourceID=@DataSourceID";

                    //@DataSourceStatus
                    //@DataSourceLastRun
                    //@DataSourceNextRun

                    DbParameter DataSourceIDParam = command.CreateParameter();
                    DbParameter DataSourceStatusParam = command.CreateParameter();
                    DbParameter DataSourceLastRunParam = command.CreateParameter();
                    DbParameter DataSourceNextRunParam = command.CreateParameter();

                    DataSourceIDParam.ParameterName = "@DataSourceID";
                    DataSourceStatusParam.ParameterName = "@DataSourceStatus";
                    DataSourceLastRunParam.ParameterName = "@DataSourceLastRun";
                    DataSourceNextRunParam.ParameterName = "@DataSourceNextRun";

                    // The ID is bound only for the WHERE clause; it is not in the SET list, so the
                    // key never changes.
                    DataSourceIDParam.Value = id;
                    // Both a null status and an empty status are stored as NULL, so an empty
                    // string never reaches the table.
                    DataSourceStatusParam.Value = !string.IsNullOrEmpty(status) ? status : System.DBNull.Value;
                    // A null date clears the stored value instead of leaving it unchanged.
                    DataSourceLastRunParam.Value = !lastRun.HasValue ? System.DBNull.Value : (object)lastRun.Value;
                    // For example, lastRun set and nextRun null stores the new last run and clears
                    // the next run in the same statement.
                    DataSourceNextRunParam.Value = !nextRun.HasValue ? System.DBNull.Value : (object)nextRun.Value;

                    command.Parameters.Add(DataSourceIDParam);
                    command.Parameters.Add(DataSourceStatusParam);
                    command.Parameters.Add(DataSourceLastRunParam);
                    command.Parameters.Add(DataSourceNextRunParam);
                    // Returns the number of rows changed. This is 0 when no row has the ID, and
                    // the public wrapper ignores this count.
                    return command.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Updates the last stored date of supplied DataSource / Tag id.
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="dataSourceId"></param>
            /// <param name="dateTimeLastStored"></param>
            /// <returns></returns>
            internal static int UpdateLastStoredDate(DbConnection conn, int dataSourceId, DateTime dateTimeLastStored)
            {
                // Runs on the caller's connection and checks nothing itself; the range check on
                // the ID happens in SaveDataSourceValueLastStoredDate before this is called.
                using (DbCommand command = DataObjectFactory.GetCommand(conn))
                {
                    // Only the last-stored timestamp is written, and the value is never null here
                    // because the parameter is a non-nullable DateTime.
                    command.CommandText =
                        "UPDATE DataSources SET DataSourceValueLastStored=@DataSourceValueLastStored WHERE DataSourceID=@DataSourceID";

                    DbParameter DataSourceIDParam = command.CreateParameter();
                    DbParameter DataSourceValueLastStoredParam = command.CreateParameter();

                    DataSourceIDParam.ParameterName = "@DataSourceID";
                    DataSourceValueLastStoredParam.ParameterName = "@DataSourceValueLastStored";

                    DataSourceIDParam.Value = dataSourceId;
                    // The DateTime is bound without any conversion, so its Kind, local or UTC, is
                    // whatever the caller passed.
                    DataSourceValueLastStoredParam.Value = dateTimeLastStored;

                    command.Parameters.Add(DataSourceIDParam);
                    command.Parameters.Add(DataSourceValueLastStoredParam);

                    // Returns the number of rows affected. This is 0 for an unknown ID.
                    return command.ExecuteNonQuery();
                }
            } 

            /// <summary>
            /// Deletes DataSource / Tag for the supplied ID.
            /// </summary>
            /// <param name="id"></param>
            /// <returns></returns>
            internal static bool DeleteById(int id)
            {
                // Deletion is delegated to the base accessor with the key column and its value
                // given as parallel arrays. The arrays must line up by position.
                const string tableName = "DataSources";
                // One key column and one value: the ID is boxed into an object array so that the
                // inherited delete can accept keys of any type.
                string[] seekColumns = { "DataSourceID" };
                // This three-argument call cannot bind to the one-argument DeleteById it sits in,
                // so it resolves to the inherited overload and does not recurse; its bool result
                // goes back unchanged to DeleteDataSourceById.
                return DeleteById(tableName, seekColumns, new object[] { id });
            }
        }

        #endregion
    }
}
