/*
 * Declares the WCF contract for queries against the temperatur.nu data source. It returns station
 * data and names as string arrays, plus the integer id and the RSS feed Uri of the closest
 * station. Each query takes a flag that controls whether inactive stations are skipped.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.ExternalData
{
    /// <summary>
    /// Queries of the temperatur.nu data source.
    /// </summary>
    [ServiceContract]
    public interface ITemperaturNuDataSourceContract
    {
        [OperationContract]
        string[] QueryDataSource_TemperaturNu_GetDataForAllStations(bool skipInactiveStations, string splitter);

        [OperationContract]
        string[] QueryDataSource_TemperaturNu_GetNamesOfAllStations(bool skipInactiveStations);

        [OperationContract]
        int QueryDataSource_TemperaturNu_GetUniqueIdForStationClosestToMyLocation(bool skipInactiveStations);

        [OperationContract]
        Uri QueryDataSource_TemperaturNu_GetUrlToRSSFeedForStationClosestToMyLocation(bool skipInactiveStations);
    }
}
