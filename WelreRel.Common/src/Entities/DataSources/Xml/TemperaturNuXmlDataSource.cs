/*
 * Adds a station number to a data source. It is kept in the parameter store under "StationID", and
 * reads as Int32.MinValue when no entry is stored.
 */
#region

using System;

#endregion

namespace WelreRel.Common.Entities.DataSources.Xml
{
    public sealed class TemperaturNuXmlDataSource : InternallyTypedDataSource
    {

        public const string DATASOURCE_PARAMETER_NAME__STATION_ID = "StationID";
               
        public int StationID
        {

            get { return InternalParamStore.GetIntParamValue(DATASOURCE_PARAMETER_NAME__STATION_ID, Int32.MinValue).Value; }
            set { InternalParamStore.SetIntParamValue(DATASOURCE_PARAMETER_NAME__STATION_ID, value); }
        }
    }
}
