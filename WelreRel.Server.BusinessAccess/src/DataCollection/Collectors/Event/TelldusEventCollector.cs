using System;
using System.Globalization;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Entities.DataSources.EventDriven;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors.Event
{
    /// <summary>
    /// Collector for telldus event monitorables. Supports <see cref="TelldusEventDataSource"/> and <see cref="TelldusRawEventDataSource"/>.
    /// </summary>
    public sealed class TelldusEventCollector : AbstractCollector
    {
        /// <summary>
        /// The event that triggered this collection. One collector handles exactly one event and
        /// produces at most one value.
        /// </summary>
        readonly NativeEntityEvent _evt;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelldusEventCollector"/> class.
        /// </summary>
        /// <param name="ds">The data source.</param>
        /// <param name="evt">The monitorable.</param>
        public TelldusEventCollector(DataSource ds, NativeEntityEvent evt) : base(ds)
        {
            _evt = evt;
        }

        /// <summary>
        /// The value from this event. Empty until method Collect is called.
        /// </summary>
        private DataSourceValue _dsv;
        
        #region AbstractCollector implementation and overloads

        /// <summary>
        /// Gets the collected values.
        /// </summary>
        /// <returns>Array of <see cref="DataSourceValue"/>. Could be empty if collection was not successfull. Never returns null.</returns>
        public override DataSourceValue[] GetCollectedValues()
        {
            // A shared empty array is returned instead of null, so callers can read Length without
            // checking.
            if (_dsv == null)
                return EmptyList;

            return new[] { _dsv };
        }

        /// <summary>
        /// Collects data into instance.
        /// </summary>
        /// <returns><c>true</c> when collect was successfull, otherwise <c>false</c>.</returns>
        public override bool Collect()
        {
            try
            {
                // A disabled source reports failure, so the engine follows its
                // unsuccessful-collection path instead of storing a value.
                if (Source != null && !Source.Enabled)
                    return false;

                // Any exception from building the value or mapping it is logged and turned into a
                // false return. It never reaches the engine's catch.
                _dsv = GetDataSourceValuesFromEvent();

                // Store mapping in database. This will create an async collection for mapped data sources.
                PerformDataSourceValueMapping(_dsv);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogError("BusinessAccessDataCollection - Collection", string.Format("Failed to collect event data. Error: {0}", LogHelper.BuildExceptionString(ex)));
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Empty data source value array that could be reused (memory efficiency) when no collected data are available.
        /// </summary>
        private static readonly DataSourceValue[] EmptyList = new DataSourceValue[] {};

        /// <summary>
        /// Gets the data source values from event.
        /// </summary>
        /// <returns>A <see cref="DataSourceValue" /> built from the event.</returns>
        private DataSourceValue GetDataSourceValuesFromEvent()
        {
            // LocalTimestamp records when the value was stored; Timestamp below comes from the
            // event itself, so duplicate detection depends on event time.
            _dsv = new DataSourceValue { DataSourceID = Source.ID, DebugInfo = string.Format("Collected from source {0} and event {1}.", _evt.Source, _evt), LocalTimestamp = DateTime.Now, Value = GetValueString(Source, _evt) };
            _dsv.RawValue = _dsv.Value;
            _dsv.Timestamp = _evt.Timestamp;
            // A limit that RepresentsMaxValue means the value never expires. Otherwise it expires
            // at event time plus the limit, for example event time 12:00 with a 30 minute limit
            // gives 12:30.
            _dsv.Expires = (Source.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : _dsv.Timestamp.Add(Source.ExpirationLimit));
            return _dsv;
        }

        /// <summary>
        /// Gets the value which is expressed by an event by selecting one property that represents this event.
        /// </summary>
        /// <param name="ds">The source.</param>
        /// <param name="evt">The evt that contains properties that may be events by type.</param>
        /// <returns>Value represented as <see cref="string"/>.</returns>
        /// <exception cref="System.NotSupportedException"></exception>
        public static string GetValueString(DataSource ds, NativeEntityEvent evt)
        {
            if (evt is NativeDeviceEvent)
            {
                var devEvt = (NativeDeviceEvent)evt;
                // The dim level wins over the event kind. When neither is set, the literal "NoEvt"
                // is stored as the value.
                return devEvt.FeaturedDimLevel.HasValue
                           ? devEvt.FeaturedDimLevel.Value.ToString(CultureInfo.InvariantCulture)
                           : (devEvt.FeaturedEvent.HasValue ? devEvt.FeaturedEvent.Value.ToString() : "NoEvt");
            }
            else if (evt is NativeRawEvent)
            {
                if (ds.SourceType == DataSourceType.TelldusRawEvent)
                {
                    var src = DataSource.GetTypedDataSource<TelldusRawEventDataSource>(ds);
                    // The raw value is looked up by the source's configured key, and the null
                    // default passes through when the key is absent.
                    string rawValue = evt.InternalParamStore.GetStringParamValue(src.ValueKeyName, null);
                    return rawValue;
                }
                // Raw events are accepted only for TelldusRawEvent sources, because only those
                // carry the key name needed to pick the value.
                throw new NotSupportedException(string.Format("Event of type {0} is tied to a data source of type {1} which is not supported.", evt.GetType().Name, ds.GetType().Name));
            }
            else if (evt is NativeSensorEvent)
            {
                var sensorEvt = (NativeSensorEvent)evt;
                // The sensor value is stored as given, without parsing or culture conversion.
                return sensorEvt.Value;
            }
            throw new NotSupportedException(string.Format("Event of type {0} is not supported.", evt.GetType().Name));
        }
    }
}
