/*
 * Collects temperature readings from the Temperatur.Nu RSS feed and turns each station item into a
 * DataSourceValue. Collect fetches the feed documents through the base XML collector, parses each
 * one with the typed dataset TemperaturNuData_V10, and stores the values for GetCollectedValues.
 * The reflection-exposed methods work from the single feed at Address instead, fetching and
 * parsing it again on every call. They list stations, find the station nearest the configured
 * coordinates among those updated in the last day, or build a per-station feed URL.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml.Schemas;
using WelreRel.Server.BusinessAccess.DataCollection.Factories;
using WelreRel.Server.BusinessAccess.Reflection;
using WelreRel.Server.BusinessAccess.Utils;

#endregion

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml
{
	[SupportedTypeNames("RSSFeed_TemperaturNu")]
	public sealed class TemperaturNuCollector : AbstractXmlCollector
	{
		/// <summary>
		/// Keys under which each value's station details are stored in its internal parameter
		/// store.
		/// </summary>
		private const string
			ParameterNameStationTitle = "Station",
			ParameterNameStationID = "UniqueID",
			ParameterNameStationLatitude = "Lat",
			ParameterNameStationLongitude = "Lon",
			ParameterNameStationKommun = "Kommun",
			ParameterNameStationLan = "Lan";

		/// <summary>
		/// Documents fetched by the last read; each read replaces them.
		/// </summary>
		private List<XmlData> _collected;
		/// <summary>
		/// Values built by the last successful interpretation; null until then.
		/// </summary>
		private DataSourceValue[] _values;

		public TemperaturNuCollector(int collectorId)
			: base(collectorId)
		{
		}

		public TemperaturNuCollector(DataSource ds)
			: base(ds)
		{
		}

		public TemperaturNuCollector()
			: base(-1) // default constructor. To be used when invoking methods exposed for reflection
		{
			// Reads the main feed URL from a system setting and throws ConfigurationException when
			// it is absent; new Uri throws if the stored value is not an absolute URI.
			SystemSetting settingRss = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("TemperaturNuMainRSSFeed");
			if (settingRss == null)
				throw new ConfigurationException(String.Format("Main feed for Temperatur.Nu not found in system settings."));

			Address = new Uri(settingRss.Value.ToString());
		}

		public override bool Collect()
		{
			// A failed read returns false and leaves the previous _values in place; otherwise the
			// values are rebuilt.
			bool readSucceeded = ReadFromSource();
			if (!readSucceeded)
				return false;

			return InterpretCollectedData();
		}

		public override DataSourceValue[] GetCollectedValues()
		{
			// Before any successful Collect this returns an empty array, never null.
			return _values ?? new DataSourceValue[0];
		}

		/// <summary>
		/// Fetches and parses the main feed, measures every station against the configured
		/// coordinates, keeps only stations whose lastUpdate is later than 24 hours ago, and
		/// returns the row with the smallest total difference; a tie goes to the first such station
		/// in feed order. Returns null when no station qualifies and throws ConfigurationException
		/// when coordinates are not set.
		/// </summary>
		private TemperaturNuData_V10.itemRow GetItemRowClosestToMyLocation(bool needsToBeUpdatedWithing24Hours, out TemperaturNuData_V10 ds)
		{
			CoordinateSet cs = GeoUtils.GetCoordinates();
			if (cs == null)
				throw new ConfigurationException("Coordinates not set.");

			Exception exception;
			CollectorStatus collectorStatus;
			string doc = GetDataFromSource(Address, out collectorStatus, out exception);

			var xmlDoc = new XmlDocument();
			// LoadXml throws XmlException on text that is not well formed, before the dataset
			// read.
			xmlDoc.LoadXml(doc);

			// Load the RSS document
			using (var sr = new StringReader(xmlDoc.InnerXml))
			using (XmlReader xmlReader = XmlReader.Create(sr))
			{
				ds = new TemperaturNuData_V10();
				ds.ReadXml(xmlReader);
			}

			var diffList = new List<CoordinateDiffContainer>(ds.item.Count);
			for (int i = 0; i < ds.item.Count; i++)
			{
				diffList.Add(GetCoordinateDiff(ref cs, ds.item[i]));
			}

			// Rows whose diff failed carry the default LastUpdated, DateTime.MinValue, so this
			// filter drops them.
			List<CoordinateDiffContainer> updatedDiffList = new List<CoordinateDiffContainer>(diffList.Where(d => d.LastUpdated > DateTime.Now.AddDays(-1)).AsEnumerable());
			if (updatedDiffList.Count == 0)
				return null;
			// TotalDiff is the sum of absolute degree differences, not a distance: with home at
			// 59.33, 18.06 and a station at 59.30, 18.00 it is 0.03 + 0.06 = 0.09.
			double minDiff = updatedDiffList.Min(diff => diff.TotalDiff);
			int uniqueId = updatedDiffList.First(d => d.TotalDiff == minDiff).UniqueId;

			return ds.item.FirstOrDefault(dr => dr.uniqueId == uniqueId);
		}

		/// <summary>
		/// Converts both positions to decimal degrees and stores their absolute differences. A
		/// station without latitude or longitude gets double.MaxValue for each, and their sum
		/// overflows to positive infinity, so it is chosen only when every remaining candidate is
		/// also infinite.
		/// </summary>
		private CoordinateDiffContainer GetCoordinateDiff(ref CoordinateSet cs, TemperaturNuData_V10.itemRow dr)
		{
			var diff = new CoordinateDiffContainer();
			try
			{
				if (!String.IsNullOrEmpty(dr.latitud) && (!String.IsNullOrEmpty(dr.longitud)))
				{
					// The feed's coordinates are parsed with the invariant culture, so a dot is
					// the decimal separator whatever the server locale is.
					double la = Convert.ToDouble(dr.latitud, System.Globalization.CultureInfo.InvariantCulture);
					double lo = Convert.ToDouble(dr.longitud, System.Globalization.CultureInfo.InvariantCulture);

					double dla = CoordinateSet.LatitudeCoordToDecimalDegrees(cs.Latitude);
					double dlo = CoordinateSet.LongitudeCoordToDecimalDegrees(cs.Longitude);

					diff.LatitudeDiff = Math.Abs(dla - la);
					diff.LongitudeDiff = Math.Abs(dlo - lo);
				}
				else
				{
					diff.LatitudeDiff = double.MaxValue;
					diff.LongitudeDiff = double.MaxValue;
				}
				diff.TotalDiff = diff.LongitudeDiff + diff.LatitudeDiff;
				diff.UniqueId = dr.uniqueId;
				// lastUpdate is parsed with the current culture; a parse failure lands in the
				// catch below.
				diff.LastUpdated = DateTime.Parse(dr.lastUpdate);
				diff.Success = true;

				return diff;
			}
			catch (Exception exc)
			{
                // Any failure yields a TotalDiff of double.MaxValue and no LastUpdated, so the
                // station is logged and passed over instead of aborting the search.
                LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", "Failed to create coordinate diff data. Exception: " + LogHelper.BuildExceptionString(exc));
				diff.TotalDiff = double.MaxValue;
				diff.Success = false;
				return diff;
			}
		}

		private bool ReadFromSource()
		{
			CollectorStatus status;
			int documentsCollected;
			List<Uri> collectedUris;
			_collected = GetDataFromSource(1, out status, out documentsCollected, out collectedUris);
			// Success needs at least one document and a fully executed collection; a partial run
			// counts as failure even when it returned documents.
			return _collected != null && _collected.Count > 0 && status == CollectorStatus.ExecutedFully;
		}

		/// <summary>
		/// Interprets the collected.
		/// </summary>
		/// <returns>True if successful.</returns>
		private bool InterpretCollectedData()
		{
			// The size of two values per document is only an initial capacity. This step always
			// reports success, and any parse exception propagates to the caller of Collect.
			List<DataSourceValue> values = new List<DataSourceValue>(_collected.Count * 2);
			for (int i = 0; i < _collected.Count; i++)
			{
				values.AddRange(InterpretCollectedData(_collected[i]));
			}
			_values = values.ToArray();
			return true;
		}

			/// <summary>
		/// Interprets the collected.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>Returns a list of data source values.</returns>
		private List<DataSourceValue> InterpretCollectedData(XmlData data)
		{
			var listToReturn = new List<DataSourceValue>();

			TemperaturNuData_V10 dsToStudy;
			using (var sr = new StringReader(data.Document.InnerXml))
			using (XmlReader xmlReader = XmlReader.Create(sr))
			{
				dsToStudy = new TemperaturNuData_V10();
				dsToStudy.ReadXml(xmlReader);
			}

			for (int i = 0; i < dsToStudy.item.Count; i++)
			{
				DataSourceValue dsv = GetDataSourceValueFromItemRow(dsToStudy.item[i]);
				if (dsv != null)
					listToReturn.Add(dsv);
			}

            return listToReturn;
		}

		/// <summary>
		/// Builds one value per station: the temperature goes into both Value and RawValue, the
		/// feed's lastUpdate becomes Timestamp, and the station details go into the internal
		/// parameter store as strings.
		/// </summary>
		private DataSourceValue GetDataSourceValueFromItemRow(TemperaturNuData_V10.itemRow dr)
		{
			DataSourceValue dsv = new DataSourceValue();
			// Without a loaded DataSource, the collector's own Id is used as the data source ID.
			dsv.DataSourceID = Source != null ? Source.ID : Id;
			dsv.LocalTimestamp = DateTime.Now;
			dsv.IsLightweight = false;
			// Collect Source info
			dsv.Timestamp = DateTime.Parse(dr.lastUpdate);

			// Collect Device info
			dsv.Value = dr.temperature;
			dsv.RawValue = dr.temperature;
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationID, dr.uniqueId.ToString());
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationKommun, dr.kommun);
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationLan, dr.lan);
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationLatitude, dr.latitud);
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationLongitude, dr.longitud);
			dsv.InternalParamStore.SetStringParamValue(ParameterNameStationTitle, dr.title);

			// With a DataSource, a limit that represents the max value never expires and any other
			// limit is added to the feed timestamp. Without one, the value expires an hour after
			// the feed timestamp, not an hour after collection time.
			dsv.Expires = Source != null ?
				(Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : dsv.Timestamp.Add(Source.ExpirationLimit)) :
				dsv.Timestamp.AddHours(1);

			return dsv;
		}

        /// <summary>
        /// Returns the uniqueId of the nearest recently updated station, or -1 when no station was
        /// updated within the last day.
        /// </summary>
        [ExposedForReflection(PublicName = "GetUniqueIdForStationClosestToMyLocation")]
        public int GetUniqueIdClosestToMyLocation(bool skipInactiveStations)
        {
            TemperaturNuData_V10 ds;
            TemperaturNuData_V10.itemRow dr = GetItemRowClosestToMyLocation(skipInactiveStations, out ds);
            if (dr != null)
                return dr.uniqueId;
            return -1;
        }

        /// <summary>
        /// Builds the nearest station's feed URL from the second path segment of its graph link,
        /// appended to Address as platser: with &amp; when Address already has a query, with ?
        /// otherwise, and a trailing .html or .htm is then cut off. A graph link whose path is
        /// /abc.html and an Address without a query give Address followed by ?platser=abc. Returns
        /// null when no station qualifies or the graph link is empty.
        /// </summary>
        [ExposedForReflection(PublicName = "GetUrlToRSSFeedForStationClosestToMyLocation")]
        public Uri GetUriToFeedForStationClosestToMyLocation(bool skipInactiveStations)
        {
            TemperaturNuData_V10 ds;
            TemperaturNuData_V10.itemRow dr = GetItemRowClosestToMyLocation(skipInactiveStations, out ds);
            if (dr == null)
                return null;

            if (dr.graphLink.Length > 0)
            {
                var il = new Uri(dr.graphLink);

                string feedUrl;
                if (Address.Query.Length > 0)
                    feedUrl = Address.AbsoluteUri + "&platser=" + il.Segments[1];
                else
                    feedUrl = Address.AbsoluteUri + "?platser=" + il.Segments[1];
                if (feedUrl.EndsWith(".html"))
                    feedUrl = feedUrl.Substring(0, feedUrl.Length - 5);
                else if (feedUrl.EndsWith(".htm"))
                    feedUrl = feedUrl.Substring(0, feedUrl.Length - 4);

                return new Uri(feedUrl);
            }
            return null;
        }

        /// <summary>
        /// Returns every station title in feed order, with no date filter applied.
        /// </summary>
        [ExposedForReflection(PublicName = "GetNamesOfAllStations")]
        public string[] GetNamesOfAllStations(bool skipInactiveStations)
        {
            Exception exception;
            CollectorStatus collectorStatus;
            string doc = GetDataFromSource(Address, out collectorStatus, out exception);

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(doc);

            // Load the RSS document
            TemperaturNuData_V10 ds;
            using (var sr = new StringReader(xmlDoc.InnerXml))
            using (XmlReader xmlReader = XmlReader.Create(sr))
            {
                ds = new TemperaturNuData_V10();
                ds.ReadXml(xmlReader);
            }

            var names = new List<string>();
            for (int i = 0; i < ds.item.Count; i ++)
            {
                names.Add(ds.item[i].title);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns one string per station with eleven fields joined by splitter: uniqueId, title,
        /// latitude, longitude, lastUpdate, lan, kommun, graphLink, channel_Id, temperature and the
        /// derived feed URL; no splitter follows the last field.
        /// </summary>
        [ExposedForReflection(PublicName = "GetDataForAllStations")]
        public string[] GetDataForAllStations(bool skipInactiveStations, string splitter)
        {
            Exception exception;
            CollectorStatus collectorStatus;
            string doc = GetDataFromSource(Address, out collectorStatus, out exception);

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(doc);

            // Load the RSS document
            TemperaturNuData_V10 ds;
            using (var sr = new StringReader(xmlDoc.InnerXml))
            using (XmlReader xmlReader = XmlReader.Create(sr))
            {
                ds = new TemperaturNuData_V10();
                ds.ReadXml(xmlReader);
            }

            var returnValues = new List<string>();
            for (int i = 0; i < ds.item.Count; i++)
            {
                var arrayValue = new StringBuilder();
                arrayValue.Append(ds.item[i].uniqueId);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].title);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].latitud);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].longitud);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].lastUpdate);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].lan);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].kommun);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].graphLink);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].channel_Id);
                arrayValue.Append(splitter);
                arrayValue.Append(ds.item[i].temperature);
                arrayValue.Append(splitter);
                // The feed URL is derived the same way as in
                // GetUriToFeedForStationClosestToMyLocation.
                var il = new Uri(ds.item[i].graphLink);

                string feedUrl;
                if (Address.Query.Length > 0)
                    feedUrl = Address.AbsoluteUri + "&platser=" + il.Segments[1];
                else
                    feedUrl = Address.AbsoluteUri + "?platser=" + il.Segments[1];
                if (feedUrl.EndsWith(".html"))
                    feedUrl = feedUrl.Substring(0, feedUrl.Length - 5);
                else if (feedUrl.EndsWith(".htm"))
                    feedUrl = feedUrl.Substring(0, feedUrl.Length - 4);
                arrayValue.Append(feedUrl);
                returnValues.Add(arrayValue.ToString());
            }
            return returnValues.ToArray();
        }

		#region Nested type: CoordinateDiffContainer

		/// <summary>
		/// Per-station comparison result used to pick the nearest station; the differences are in
		/// decimal degrees.
		/// </summary>
		private struct CoordinateDiffContainer
		{
			public int UniqueId;
			public double LatitudeDiff;
			public double LongitudeDiff;
			public double TotalDiff;
			public bool Success;
			public DateTime LastUpdated;
		}

		#endregion
	}
}
