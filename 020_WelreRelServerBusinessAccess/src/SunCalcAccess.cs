using System;
using WelreRel.Common.Entities;
using WelreRel.Common.SunCalc.Engines;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Thin access to SunTimes for a single rise or set time.
    /// </summary>
    public sealed class SunCalcAccess
    {
        #region Methods

        /// <summary>
        /// Fetch the sunrise timestamp from given coordinates and date.
        /// </summary>
        /// <param name="cs"></param>
        /// <param name="d"></param>
        /// <returns>Returns null if no sunrise exists on given day.</returns>
        public DateTime? GetSunriseByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            // not used:
            DateTime sunset = DateTime.Today;

            // Starting values are overwritten by the out parameters and only satisfy definite
            // assignment.
            DateTime sunrise = DateTime.Today;

            Boolean polarLightSun = false;
            Boolean noRise = false;
            Boolean polarDarknessSun = false;
            Boolean noSet = false;

            SunTimes.Instance.CalculateSunRiseSetTimes(
                cs.Latitude,
                cs.Longitude,
                d,
                out sunrise,
                out sunset,
                out polarLightSun,
                out noRise,
                out polarDarknessSun,
                out noSet
                );

            // noRise takes priority, so a computed sunrise is discarded on days without one.
            return noRise ? null : new Nullable<DateTime>(sunrise);
        }

        /// <summary>
        /// Fetch the sunset timestamp from given coordinates and date.
        /// </summary>
        /// <param name="cs"></param>
        /// <param name="d"></param>
        /// <returns>Returns null if no sunset exists on given day.</returns>
        public DateTime? GetSunsetByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            DateTime sunset = DateTime.Today;

            // not used:
            DateTime sunrise = DateTime.Today;

            Boolean polarLightSun = false;
            Boolean noRise = false;
            Boolean polarDarknessSun = false;
            Boolean noSet = false;
            
            SunTimes.Instance.CalculateSunRiseSetTimes(
                cs.Latitude, 
                cs.Longitude, 
                d, 
                out sunrise, 
                out sunset, 
                out polarLightSun, 
                out noRise, 
                out noSet, 
                out polarDarknessSun
                );

            // Returns null when the value received through the noSet position is true.
            return noSet ? null : new Nullable<DateTime>(sunset);
        }

        #endregion
    }
}
