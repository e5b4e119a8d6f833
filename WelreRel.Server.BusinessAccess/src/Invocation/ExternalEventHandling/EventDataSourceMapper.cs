/*
 * Routes incoming native Telldus events to the data sources that subscribe to them and stores the
 * value each source collects. Each public Map overload handles one event kind. It filters all data
 * sources by source type, by whether they may store values at the current local time, and by a
 * per-type subscription check. It then runs a TelldusEventCollector for each match and saves the
 * first collected value. Only after all saves does it refresh each updated source's expiration
 * info, passing the cached value for that source's ID. DataSourceIsSubscribingToEvent holds the
 * matching rules shared by all three kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Entities.DataSources.EventDriven;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors.Event;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors.File;
using static WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess;
using WelreRel.Wrappers.RFXCom;

namespace WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling
{
    public sealed class EventDataSourceMapper
    {
        /// <summary>
        /// Returns without side effects when no data source matches. Each match gets a fresh
        /// collector built from the data source and the event. A value is saved, tagged
        /// SourceType.Wrapper, only when Collect returns true, and the source is then remembered
        /// for the timestamp pass.
        /// </summary>
        public static void Map(NativeDeviceEvent evt, DataSourceEntity dataSourceAccess, DataSourceValueEntity dataSourceValueAccess)
        {
            List<DataSource> applicableDataSources = GetApplicableDataSources(evt, dataSourceAccess);

            if (applicableDataSources.Count == 0)
                return;

            bool hasCollectedDataSourceValue = false;
            List<DataSource> dataSourcesUpdated = new List<DataSource>(4);
            TelldusEventCollector collector;
            DataSourceValue dsv;

            foreach (DataSource ds in applicableDataSources)
            {
                collector = new TelldusEventCollector(ds, evt);

                if (collector.Collect())
                {
                    // Only the first collected value is saved; any further entries are ignored.
                    dsv = collector.GetCollectedValues()[0];
                    
                    dataSourceValueAccess.SaveDataSourceValue(dsv, SourceType.Wrapper);

                    hasCollectedDataSourceValue = true;

                    dataSourcesUpdated.Add(ds);
                }
            }

            //Update timestamps
            if (hasCollectedDataSourceValue)
            {
                // The value cache is fetched once, and only when at least one value was saved.
                BusinessAccess.Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                foreach (DataSource ds in dataSourcesUpdated)
                {
                    // Each updated source has its expiration info refreshed with the cache entry
                    // under its ID. This pass runs after the save loop, so every save has finished
                    // before any timestamp update.
                    BusinessAccess.Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(ds, dsvCache.Get(ds.ID));
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the device-event overload, but the candidate sources are judged
        /// by the raw-event rules in DataSourceIsSubscribingToEvent.
        /// </summary>
        public static void Map(NativeRawEvent evt, DataSourceEntity dataSourceAccess, DataSourceValueEntity dataSourceValueAccess)
        {
            List<DataSource> applicableDataSources = GetApplicableDataSources(evt, dataSourceAccess);

            if (applicableDataSources.Count == 0)
                return;

            bool hasCollectedDataSourceValue = false;
            List<DataSource> dataSourcesUpdated = new List<DataSource>(4);
            TelldusEventCollector collector;
            DataSourceValue dsv;

            foreach (DataSource ds in applicableDataSources)
            {
                collector = new TelldusEventCollector(ds, evt);

                if (collector.Collect())
                {
                    dsv = collector.GetCollectedValues()[0];

                    dataSourceValueAccess.SaveDataSourceValue(dsv, SourceType.Wrapper);

                    hasCollectedDataSourceValue = true;

                    dataSourcesUpdated.Add(ds);
                }
            }

            //Update timestamps
            if (hasCollectedDataSourceValue)
            {
                BusinessAccess.Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                foreach (DataSource ds in dataSourcesUpdated)
                {
                    BusinessAccess.Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(ds, dsvCache.Get(ds.ID));
                }
            }
        }

        /// <summary>
        /// Follows the same flow again for sensor events, whose candidate sources are limited to
        /// TelldusSensorEvent.
        /// </summary>
        public static void Map(NativeSensorEvent evt, DataSourceEntity dataSourceAccess, DataSourceValueEntity dataSourceValueAccess)
        {
            List<DataSource> applicableDataSources = GetApplicableDataSources(evt, dataSourceAccess);

            if (applicableDataSources.Count == 0)
                return;

            bool hasCollectedDataSourceValue = false;
            List<DataSource> dataSourcesUpdated = new List<DataSource>(4);
            TelldusEventCollector collector;
            DataSourceValue dsv;

            foreach (DataSource ds in applicableDataSources)
            {
                collector = new TelldusEventCollector(ds, evt);

                if (collector.Collect())
                {
                    dsv = collector.GetCollectedValues()[0];

                    dataSourceValueAccess.SaveDataSourceValue(dsv, SourceType.Wrapper);

                    hasCollectedDataSourceValue = true;

                    dataSourcesUpdated.Add(ds);
                }
            }

            //Update timestamps
            if (hasCollectedDataSourceValue)
            {
                BusinessAccess.Cache.DataSourceValueCache dsvCache = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess;

                foreach (DataSource ds in dataSourcesUpdated)
                {
                    BusinessAccess.Cache.DataSourceTimeStampCache.UpdateDataSourceValueExpirationInfo(ds, dsvCache.Get(ds.ID));
                }
            }
        }

        private static List<DataSource> GetApplicableDataSources(NativeDeviceEvent evt, DataSourceEntity dataSourceAccess)
        {
            // Both device-event and raw-event sources are candidates here; the subscription check
            // then decides for each source based on the event's runtime type. DateTime.Now is read
            // separately for each source.
            List<DataSource> applicableDataSources = 
                            dataSourceAccess
                            .GetDataSources(false)
                            .Where(ds => (ds.SourceType == DataSourceType.TelldusDeviceEvent || ds.SourceType == DataSourceType.TelldusRawEvent) &&
                                    ds.AllowedToStoreValuesAt(DateTime.Now) && DataSourceIsSubscribingToEvent(ds, evt)
                            )
                            .ToList();

            return applicableDataSources;
        }

        private static List<DataSource> GetApplicableDataSources(NativeRawEvent evt, DataSourceEntity dataSourceAccess)
        {
            // Uses the same candidate set as for device events. A device-event source returns
            // false for an event that is a NativeRawEvent and not a NativeDeviceEvent.
            List<DataSource> applicableDataSources = 
                            dataSourceAccess
                            .GetDataSources(false)
                            .Where(ds => (ds.SourceType == DataSourceType.TelldusDeviceEvent || ds.SourceType == DataSourceType.TelldusRawEvent) &&
                                    ds.AllowedToStoreValuesAt(DateTime.Now) && DataSourceIsSubscribingToEvent(ds, evt)
                            )
                            .ToList();

            return applicableDataSources;
        }

        private static List<DataSource> GetApplicableDataSources(NativeSensorEvent evt, DataSourceEntity dataSourceAccess)
        {
            // Only TelldusSensorEvent sources pass this filter, and this is the only path in this
            // class that hands such sources to the subscription check.
            List<DataSource> applicableDataSources =
                            dataSourceAccess
                            .GetDataSources(false)
                            .Where(ds => ds.SourceType == DataSourceType.TelldusSensorEvent &&
                                    ds.AllowedToStoreValuesAt(DateTime.Now) && DataSourceIsSubscribingToEvent(ds, evt)
                            )
                            .ToList();

            return applicableDataSources;
        }

        /// <summary>
        /// Returns true when the data source is configured for this event. Any other source type
        /// falls through to NotSupportedException. So does any case where no branch returns, such
        /// as a device-event source given an event that is neither a device nor a raw event.
        /// </summary>
        private static bool DataSourceIsSubscribingToEvent(DataSource ds, NativeEntityEvent evt)
        {
            if (ds.SourceType == DataSourceType.TelldusDeviceEvent)
            {
                NativeDeviceEvent nde = evt as NativeDeviceEvent;

                if (nde != null)
                {
                    TelldusDeviceEventDataSource tds = ds.GetTypedDataSource<TelldusDeviceEventDataSource>();

                    // Missing values on both sides become an empty code or type -1 before the
                    // comparison. As a result, a source with no device type matches only an event
                    // whose device or device type is missing. The code must match exactly and
                    // case-sensitively: a source with code "A1" and type 3 matches only an event
                    // whose device has code "A1" and type ID 3.
                    string dsDeviceCode = tds.DeviceCode ?? string.Empty;
                    int dsTypeId = tds.DeviceTypeId == null ? -1 : tds.DeviceTypeId.Value;

                    string evtDeviceCode = (nde.Device != null && nde.Device.DeviceCode != null) ? nde.Device.DeviceCode : string.Empty;
                    int evtDeviceType = (nde.Device != null && nde.Device.Type != null) ? nde.Device.Type.ID : -1;

                    if (dsDeviceCode.Equals(evtDeviceCode) && dsTypeId == evtDeviceType)
                        return true;

                    return false;
                }
                else if (evt is NativeRawEvent)
                {
                    // A raw event never subscribes a device-event source.
                    return false;
                }
            }
            else if (ds.SourceType == DataSourceType.TelldusRawEvent)
            {
                NativeRawEvent nre = evt as NativeRawEvent;

                if (nre != null)
                {
                    TelldusRawEventDataSource tds = ds.GetTypedDataSource<TelldusRawEventDataSource>();

                    // An empty requirement set subscribes the source to every raw event.
                    if (tds.RequiredToMatch.Count == 0)
                        return true;

                    // Counts event parameters whose name is a required key and whose non-null
                    // value equals the required value. For example, requirements {a=1, b=2} with
                    // parameters a=1, b=2, c=5 give 2, which equals the requirement count, so the
                    // result is true. Parameters a=1, b=3 give 1, so the result is false. A
                    // parameter name that appears twice can be counted twice against one key.
                    int matchCount =
                            (from parameter in nre.Parameters
                             join requiredToMatch in tds.RequiredToMatch on parameter.Name equals requiredToMatch.Key
                             where parameter.Value != null && parameter.Value.Equals(requiredToMatch.Value)
                             select 1)
                             .Count();

                    if (matchCount == tds.RequiredToMatch.Count)
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else if (evt != null)
                {
                    // Any non-null event that is not a raw event is rejected; a null event falls
                    // through to the exception.
                    return false;
                }
            }
            else if (ds.SourceType == DataSourceType.TelldusSensorEvent)
            {
                // A hard cast: an event of any other type would throw InvalidCastException here.
                // The sensor-event filter is the only caller that passes TelldusSensorEvent
                // sources.
                NativeSensorEvent nse = (NativeSensorEvent)evt;

                TelldusSensorEventDataSource tsds = ds.GetTypedDataSource<TelldusSensorEventDataSource>();
                
                string dsProtocol = tsds.Protocol ?? string.Empty;
                string dsModel = tsds.Model ?? string.Empty;
                SensorType dsSensorType = tsds.Type;
                int dsNativeId = tsds.NativeID;

                string sProtocol = nse.Protocol ?? string.Empty;
                string sModel = nse.Model ?? string.Empty;
                SensorType sType = nse.Type;
                string sNativeId = nse.NativeID ?? string.Empty;

                // All four fields must match. The source's numeric NativeID is formatted with the
                // invariant culture and compared as text, so 135 matches "135" but not "0135" or "
                // 135".
                if (dsProtocol.Equals(sProtocol) && dsModel.Equals(sModel) &&
                    dsSensorType == sType &&
                    dsNativeId.ToString(System.Globalization.CultureInfo.InvariantCulture).Equals(sNativeId))
                    return true;

                return false;
            }

            // The message names the runtime class of ds, not its SourceType value.
            throw new NotSupportedException(string.Format("Cannot check if data source of type {0} is a subscriber of the event.",
                                                            ds.GetType().Name));
        }
    }
}
