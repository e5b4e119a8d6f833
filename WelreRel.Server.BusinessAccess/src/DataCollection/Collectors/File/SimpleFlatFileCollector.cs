using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DataSources.FlatFiles;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.File
{
    [Factories.SupportedTypeNames(new[] { "FlatFile_Simple" })]
    public sealed class SimpleFlatFileCollector: AbstractFlatFileCollector
    {
        #region Private members

        private const string DefaultNewLineChars = "\r\n";
        private List<FileData> _collected; 
        private DataSourceValue[] _values; 

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="collectorId">ID of the Collector.</param>
        public SimpleFlatFileCollector(int collectorId) : base(collectorId)
        {
            // Always throws, because this collector cannot work without a DataSource to read its
            // settings from.
            throw new NotSupportedException("This collector needs a DataSource as parameter to the constructor.");
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ds">DataSource to collect from.</param>
        public SimpleFlatFileCollector(DataSource ds): base(ds)
        {
        }

        #region Public methods

        /// <summary>
        /// Collects from source.
        /// </summary>
        public override bool Collect()
        {
            // The type checks in ReadPropertiesFromDataSource run on this typed instance, so the
            // conversion has to happen before the properties are read.
            Source = FlatFileDataSource.GetTypedFlatFileDataSource(Source);

            // Each stage returns false on failure and stops Collect, so nothing is interpreted
            // from a source that is misconfigured or unread.
            var propertiesRead = ReadPropertiesFromDataSource();
            if (!propertiesRead) return false;

            var sourceRead = ReadFromSource();
            if (!sourceRead) return false;

            // InterpretCollectedData always returns true here, so a read that succeeded always
            // reaches the mapping step below.
            var dataInterpreted = InterpretCollectedData();
            // Mapping runs on the array just built by InterpretCollectedData, so _values is never
            // null at this point.
            PerformDataSourceValueMapping(_values);

            return dataInterpreted;
        }

        /// <summary>
        /// Returns the collected values, if any.
        /// </summary>
        public override DataSourceValue[] GetCollectedValues()
        {
            // Callers always get an array, empty before Collect has built any values.
            return _values ?? new DataSourceValue[0];
        }

        #endregion

        #region Private methods

        #region Read properties from DataSource

        #region Properties

        /// <summary>
        /// String(s) acting as item separator between values when getting data from a char separated flat file.
        /// </summary>
        private String[] Separators { get; set; }

        /// <summary>
        /// Index of the row a data value can be found in. If this is set to a value >= 0 it's valid for both single and flat file values.
        /// </summary>
        private Int32 ValueRowIdx { get; set; }
        /// <summary>
        /// Index of the field/item in the row where the data value can be found from. Only supported by sources of type FlatFileType.CharSeparated.
        /// If this is set to a value >= 0 it's valid for acquiring single values from flat files.
        /// </summary>
        private Int32 ValueFieldIdx { get; set; }
        /// <summary>
        /// Position where the data value starts on a row. Only supported by sources of type FlatFileType.PositionBased
        /// </summary>
        private Int32 ValuePosStart { get; set; }
        /// <summary>
        /// The number of chars to read from the row to get the data value. Only supported by sources of type FlatFileType.PositionBased
        /// </summary>
        private Int32 ValueFieldLength { get; set; }

        /// <summary>
        /// Index of the row a date can be found in. If this is set to a value >= 0 it's valid for both single and flat file values. Only asked for if ValueDateSrc == DataSourceValueDateSourceType.InContent
        /// </summary>
        private Int32 ValueDateRowIdx { get; set; }
        /// <summary>
        /// Index of the field/item in the row where the date can be found from. Only supported by sources of type FlatFileType.CharSeparated.
        /// If this is set to a value >= 0 it's valid for acquiring single values from flat files. Only asked for if ValueDateSrc == DataSourceValueDateSourceType.InContent
        /// </summary>
        private Int32 ValueDateFieldIdx { get; set; }
        /// <summary>
        /// Position where the date starts on a row. Only supported by sources of type FlatFileType.PositionBased. Only asked for if ValueDateSrc == DataSourceValueDateSourceType.InContent
        /// </summary>
        private Int32 ValueDatePosStart { get; set; }
        /// <summary>
        /// The number of chars to read from the row to get the date. Only supported by sources of type FlatFileType.PositionBased
        /// </summary>
        private Int32 ValueDateFieldLength { get; set; }

        /// <summary>
        /// Type of the file contents, char separated or position based.
        /// </summary>
        private FlatFileType FileType { get; set; }

        /// <summary>
        /// Where dates should be aquired from.
        /// </summary>
        private DataSourceValueDateSourceType ValueDateSrc { get; set; }

        #endregion

        /// <summary>
        /// Reads configuration parameters from the assigned DataSource.
        /// </summary>
        private bool ReadPropertiesFromDataSource()
        {
            // Any exception thrown by the typed readers, including their own ArgumentExceptions,
            // is logged here and turned into a false return.
            try
            {
                if (Source is CharSeparatedFlatFileDataSource)
                {
                    FileType = FlatFileType.CharSeparated;
                    ReadCharSeparatedPropertiesFromDataSource();
                }
                else if (Source is PositionBasedFlatFileDataSource)
                {
                    FileType = FlatFileType.PositionBased;
                    ReadPositionBasedPropertiesFromDataSource();
                }
                else
                {
                    throw new ArgumentException(String.Format("Invalid type. {0} is not supported.", Source.GetType().Name));
                }
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogError("CollectionFailed", String.Format("Failed to read properties from DataSource object. Exception: {0}", LogHelper.BuildExceptionString(e)));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads configuration parameters from the assigned DataSource. Assumes the DataSource type has been evaluated.
        /// </summary>
        private void ReadCommonPropertiesFromDataSource()
        {
            var flatFileSrc = (FlatFileDataSource)Source;

            ValueRowIdx = flatFileSrc.ValueRowIdx;
            // Int32.MinValue is treated as "not set". -1 is allowed and means every row is read.
            if (ValueRowIdx == Int32.MinValue || ValueRowIdx < -1)
                throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueRowIdx"));

            // Only the flag is copied here. Whether the file is deleted depends on the base
            // collector.
            DeleteSourceDocumentWhenCollected = flatFileSrc.DeleteWhenRead;

            ValueDateSrc = flatFileSrc.ValueDateSrc;
        }

        /// <summary>
        /// Reads configuration parameters from the assigned DataSource. Assumes the DataSource type has been evaluated.
        /// </summary>
        private void ReadCharSeparatedPropertiesFromDataSource()
        {
            ReadCommonPropertiesFromDataSource();

            var charSepSrc = (CharSeparatedFlatFileDataSource)Source;

            Separators = charSepSrc.GetSeparators();
            if (Separators == null || Separators.Length == 0)
                throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource.", "Separator"));

            ValueFieldIdx = charSepSrc.ValueFieldIdx;
            // For field indexes Int32.MaxValue is the "not set" value. -1 means every field in the
            // row becomes a value.
            if (ValueFieldIdx == Int32.MaxValue || ValueFieldIdx < -1)
                throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueFieldIdx"));

            if (ValueDateSrc == DataSourceValueDateSourceType.InContent)
            {
                ValueDateRowIdx = ((FlatFileDataSource) charSepSrc).ValueDateRowIdx;
                if (ValueDateRowIdx == Int32.MinValue || ValueDateRowIdx < -1)
                    throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueDateRowIdx"));

                ValueDateFieldIdx = charSepSrc.ValueDateFieldIdx;
                // Unlike the value field index, -1 is rejected here, so a date read from a char
                // separated row always names one field.
                if (ValueDateFieldIdx == Int32.MaxValue || ValueDateFieldIdx < 0)
                    throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= 0", "ValueDateFieldIdx"));
            }
        }

        /// <summary>
        /// Reads configuration parameters from the assigned DataSource. Assumes the DataSource type has been evaluated.
        /// </summary>
        private void ReadPositionBasedPropertiesFromDataSource()
        {
            ReadCommonPropertiesFromDataSource();

            var posSrc = (PositionBasedFlatFileDataSource)Source;
            
            ValuePosStart = posSrc.ValuePosStart;
            // The start position must be a real offset (>= 0), because it is passed straight to
            // Substring.
            if (ValuePosStart == Int32.MaxValue || ValuePosStart < 0)
                throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= 0", "ValuePosStart"));

            ValueFieldLength = posSrc.ValueFieldLength;
            if (ValueFieldLength == Int32.MaxValue || ValueFieldLength < -1)
                throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueFieldLength"));

            if (ValueDateSrc == DataSourceValueDateSourceType.InContent)
            {
                ValueDateRowIdx = ((FlatFileDataSource)posSrc).ValueDateRowIdx;
                if (ValueDateRowIdx == Int32.MinValue || ValueDateRowIdx < -1)
                    throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueDateRowIdx"));

                ValueDatePosStart = posSrc.ValueDatePosStart;
                if (ValueDatePosStart == Int32.MaxValue || ValueDatePosStart < 0)
                    throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= 0", "ValueDatePosStart"));

                ValueDateFieldLength = posSrc.ValueDateFieldLength;
                if (ValueDateFieldLength == Int32.MaxValue || ValueDateFieldLength < -1)
                    throw new ArgumentException(String.Format("Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1", "ValueDateFieldLength"));
            }
        }
        #endregion

        /// <summary>
        /// Reads the source content and puts it in the _collected member variable.
        /// </summary>
        private bool ReadFromSource()
        {
            CollectorStatus status;
            Int32 fileCount;
            List<Uri> uris;

            // Impersonation covers only the file read. Parsing later runs under the process's own
            // identity.
            if (Source.Impersonation != null && Source.Impersonation.Enabled)
            {
                ImpersonationConfiguration ic = Source.Impersonation;
                using (var im = new Impersonator(ic.User, ic.Domain, ic.Password))
                {
                    _collected = GetDataFromSource(1, out status, out fileCount, out uris);
                }
            }
            else
            {
                _collected = GetDataFromSource(1, out status, out fileCount, out uris);
            }

            // Succeeds only when at least one file was read and the status is ExecutedFully. A
            // partly executed read yields false, and Collect stops before interpreting anything.
            return (_collected != null && _collected.Count > 0) && status == CollectorStatus.ExecutedFully;
        }

        /// <summary>
        /// Interprets the file and data content being in the _collected member variable into DataSourceValues.
        /// </summary>
        private bool InterpretCollectedData()
        {
            // The capacity is only a hint; each file can add any number of values.
            var result = new List<DataSourceValue>(_collected.Count * 2);
            foreach (var cFile in _collected)
            {
                result.AddRange(InterpretCollectedData(cFile));
            }

            _values = result.ToArray();

            return true;
        }

        /// <summary>
        /// Interprets the data and file content in the data parameter into DataSourceValues.
        /// </summary>
        private IEnumerable<DataSourceValue> InterpretCollectedData(FileData data)
        {
            var values = new List<DataSourceValue>();
            var tmpValues = new List<DataSourceValue>();
            // Rows are split only on "\r\n". A file with bare "\n" line ends comes through as one
            // row, and a trailing "\r\n" leaves an empty last element, e.g. "a\r\nb\r\n" gives
            // ["a", "b", ""].
            var rows = data.Content.Split(new[] { DefaultNewLineChars }, StringSplitOptions.None);
            // A row index of 99999 takes the whole-file path. When the date comes from the file
            // content, both row indexes must be 99999. Otherwise only the value row index needs to
            // be 99999.
            if (((ValueDateRowIdx == Constants.DEFINITION__COLLECT_LAST_ROW_IDX && ValueRowIdx == Constants.DEFINITION__COLLECT_LAST_ROW_IDX) 
                 && ValueDateSrc == DataSourceValueDateSourceType.InContent)
                || (ValueRowIdx == Constants.DEFINITION__COLLECT_LAST_ROW_IDX && ValueDateSrc != DataSourceValueDateSourceType.InContent))
            {
                //Decoding the whole file as one row
                if (rows.Length > 0)
                {
                    //Last row might just be empty, try to use row before if that's the case
                    var rowContent = rows[rows.Length - 1];
                    // Falls back one row only. If the last two elements are both empty, the empty
                    // row is still used.
                    if (String.IsNullOrEmpty(rowContent) && rows.Length > 1)
                        rowContent = rows[rows.Length - 2];

                    // The row index passed on is 99999, so the per-row methods match it against
                    // ValueRowIdx and ValueDateRowIdx just as in the row-by-row path.
                    var tmpDsvs = GetDataSourceValuesFromItemRow(data, rowContent, Constants.DEFINITION__COLLECT_LAST_ROW_IDX);
                    //If data collected from source, work with it
                    if (tmpDsvs != null && tmpDsvs.Length > 0)
                        tmpValues.AddRange(tmpDsvs);

                    //Set the collected values as the only DataSourceValue to have in result list.
                    values = tmpValues;
                }
            }
            else
            {
                //Decoding by rows
                for (var i = 0; i < rows.Length; i++)
                {
                    // A row is read if it holds the value, or if it holds the date when the date
                    // comes from the content. -1 in either index selects every row.
                    if (i == ValueRowIdx || ValueRowIdx == -1 ||
                        (ValueDateSrc == DataSourceValueDateSourceType.InContent && (i == ValueDateRowIdx || ValueDateRowIdx == -1)))
                    {
                        var tmpDsvs = GetDataSourceValuesFromItemRow(data, rows[i], i);
                        //If data collected from source, work with it
                        if (tmpDsvs != null && tmpDsvs.Length > 0)
                            tmpValues.AddRange(tmpDsvs);
                    }
                }

                // When the value and the date come from different rows, they arrive as separate
                // entries and have to be paired. When they share a row, the per-row method has
                // already combined them.
                if (ValueDateSrc == DataSourceValueDateSourceType.InContent
                    && ValueDateRowIdx != ValueRowIdx)
                    values = MergeValues(ref tmpValues);
                else 
                    values = tmpValues;
            }
            
            return values;
        }

        // Splits the list by shape. Entries with a value and a real timestamp are kept as they
        // are. Entries with a value but Timestamp MinValue need a date. Entries with a null value
        // but a timestamp are dates. Pairing only happens for exactly one of each. Example: one
        // value "42" at MinValue plus one date 10:00 gives "42" stamped 10:00. Two values and two
        // dates are logged and dropped.
        private List<DataSourceValue> MergeValues(ref List<DataSourceValue> list)
        {
            var results = new List<DataSourceValue>(list.Count);

            // These entries already carry their own timestamp, so they pass through whatever
            // happens to the unpaired ones.
            results.AddRange(list.Where(v => v.Value != null && !v.Timestamp.Equals(DateTime.MinValue)));
            var values = list.Where(v => v.Value != null && v.Timestamp.Equals(DateTime.MinValue)).ToArray();
            var dates = list.Where(v => v.Value == null && !v.Timestamp.Equals(DateTime.MinValue)).ToArray();
            // Unequal counts drop every unpaired value and date. Only the error log records it.
            if (dates.Length != values.Length)
            {
                LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Mismatch in length. Different number of values and dates in file collected from DataSource with id {0}, name {1}. {2} values and {3} dates. Combination not supported.",
                        Source.ID, Source.Name ?? "N/A", values.Length, dates.Length));
            }
            else
            {
                if (dates.Length > 1)
                {
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Failed to collect value data from DataSource with id {0}, name {1}. Multiple values and dates in a combination not supported.",
                        Source.ID, Source.Name ?? "N/A"));
                }
                else if (dates.Length == 1)
                {
                    // The expiry is taken from the date entry as well, so it counts from the
                    // file's date rather than from the collection time.
                    values[0].Timestamp = dates[0].Timestamp;
                    values[0].Expires = dates[0].Expires;
                    results.Add(values[0]);
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the value and timestamp from a row and returns it as an DataSourceValue.
        /// </summary>
        /// <param name="data">Information about the file."/></param>
        /// <param name="rowContent">Content of the row to get the value from.</param>
        /// <param name="rowIdx">Index of the current row.</param>
        private DataSourceValue[] GetDataSourceValuesFromItemRow(FileData data, string rowContent, int rowIdx)
        {
            switch (FileType)
            {
                case FlatFileType.CharSeparated:
                    return GetCharSeparatedDataSourceValueFromItemRow(data, rowContent, rowIdx);
                case FlatFileType.PositionBased:
                    return GetPositionBasedDataSourceValueFromItemRow(data, rowContent, rowIdx);
                default:
                    throw new NotImplementedException(String.Format("Not implemented flat file of type {0}.", FileType.ToString()));
            }
        }

        // Trims the value, then cuts it at the first character that is not a digit, '.', ',', '+'
        // or '-', e.g. "12.5 kg" becomes "12.5". If the first character is already invalid ("kg
        // 12"), only the trim is applied. With no invalid character and a ',' after a '.', the
        // text from the comma on is dropped, e.g. "1.234,5" becomes "1.234". Values of one
        // character are only trimmed.
        private String GetCleanedValue(String value)
        {
            if (String.IsNullOrEmpty(value)) return value;

            value = value.Trim();
            if (value.Length > 1)
            {
                // Date and time strings would otherwise be cut at their first separator, so they
                // are returned whole after trimming.
                if (ExceptedFromCleaning(value)) return value;

                var containsInvalidChar = false;
                var searchKeep = 0;
                for (var i = 0; i < value.Length; i++)
                {
                    var ch = value[i];
                    // Char.IsNumber also accepts non-ASCII numeric characters, so those are kept
                    // as well.
                    if ((Char.IsNumber(ch) || ch == '.' || ch == ',' || ch == '+' || ch == '-'))
                        continue;

                    containsInvalidChar = true;
                    searchKeep = i;
                    break;
                }
                if (containsInvalidChar && searchKeep > 0)
                {
                    value = value.Substring(0, searchKeep);
                }
                else if (!containsInvalidChar && value.Contains(".") && value.Contains(",")
                    && value.IndexOf(",", StringComparison.Ordinal) > value.IndexOf(".", StringComparison.Ordinal))
                {
                    value = value.Substring(0, value.IndexOf(",", StringComparison.Ordinal));
                }
                return value;
            }


            return value;
        }

        /// <summary>
        /// Gets the value and timestamp from a row and returns it as an DataSourceValue.
        /// </summary>
        /// <param name="fd">Information about the file."/></param>
        /// <param name="rowContent">Content of the row to get the value from.</param>
        /// <param name="rowIdx">Index of the current row.</param>
        /// <returns>The result, if any. Null if not.</returns>
        private DataSourceValue[] GetCharSeparatedDataSourceValueFromItemRow(FileData fd, string rowContent, int rowIdx)
        {
            var values = new List<DataSourceValue>();

            DataSourceValue dsv = null;
            // StringSplitOptions.None keeps empty fields, so field indexes match the column
            // positions even when some columns are empty.
            String[] items = rowContent.Split(Separators, StringSplitOptions.None);

            //No data in row
            if (items.Length == 0 || (items.Length == 1 && String.IsNullOrEmpty(items[0])))
                return new DataSourceValue[0];

            //Get current value
            if (rowIdx == ValueRowIdx || ValueRowIdx == -1)
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection",
                        String.Format("Collecting value data from row {0} for DataSource with id {1}, name {2}", rowIdx,
                            Source.ID, Source.Name ?? "N/A"));
                }

                try
                {
                    // With -1, every non-empty field becomes its own value. Expiry counts from now
                    // whatever the date source is.
                    if (ValueFieldIdx == -1)
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            if (items[i].Length <= 0) continue;
                            dsv = new DataSourceValue {
                                                DataSourceID = Source.ID,
                                                DebugInfo = String.Format("Collected from row {0}, idx {1}.", rowIdx, i),
                                                Expires = Source.ExpirationLimit.RepresentsMaxValue() ? (DateTime.MaxValue) : (DateTime.Now.Add(Source.ExpirationLimit)),
                                                LocalTimestamp = DateTime.Now,
                                                Value = items[i],
                                                RawValue = items[i]
                                            };

                            switch (ValueDateSrc)
                            {
                                case DataSourceValueDateSourceType.FileCreated:
                                    dsv.Timestamp = fd.Created;
                                    break;
                                case DataSourceValueDateSourceType.FileModified:
                                    dsv.Timestamp = fd.Modified;
                                    break;
                                case DataSourceValueDateSourceType.FileRead:
                                    dsv.Timestamp = DateTime.Now;
                                    break;
                                default:
                                    //date is gonna be taken from row
                                    if (ValueRowIdx == -1)
                                    {
                                        throw new ConfigurationException(String.Format("The DataSource with id {0}, name {1} has an invalid configuration. Value date must not be set to be found in content when ValueFieldIdx and ValueRowIdx are both -1.", Source.ID, Source.Name ?? "N/A"));
                                    }
                                    // MinValue marks the value as waiting for a date, which is how
                                    // MergeValues recognises it.
                                    dsv.Timestamp = DateTime.MinValue;
                                    break;
                            }

                            values.Add(dsv);
                        }
                    }
                    else
                    {
                        if (items.Length > 0)
                        {
                            // An index past the last field throws IndexOutOfRangeException. It is
                            // caught below and the row gives no value.
                            var value = items[ValueFieldIdx];
                            dsv = new DataSourceValue { DataSourceID = Source.ID, DebugInfo = String.Format("Collected from row {0}, idx {1}.", rowIdx, ValueFieldIdx), LocalTimestamp = DateTime.Now };
                            // Cleaning only applies when min/max evaluation is on. RawValue always
                            // keeps the uncleaned text.
                            if (Source != null && Source.EvaluateMinMaxValues)
                                dsv.Value = GetCleanedValue(value);
                            else
                                dsv.Value = value;
                            dsv.RawValue = value;
                            switch (ValueDateSrc)
                            {
                                case DataSourceValueDateSourceType.FileCreated:
                                    dsv.Timestamp = fd.Created;
                                    // For file dates, expiry counts from the file's timestamp, not
                                    // from when collection ran.
                                    dsv.Expires = Source.ExpirationLimit.RepresentsMaxValue() ? (DateTime.MaxValue) : (fd.Created.Add(Source.ExpirationLimit));
                                    break;
                                case DataSourceValueDateSourceType.FileModified:
                                    dsv.Timestamp = fd.Modified;
                                    dsv.Expires = Source.ExpirationLimit.RepresentsMaxValue() ? (DateTime.MaxValue) : (fd.Modified.Add(Source.ExpirationLimit));
                                    break;
                                case DataSourceValueDateSourceType.FileRead:
                                    dsv.Timestamp = DateTime.Now;
                                    dsv.Expires = Source.ExpirationLimit.RepresentsMaxValue() ? (DateTime.MaxValue) : (DateTime.Now.Add(Source.ExpirationLimit));
                                    break;
                                default:
                                    // Both timestamp and expiry stay MinValue until a date is
                                    // found, either later in this row or by MergeValues.
                                    dsv.Timestamp = DateTime.MinValue;
                                    dsv.Expires = DateTime.MinValue;
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Failed to collect data from row {0} for DataSource with id {1}, name {2}. Exception: {3}",
                        rowIdx, Source.ID, Source.Name ?? "N/A", LogHelper.BuildExceptionString(e)));
                }
            }

            //Get date
            if (((ValueDateSrc == DataSourceValueDateSourceType.InContent && rowIdx == ValueDateRowIdx) || ValueDateRowIdx == -1))
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection",
                        String.Format("Collecting value date data from row {0} for DataSource with id {1}, name {2}", rowIdx,
                            Source.ID, Source.Name ?? "N/A"));
                }

                try
                {
                    if (ValueDateFieldIdx == -1)
                    {
                        foreach (var item in items)
                        {
                            // DateTime.Parse uses the current culture and throws on any field that
                            // is not a date. The catch below then stops the loop, and dates parsed
                            // before the failing field are kept.
                            var dt = DateTime.Parse(item);
                            dsv = new DataSourceValue
                            {
                                Timestamp = dt,
                                LocalTimestamp = DateTime.Now,
                                DataSourceID = Source.ID,
                                Expires = (Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dt.Add(Source.ExpirationLimit)),
                                Value = null,
                                RawValue = null
                            };
                            values.Add(dsv);
                        }
                    }
                    else
                    {
                        var dt = DateTime.Parse(items[ValueDateFieldIdx]);
                        // A date string shorter than 15 characters, or a date later than now, is
                        // moved back one day. Example: a 10-character date-only string dated the
                        // 5th is stored as the 4th.
                        if (items[ValueDateFieldIdx].Length < 15 || dt.CompareTo(DateTime.Now) > 0)
                        {
                            //A short date or a date in the future is moved back one day
                            dt = dt.AddDays(-1);
                        }

                        // When this row also produced the value, the date is written onto that
                        // entry. Otherwise a date-only entry with a null Value is added for
                        // MergeValues to pair.
                        if (dsv == null)
                        {
                            dsv = new DataSourceValue
                            {
                                Timestamp = dt,
                                LocalTimestamp = DateTime.Now,
                                DataSourceID = Source.ID,
                                Expires = (Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dt.Add(Source.ExpirationLimit)),
                                Value = null,
                                RawValue = null
                            };
                            values.Add(dsv);
                        }
                        else
                        {
                            dsv.Timestamp = dt;
                            dsv.Expires = (Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dt.Add(Source.ExpirationLimit));
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Failed to collect data from row {0} for DataSource with id {1}, name {2}. Exception: {3}",
                        rowIdx, Source.ID, Source.Name ?? "N/A", LogHelper.BuildExceptionString(e)));
                }
            }

            // The list is returned when it has entries. A lone dsv that was never added to the
            // list is returned on its own.
            if (values.Count > 0) return values.ToArray();
            if (dsv == null) return new DataSourceValue[0];
            else return new[] { dsv };
        }

        private DataSourceValue[] GetPositionBasedDataSourceValueFromItemRow(FileData fd, string rowOrig, int rowIdx)
        {
            DataSourceValue dsv = null;

            //Get current value
            if (rowIdx == ValueRowIdx || ValueRowIdx == -1)
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection",
                        String.Format("Collecting value data from row {0} for DataSource with id {1}, name {2}", rowIdx,
                            Source.ID, Source.Name ?? "N/A"));
                }

                try
                {
                    // Substring throws if the row is shorter than start plus length. The exception
                    // is logged and the row gives no value. A length of -1 reads to the end of
                    // the row.
                    var value = ValueFieldLength == -1 ? rowOrig.Substring(ValuePosStart) : rowOrig.Substring(ValuePosStart, ValueFieldLength);

                    dsv = new DataSourceValue {
                                    DataSourceID = Source.ID,
                                    DebugInfo = String.Format("Collected from row {0}", rowIdx),
                                    Expires = Source.ExpirationLimit.RepresentsMaxValue() ? (DateTime.MaxValue) : (DateTime.Now.Add(Source.ExpirationLimit)),
                                    LocalTimestamp = DateTime.Now,
                                    Value = value,
                                    RawValue = value
                                };

                    switch (ValueDateSrc)
                    {
                        case DataSourceValueDateSourceType.FileCreated:
                            dsv.Timestamp = fd.Created;
                            break;
                        case DataSourceValueDateSourceType.FileModified:
                            dsv.Timestamp = fd.Modified;
                            break;
                        case DataSourceValueDateSourceType.FileRead:
                            dsv.Timestamp = DateTime.Now;
                            break;
                        default:
                            // MinValue marks the value as needing a date from the content.
                            dsv.Timestamp = DateTime.MinValue;
                            break;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Failed to collect data from row {0} for DataSource with id {1}, name {2}. Exception: {3}",
                        rowIdx, Source.ID, Source.Name ?? "N/A", LogHelper.BuildExceptionString(e)));
                }

            }
            //Get date
            if (((ValueDateSrc == DataSourceValueDateSourceType.InContent && rowIdx == ValueDateRowIdx) || ValueDateRowIdx == -1))
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("BusinessAccessDataCollection - Collection",
                        String.Format("Collecting value date data from row {0} for DataSource with id {1}, name {2}", rowIdx,
                            Source.ID, Source.Name ?? "N/A"));

                }

                try
                {
                    // A row too short for the date field throws and is logged. Any value already
                    // read from this row is still returned, keeping its MinValue timestamp.
                    var value = ValueDateFieldLength == -1 ? rowOrig.Substring(ValueDatePosStart) : rowOrig.Substring(ValueDatePosStart, ValueDateFieldLength);

                    var dt = DateTime.Parse(value);
                    if (dsv == null)
                    {
                        dsv = new DataSourceValue
                        {
                            Timestamp = dt,
                            LocalTimestamp = DateTime.Now,
                            DataSourceID = Source.ID,
                            Expires = (Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dt.Add(Source.ExpirationLimit)),
                            Value = null,
                            RawValue = null
                        };
                    }
                    else
                    {
                        // Only the timestamp is replaced here. The expiry stays as computed from
                        // the collection time when the value was read.
                        dsv.Timestamp = dt;
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection",
                        String.Format("Failed to collect data from row {0} for DataSource with id {1}, name {2}. Exception: {3}",
                        rowIdx, Source.ID, Source.Name ?? "N/A", LogHelper.BuildExceptionString(e)));
                }
            }

            // At most one value per row for position based files.
            return dsv == null ? new DataSourceValue[0] : new[] { dsv };
        }

        private bool ExceptedFromCleaning(String value)
        {
            // Only ever called with a trimmed value at least two characters long from
            // GetCleanedValue, so the null check never fires there.
            if (value == null) throw new ArgumentNullException("value");

            // A value that passes as a date, time or date-time is returned uncut.
            return value.IsValidAsDateTimeValue() || value.IsValidAsDateValue() || value.IsValidAsTimeValue();
        }

        #endregion
    }
}
