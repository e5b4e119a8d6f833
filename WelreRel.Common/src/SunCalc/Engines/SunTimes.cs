using System;
using WelreRel.Common.Entities;

namespace WelreRel.Common.SunCalc.Engines
{
    /// <summary>
    /// Calculates the times of sunrise and sunset for a place and a day, in the server's local time.
    /// </summary>
    public sealed class SunTimes
    {
        #region Fields

        /// <summary>
        /// Altitude of the sun's centre at rise and set: refraction and the sun's radius.
        /// </summary>
        private const double SUN_ALTITUDE_AT_RISE_AND_SET = -0.833;
        private const double SUN_ALTITUDE_AT_CIVIL_TWILIGHT = -6.0;
        private const double OBLIQUITY_OF_ECLIPTIC = 23.4397;
        private static readonly DateTime J2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        private static readonly SunTimes _instance = new SunTimes();

        #endregion

        #region Constructors

        private SunTimes()
        {
        }

        #endregion

        #region Member Properties

        /// <summary>
        /// Gets the single instance.
        /// </summary>
        public static SunTimes Instance
        {
            get { return _instance; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calculates sunrise and sunset on the calendar day of date. Where the sun neither rises
        /// nor sets that day, the times are left as given and the day is flagged as up or down all
        /// day.
        /// </summary>
        /// <returns>False when the coordinates give no result.</returns>
        public bool CalculateSunRiseSetTimes(LatitudeCoords lat, LongitudeCoords lon, DateTime date, ref DateTime riseTime, ref DateTime setTime,
            ref bool isSunrise, ref bool isSunset, ref bool isSunDownAllDay, ref bool isSunUpAllDay)
        {
            double transit, cosHourAngle;
            if (!CalculateHourAngle(lat, lon, date, SUN_ALTITUDE_AT_RISE_AND_SET, out transit, out cosHourAngle))
                return false;

            isSunUpAllDay = cosHourAngle < -1;
            isSunDownAllDay = cosHourAngle > 1;
            isSunrise = !isSunUpAllDay && !isSunDownAllDay;
            isSunset = isSunrise;

            if (isSunrise)
                SetTimes(transit, cosHourAngle, ref riseTime, ref setTime);

            return true;
        }

        /// <summary>
        /// Calculates civil dawn and dusk, when the sun's centre is 6 degrees below the horizon,
        /// on the calendar day of date.
        /// </summary>
        /// <returns>False when the sun does not pass that altitude that day.</returns>
        public bool CalculateCivilTwilightTimes(LatitudeCoords lat, LongitudeCoords lon, DateTime date, ref DateTime dawnTime, ref DateTime duskTime)
        {
            double transit, cosHourAngle;
            if (!CalculateHourAngle(lat, lon, date, SUN_ALTITUDE_AT_CIVIL_TWILIGHT, out transit, out cosHourAngle) || cosHourAngle < -1 || cosHourAngle > 1)
                return false;

            SetTimes(transit, cosHourAngle, ref dawnTime, ref duskTime);
            return true;
        }

        /// <summary>
        /// Gives the solar transit of the day (in days from J2000) and the cosine of the hour angle
        /// at which the sun's centre is at the given altitude; beyond -1..1 it never gets there.
        /// </summary>
        private static bool CalculateHourAngle(LatitudeCoords lat, LongitudeCoords lon, DateTime date, double altitude, out double transit, out double cosHourAngle)
        {
            double latitude = lat.ToDouble();
            double longitude = lon.ToDouble();

            // Days from J2000 to the solar noon of this day at this longitude (east positive).
            DateTime noonUtc = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Utc);
            double meanSolarNoon = (noonUtc - J2000).TotalDays - longitude / 360.0;

            double meanAnomaly = Normalize(357.5291 + 0.98560028 * meanSolarNoon);
            double m = ToRadians(meanAnomaly);
            double equationOfCenter = 1.9148 * Math.Sin(m) + 0.0200 * Math.Sin(2 * m) + 0.0003 * Math.Sin(3 * m);
            double eclipticLongitude = ToRadians(Normalize(meanAnomaly + equationOfCenter + 180.0 + 102.9372));
            transit = meanSolarNoon + 0.0053 * Math.Sin(m) - 0.0069 * Math.Sin(2 * eclipticLongitude);

            double declination = Math.Asin(Math.Sin(eclipticLongitude) * Math.Sin(ToRadians(OBLIQUITY_OF_ECLIPTIC)));
            double phi = ToRadians(latitude);
            cosHourAngle = (Math.Sin(ToRadians(altitude)) - Math.Sin(phi) * Math.Sin(declination))
                           / (Math.Cos(phi) * Math.Cos(declination));

            return !double.IsNaN(cosHourAngle) && !double.IsNaN(transit);
        }

        /// <summary>
        /// Sets the local times before and after the transit at the given hour angle.
        /// </summary>
        private static void SetTimes(double transit, double cosHourAngle, ref DateTime beforeTransit, ref DateTime afterTransit)
        {
            double hourAngleDays = ToDegrees(Math.Acos(cosHourAngle)) / 360.0;
            beforeTransit = J2000.AddDays(transit - hourAngleDays).ToLocalTime();
            afterTransit = J2000.AddDays(transit + hourAngleDays).ToLocalTime();
        }

        private static double Normalize(double degrees)
        {
            degrees %= 360.0;
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        #endregion
    }
}
