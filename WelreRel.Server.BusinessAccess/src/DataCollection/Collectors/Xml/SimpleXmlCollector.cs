/*
 * Turns XML documents of a standard XML data source into DataSourceValue objects, finding values
 * either by element tag name or by XPath. Collect runs the steps in order: it re-types Source,
 * copies and checks the locator settings into private properties, fetches documents through the
 * base GetDataFromSource into _collected, and turns each document into values with timestamps and
 * expiry times. The results go to PerformDataSourceValueMapping and are kept in _values for
 * GetCollectedValues. Each raw text is also cleaned down to a leading numeric part unless it reads
 * as a date or time.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Xml.XPath;
using System.Collections.Generic;

using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities;

using BusinessAccessFactories = WelreRel.Server.BusinessAccess.DataCollection.Factories;
using XmlEntities = WelreRel.Common.Entities.DataSources.Xml;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml
{
	/// <summary>
	/// Tags the collector with the supported type name "XmlFile_Simple".
	/// </summary>
	[BusinessAccessFactories.SupportedTypeNames("XmlFile_Simple")]
	public sealed class SimpleXmlCollector :
		AbstractXmlCollector
	{
		/// <summary>
		/// Holds the documents fetched by ReadFromSource until InterpretCollectedData reads them;
		/// it is null before the first fetch.
		/// </summary>
		private List<AbstractXmlCollector.XmlData> _collected;
		/// <summary>
		/// Stays null until InterpretCollectedData runs, and GetCollectedValues returns an empty
		/// array in its place.
		/// </summary>
		private DataSourceValue[] _values;

		#region Interpreted properties
		/// <summary>
		/// -1 takes every non-null occurrence of the tag; n &gt;= 0 takes only the zero-based nth
		/// non-null occurrence, counted across all tables of one document.
		/// </summary>
		private int ValueIdx { get; set; }
		private int ValueDateIdx { get; set; }
		private string ValueAttributeName { get; set; }
		private string ValueDateAttributeName { get; set; }
		private string ValueTagName { get; set; }
		private string ValueDateTagName { get; set; }
		private XmlEntities.XmlDataLocatorType ValueLocatorType { get; set; }
		private XmlEntities.XmlDataLocatorType ValueDateLocatorType { get; set; }
		private string ValueDateXPath { get; set; }
		private string ValueXPath { get; set; }
		/// <summary>
		/// Chooses whether Timestamp and Expires come from the file's created, modified or read
		/// time, or from the document content.
		/// </summary>
		private DataSourceValueDateSourceType ValueDateSrc { get; set; }
		#endregion

		public SimpleXmlCollector(
			int collectorId
			) : base(collectorId)
		{
			// The base constructor still runs with the id before this throws, so no instance can
			// be built from an id alone.
			throw new NotSupportedException(
				"This collector needs a DataSource as parameter to the constructor."
			);
		}

		public SimpleXmlCollector(
			DataSource ds
			) : base(ds)
		{
		}

		#region Collector implementation

		public override bool Collect()
		{
			// Source is replaced by its typed form first, so the StandardXmlDataSource check and
			// the XmlDataSource cast in the property readers see the concrete subtype.
			Source = XmlEntities.XmlDataSource.GetTypedXmlDataSource(Source);

			bool success = ReadPropertiesFromDataSource();
			if (!success)
				return false;

			// A false result returns before _values is assigned, so GetCollectedValues returns
			// whatever an earlier Collect stored, or an empty array.
			success = ReadFromSource();
			if (!success)
				return false;

			success = InterpretCollectedData();
			// InterpretCollectedData always returns true, so once reading succeeds, mapping runs
			// and Collect reports success even when no value was found.
			PerformDataSourceValueMapping(_values);

			return success;
		}

		public override DataSourceValue[] GetCollectedValues()
		{
			return _values ?? new DataSourceValue[] { };
		}
		#endregion

		/// <summary>
		/// Only StandardXmlDataSource is accepted; any exception from the type check or validation
		/// is logged and turned into false rather than passed up.
		/// </summary>
		private bool ReadPropertiesFromDataSource()
		{
			try
			{
				if (Source is XmlEntities.StandardXmlDataSource)
					ReadPropertiesFromDataSource_Standard();
				else
				{
					throw new ArgumentException(
						String.Format(
							"Invalid type. {0} is not supported.",
							Source.GetType().Name
						)
					);
				}
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogError(
					"CollectionFailed",
					String.Format(
						"Failed to read properties from DataSource object. Exception: {0}",
						LogHelper.BuildExceptionString(ex)
					)
				);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Validation depends on the locator type: TagName needs ValueIdx &gt;= -1, with
		/// int.MinValue read as missing, while XPath needs a non-empty ValueXPath and, for
		/// in-content dates, a non-empty ValueDateXPath. ValueDateTagName is not checked here; a
		/// missing one is met later with a warning and MinValue dates.
		/// </summary>
		private void ReadPropertiesFromDataSource_Common()
		{
			XmlEntities.XmlDataSource xmlSrc =
				Source as XmlEntities.XmlDataSource;

			ValueIdx = xmlSrc.ValueIdx;
			ValueLocatorType = xmlSrc.ValueLocatorType;
			ValueDateSrc = xmlSrc.ValueDateSrc;
			ValueDateTagName = xmlSrc.ValueDateTagName;
			ValueDateXPath = xmlSrc.ValueDateXPath;
			ValueTagName = xmlSrc.ValueTagName;
			ValueXPath = xmlSrc.ValueXPath;

			if (ValueLocatorType == XmlEntities.XmlDataLocatorType.TagName)
			{
				if (ValueIdx == int.MinValue || ValueIdx < -1)
					throw new ArgumentException(
						String.Format(
							"Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1",
							"ValueIdx"
						)
					);

				if (ValueDateSrc == DataSourceValueDateSourceType.InContent &&
					(ValueDateIdx == int.MinValue || ValueDateIdx < -1))
					throw new ArgumentException(
						String.Format(
							"Missing or invalid parameter ({0}) for DataSource. Valid values are >= -1",
							"ValueDateIdx"
						)
					);
			}
			else if (ValueLocatorType == XmlEntities.XmlDataLocatorType.XPath)
			{
				if (String.IsNullOrEmpty(ValueXPath))
					throw new ArgumentException(
						String.Format(
							"Missing or invalid xpath for DataSource. Valid values are xpath values."
						)
					);

				if (ValueDateSrc == DataSourceValueDateSourceType.InContent &&
					String.IsNullOrEmpty(ValueDateXPath))
					throw new ArgumentException(
						String.Format(
							"Missing or invalid xpath for value date for DataSource. " +
							"Valid values are xpath values."
						)
					);
			}
			else
			{
				// Any locator type other than TagName or XPath ends validation with an exception,
				// which ReadPropertiesFromDataSource logs.
				throw new NotSupportedException(
					String.Format(
						"ValueLocatorType {0} is not supported.",
						ValueLocatorType
					)
				);
			}

			// Set only after all checks pass, so a rejected source leaves the earlier setting in
			// place.
			DeleteSourceDocumentWhenCollected = xmlSrc.DeleteWhenRead;
		}

		private void ReadPropertiesFromDataSource_Standard()
		{
			ReadPropertiesFromDataSource_Common();
		}

		private bool ReadFromSource()
		{
			CollectorStatus cs;
			int documentsCollected;
			List<Uri> urisCollected;

			_collected = GetDataFromSource(1, out cs, out documentsCollected, out urisCollected);

			// Success needs at least one document and the status ExecutedFully, so a partly
			// executed fetch counts as failure even if it returned data.
			return _collected != null && _collected.Count > 0 &&
				cs == CollectorStatus.ExecutedFully;
		}

		private bool InterpretCollectedData()
		{
			// The capacity of two values per document is only a starting size; the list grows as
			// needed.
			List<DataSourceValue> dsvs = new List<DataSourceValue>(_collected.Count * 2);
			for (int i = 0; i < _collected.Count; i++)
			{
				dsvs.AddRange(InterpretCollectedData(_collected[i]));
			}

			_values = dsvs.ToArray();
			return true;
		}

		private IEnumerable<DataSourceValue> InterpretCollectedData(XmlData data)
		{
			List<DataSourceValue> dsvs;
			DataSet ds = null;

			// In TagName mode, the document's InnerXml is re-read into a DataSet; XPath mode
			// leaves ds null and later parses data.File.Content instead.
			using (StringReader sr = new StringReader(data.Document.InnerXml))
			using (XmlReader r = XmlReader.Create(sr))
			{
				if (ValueLocatorType != XmlEntities.XmlDataLocatorType.XPath)
				{
					ds = new DataSet("Collected");
					// ReadXml infers tables from repeating elements and columns from their simple
					// child elements, so a tag name becomes a column name that the tag lookup
					// searches for.
					ds.ReadXml(r);
				}

				dsvs = GetDataSourceValuesFromDataSet(data, ds);
			}

			return dsvs;
		}

		private List<DataSourceValue> GetDataSourceValuesFromDataSet(XmlData data, DataSet ds)
		{
			if (ValueLocatorType == XmlEntities.XmlDataLocatorType.XPath)
				return GetDataSourceValuesFromDataSetByXPath(data);
			else if (ValueLocatorType == XmlEntities.XmlDataLocatorType.TagName)
				return GetDataSourceValuesFromDataSetByTagAndValue(data, ds);

			else throw new NotSupportedException(
					String.Format(
						"ValueLocatorType {0} is not supported.",
						ValueLocatorType
					)
				);
		}

		/// <summary>
		/// DataRow variant. For file-based sources the time is taken from the file or the clock,
		/// and Expires is that time plus ExpirationLimit, or DateTime.MaxValue when the limit
		/// represents its maximum. Example: created 10:00 with a 2-hour limit gives Expires 12:00.
		/// </summary>
		private void SetDataSourceValueDate(
			XmlData d,
			DataSourceValue dsv,
			DataRow dr
		)
		{
			switch (ValueDateSrc)
			{
				case DataSourceValueDateSourceType.FileCreated:
					dsv.Timestamp = d.File.Created;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						d.File.Created.Add(Source.ExpirationLimit);
					break;

				case DataSourceValueDateSourceType.FileModified:
					dsv.Timestamp = d.File.Modified;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						d.File.Modified.Add(Source.ExpirationLimit);
					break;

				case DataSourceValueDateSourceType.FileRead:
					dsv.Timestamp = DateTime.Now;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						DateTime.Now.Add(Source.ExpirationLimit);
					break;

				// A missing tag name, missing column or null cell each give MinValue for both
				// dates plus a warning. Otherwise the cell text is read with DateTime.Parse in the
				// current culture, and a parse error propagates to the caller's catch.
				case DataSourceValueDateSourceType.InContent:
					if (String.IsNullOrEmpty(ValueDateTagName) &&
						ValueLocatorType == XmlEntities.XmlDataLocatorType.TagName)
					{
						dsv.Timestamp = DateTime.MinValue;
						dsv.Expires = DateTime.MinValue;

						LogHelper.Logger.LogWarning(
							"BusinessAccessDataCollection - Collection",
							String.Format(
								"Value date is expected to be found in content, but no tag " +
								"name is specified for datasource with id {0}, name {1}.",
								Source.ID,
								Source.Name ?? "N/A"
							)
						);
					}
					else if (!String.IsNullOrEmpty(ValueDateTagName) &&
						ValueLocatorType == XmlEntities.XmlDataLocatorType.TagName)
					{
						// The column is looked up on the row's own table, so the date must sit in
						// the same element as the value to be found.
						if (dr.Table.Columns.Contains(ValueDateTagName) == false)
						{
							dsv.Timestamp = DateTime.MinValue;
							dsv.Expires = DateTime.MinValue;

							LogHelper.Logger.LogWarning(
								"BusinessAccessDataCollection - Collection",
								String.Format(
									"Missing date tag in data for datasource with id {0}, name {1}.",
									Source.ID,
									Source.Name ?? "N/A"
								)
							);

							break;
						}

						if (dr.IsNull(ValueDateTagName))
						{
							dsv.Timestamp = DateTime.MinValue;
							dsv.Expires = DateTime.MinValue;
							LogHelper.Logger.LogWarning(
								"BusinessAccessDataCollection - Collection",
								String.Format(
									"Date is null or empty for datasource with id {0}, name {1}.",
									Source.ID,
									Source.Name ?? "N/A"
								)
							);
							break;
						}

						dsv.Timestamp =
							DateTime.Parse(dr[ValueDateTagName].ToString());
						dsv.Expires =
							Source.ExpirationLimit.RepresentsMaxValue() ?
							DateTime.MaxValue :
							dsv.Timestamp.Add(Source.ExpirationLimit);
					}

					// With a non-TagName locator, neither branch runs and dsv keeps the Timestamp
					// and Expires it was created with.
					break;

				default:
					dsv.Timestamp = DateTime.MinValue;
					dsv.Expires = DateTime.MinValue;
					break;
			}
		}

		/// <summary>
		/// XPath variant. The date expression is evaluated against the document's root navigator,
		/// not the value node, so every value in one document gets the date of the first match.
		/// </summary>
		private void SetDataSourceValueDate(
			XmlData d,
			DataSourceValue dsv,
			XPathNavigator nav
		)
		{
			string xpath;
			XPathNodeIterator xpnit;

			switch (ValueDateSrc)
			{
				case DataSourceValueDateSourceType.FileCreated:
					dsv.Timestamp = d.File.Created;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						d.File.Created.Add(Source.ExpirationLimit);
					break;

				case DataSourceValueDateSourceType.FileModified:
					dsv.Timestamp = d.File.Modified;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						d.File.Modified.Add(Source.ExpirationLimit);
					break;

				case DataSourceValueDateSourceType.FileRead:
					dsv.Timestamp = DateTime.Now;
					dsv.Expires =
						Source.ExpirationLimit.RepresentsMaxValue() ?
						DateTime.MaxValue :
						DateTime.Now.Add(Source.ExpirationLimit);
					break;

				case DataSourceValueDateSourceType.InContent:
					if (String.IsNullOrEmpty(ValueDateXPath) &&
						ValueLocatorType == XmlEntities.XmlDataLocatorType.XPath)
					{
						dsv.Timestamp = DateTime.MinValue;
						dsv.Expires = DateTime.MinValue;

						LogHelper.Logger.LogWarning(
							"BusinessAccessDataCollection - Collection",
							String.Format(
								"Value date is expected to be found in content, but no XPath expression is " +
								"specified for datasource with id {0}, name {1}.",
								Source.ID,
								Source.Name ?? "N/A"
							)
						);
					}
					else if (!String.IsNullOrEmpty(ValueDateXPath) &&
						ValueLocatorType == XmlEntities.XmlDataLocatorType.XPath)
					{
						xpath = ValueDateXPath;
						xpnit = nav.Select(xpath);
						if (xpnit.MoveNext())
						{
							if (xpnit.Current != null)
							{
								dsv.Timestamp =
									DateTime.Parse(xpnit.Current.ToString());
								dsv.Expires =
									Source.ExpirationLimit.RepresentsMaxValue() ?
									DateTime.MaxValue :
									dsv.Timestamp.Add(Source.ExpirationLimit);
							}
						}
						else
						{
							dsv.Timestamp = DateTime.MinValue;
							dsv.Expires = DateTime.MinValue;
							LogHelper.Logger.LogWarning(
								"BusinessAccessDataCollection - Collection",
								String.Format(
									"Value date not found when using expression {2} " +
									"for datasource with id {0}, name {1}.",
									Source.ID,
									Source.Name ?? "N/A",
									ValueDateXPath
								)
							);
						}
					}

					break;

				default:
					dsv.Timestamp = DateTime.MinValue;
					dsv.Expires = DateTime.MinValue;
					break;
			}
		}

		/// <summary>
		/// Scans every table that has a column named ValueTagName, counting non-null cells in cnt.
		/// Example with ValueIdx 1 and rows 5, null, 7: 5 is occurrence 0 and skipped, null is not
		/// counted, and 7 is occurrence 1 and taken. The break leaves only the row loop, but cnt
		/// has then passed ValueIdx, so later tables add nothing.
		/// </summary>
		private List<DataSourceValue> GetDataSourceValuesFromDataSetByTagAndValue(XmlData data, DataSet ds)
		{
			int cnt = 0;
			List<DataSourceValue> values = new List<DataSourceValue>();

			if (LogHelper.DebugLogging)
			{
				LogHelper.Logger.LogDebug(
					"BusinessAccessDataCollection - Collection",
					String.Format(
						"Collecting value data for tag and value for DataSource with id {0}, name {1}",
						Source.ID,
						Source.Name ?? "N/A"
					)
				);
			}

			// An exception from any row, including date parsing, is logged and the values gathered
			// before it are still returned.
			try
			{
				for (int i = 0; i < ds.Tables.Count; i += 1)
				{
					if (ds.Tables[i].Columns.Contains(ValueTagName))
					{
						DataRowCollection rows = ds.Tables[i].Rows;

						for (int j = 0; j < rows.Count; j += 1)
						{
							if (!rows[j].IsNull(ValueTagName))
							{
								if (ValueIdx == -1 || ValueIdx == cnt)
								{
									string os = rows[j][ValueTagName].ToString();
									DataSourceValue dsv = new DataSourceValue()
									{
										DataSourceID = Source.ID,
										DebugInfo = String.Format(
											"Collected with occurrence info {0}, idx {1}.", cnt, ValueIdx
										),
										LocalTimestamp = DateTime.Now,
										Value = GetCleanedValue(os),
										RawValue = os
									};

									SetDataSourceValueDate(data, dsv, rows[j]);

									values.Add(dsv);

									if (ValueIdx != -1)
									{
										cnt += 1;
										break;
									}
								}
								// With ValueIdx -1 the counter goes up for each taken value here;
								// the break path above increments it itself because it skips this
								// line.
								cnt += 1;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogError(
					"BusinessAccessDataCollection - Collection",
					String.Format(
						"Failed to collect data for DataSource with id {0}, name {1}. Exception: {2}",
						Source.ID,
						Source.Name ?? "N/A",
						LogHelper.BuildExceptionString(ex)
					)
				);
			}
			return values;
		}

		/// <summary>
		/// Each node selected by ValueXPath in the file's content becomes one value; for an
		/// element, its Value is the concatenated text of all its descendants.
		/// </summary>
		private List<DataSourceValue> GetDataSourceValuesFromDataSetByXPath(XmlData data)
		{
			List<DataSourceValue> values = new List<DataSourceValue>();

			if (LogHelper.DebugLogging)
			{
				LogHelper.Logger.LogDebug(
					"BusinessAccessDataCollection - Collection",
					String.Format(
						"Collecting value data for tag and value for DataSource with id {0}, name {1}",
						Source.ID,
						Source.Name ?? "N/A"
					)
				);
			}

			try
			{
				XPathDocument doc = new XPathDocument(
					new StringReader(data.File.Content)
				);
				XPathNavigator nav = doc.CreateNavigator();
				
				string xpath = ValueXPath;
				XPathNodeIterator xpnit = nav.Select(xpath);

				while (xpnit.MoveNext())
				{
					if (xpnit.Current != null)
					{
						DataSourceValue dsv = new DataSourceValue()
						{
							DataSourceID = Source.ID,
							DebugInfo = String.Format(
								"Collected with XPath expression {0}.",
								xpath
							),
							LocalTimestamp = DateTime.Now,
							Value = GetCleanedValue(xpnit.Current.Value),
							RawValue = xpnit.Current.Value
						};

						// The whole-document navigator is passed rather than the current node,
						// which is why the date lookup starts from the root.
						SetDataSourceValueDate(data, dsv, nav);

						values.Add(dsv);
					}
				}
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogError(
					"BusinessAccessDataCollection - Collection",
					String.Format(
						"Failed to collect data for DataSource with id {0}, name {1}. Exception: {2}",
						Source.ID,
						Source.Name ?? "N/A",
						LogHelper.BuildExceptionString(ex)
					)
				);
			}

			return values;
		}

		/// <summary>
		/// Null or empty values come back unchanged; others are trimmed, and a single character or
		/// a string that reads as a date or time is kept whole. If every character is numeric, '.',
		/// ',', '+' or '-', and a comma follows the first dot, the value is cut at that comma:
		/// "1.234,56" becomes "1.234", while "1,234.56" stays unchanged.
		/// </summary>
		private string GetCleanedValue(string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;

			value = value.Trim();

			if (value.Length > 1)
			{
				if (ExceptedFromCleaning(value))
					return value;

				bool containsInvalidChar = false;
				int cutIndex = -1;

				for (int i = 0; i < value.Length; i += 1)
				{
					char c = value[i];
					// Char.IsNumber accepts any Unicode numeric character, not just ASCII digits,
					// so those also pass as part of the numeric prefix.
					if (Char.IsNumber(c) || c == '.' || c == ',' || c == '+' || c == '-')
					{
						continue;
					}
					else
					{
						containsInvalidChar = true;
						cutIndex = i;
						break;
					}
				}

				// Cuts the value at the first character that is not a digit, '.', ',', '+' or '-'.
				// Example: "21.5 °C" becomes "21.5". When the first character already fails (cutIndex
				// is 0), the trimmed value is returned whole, so "abc" stays "abc".
				if (containsInvalidChar && cutIndex > 0)
					value = value.Substring(0, cutIndex);

				else if (!containsInvalidChar &&
					value.Contains(".") &&
					value.Contains(",") &&
					value.IndexOf(",", StringComparison.Ordinal) > value.IndexOf(".", StringComparison.Ordinal))
					value = value.Substring(0, value.IndexOf(",", StringComparison.Ordinal));

				return value;
			}
			else
				return value;
		}

		/// <summary>
		/// Returns true when the string passes any of the three date, date-and-time or time checks;
		/// the only caller passes a non-null trimmed value, so the null guard is not reached from
		/// here.
		/// </summary>
		private bool ExceptedFromCleaning(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			return
				value.IsValidAsDateTimeValue() ||
				value.IsValidAsDateValue() ||
				value.IsValidAsTimeValue();
		}
	}
}
