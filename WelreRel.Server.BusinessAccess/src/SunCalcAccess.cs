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

            // Starting values only satisfy definite assignment; the calculation overwrites them.
            DateTime sunrise = DateTime.Today;

            Boolean isSunrise = false;
            Boolean isSunset = false;
            Boolean polarDarknessSun = false;
            Boolean polarLightSun = false;

            SunTimes.Instance.CalculateSunRiseSetTimes(
                cs.Latitude,
                cs.Longitude,
                d,
                ref sunrise,
                ref sunset,
                ref isSunrise,
                ref isSunset,
                ref polarDarknessSun,
                ref polarLightSun
                );

            // A computed sunrise is returned only on days that have one.
            return isSunrise ? new Nullable<DateTime>(sunrise) : null;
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

            Boolean isSunrise = false;
            Boolean isSunset = false;
            Boolean polarDarknessSun = false;
            Boolean polarLightSun = false;
            
            SunTimes.Instance.CalculateSunRiseSetTimes(
                cs.Latitude, 
                cs.Longitude, 
                d, 
                ref sunrise, 
                ref sunset, 
                ref isSunrise, 
                ref isSunset, 
                ref polarDarknessSun, 
                ref polarLightSun
                );

            return isSunset ? new Nullable<DateTime>(sunset) : null;
        }

        /// <summary>
        /// Fetch the civil dawn timestamp from given coordinates and date.
        /// </summary>
        /// <returns>Returns null if the sun does not reach civil twilight on given day.</returns>
        public DateTime? GetCivilDawnByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            DateTime dawn = DateTime.Today;
            DateTime dusk = DateTime.Today;

            return SunTimes.Instance.CalculateCivilTwilightTimes(cs.Latitude, cs.Longitude, d, ref dawn, ref dusk) ? new Nullable<DateTime>(dawn) : null;
        }

        /// <summary>
        /// Fetch the civil dusk timestamp from given coordinates and date.
        /// </summary>
        /// <returns>Returns null if the sun does not reach civil twilight on given day.</returns>
        public DateTime? GetCivilDuskByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            DateTime dawn = DateTime.Today;
            DateTime dusk = DateTime.Today;

            return SunTimes.Instance.CalculateCivilTwilightTimes(cs.Latitude, cs.Longitude, d, ref dawn, ref dusk) ? new Nullable<DateTime>(dusk) : null;
        }

        #endregion
    }
}
