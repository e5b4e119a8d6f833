/*
 * WCF service contract for sun events at a coordinate set on a date. Sunrise, sunset, civil dawn
 * and civil dusk each come back as a nullable DateTime, so callers must handle a missing value.
 * GetSunEventSetByDate returns the events for one date together.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.SunCalc
{
    /// <summary>
    /// Sunrise, sunset, civil dawn and dusk for a position and a date.
    /// </summary>
    [ServiceContract]
    public interface ISunCalcContract
    {
        [OperationContract]
        DateTime? GetSunriseByCoordinatesAndDate(CoordinateSet cs, DateTime d);

        [OperationContract]
        DateTime? GetSunsetByCoordinatesAndDate(CoordinateSet cs, DateTime d);

        [OperationContract]
        DateTime? GetCivilDuskByCoordinatesAndDate(CoordinateSet cs, DateTime d);

        [OperationContract]
        DateTime? GetCivilDawnByCoordinatesAndDate(CoordinateSet cs, DateTime d);

        [OperationContract]
        SunEventSet GetSunEventSetByDate(CoordinateSet cs, DateTime d);
    }
}
