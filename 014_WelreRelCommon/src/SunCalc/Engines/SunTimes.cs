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
        private const double OBLIQUITY_OF_ECLIPTIC = 23.4397;
        private const double JULIAN_DAY_OF_J2000 = 2451545.0;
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
            double latitude = lat.ToDouble();
            double longitude = lon.ToDouble();

            // Days from J2000 to the solar noon of this day at this longitude (east positive).
            DateTime noonUtc = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Utc);
            double meanSolarNoon = Math.Round((noonUtc - J2000).TotalDays) - longitude / 360.0;

            double meanAnomaly = Normalize(357.5291 + 0.98560028 * meanSolarNoon);
            double m = ToRadians(meanAnomaly);
            double equationOfCenter = 1.9148 * Math.Sin(m) + 0.0200 * Math.Sin(2 * m) + 0.0003 * Math.Sin(3 * m);
            double eclipticLongitude = ToRadians(Normalize(meanAnomaly + equationOfCenter + 180.0 + 102.9372));
            double transit = meanSolarNoon + 0.0053 * Math.Sin(m) - 0.0069 * Math.Sin(2 * eclipticLongitude);

            double declination = Math.Asin(Math.Sin(eclipticLongitude) * Math.Sin(ToRadians(OBLIQUITY_OF_ECLIPTIC)));
            double phi = ToRadians(latitude);
            double cosHourAngle = (Math.Sin(ToRadians(SUN_ALTITUDE_AT_RISE_AND_SET)) - Math.Sin(phi) * Math.Sin(declination))
                                  / (Math.Cos(phi) * Math.Cos(declination));

            if (double.IsNaN(cosHourAngle) || double.IsNaN(transit))
                return false;

            isSunUpAllDay = cosHourAngle < -1;
            isSunDownAllDay = cosHourAngle > 1;
            isSunrise = !isSunUpAllDay && !isSunDownAllDay;
            isSunset = isSunrise;

            if (isSunrise)
            {
                double hourAngleDays = ToDegrees(Math.Acos(cosHourAngle)) / 360.0;
                riseTime = J2000.AddDays(transit - hourAngleDays).ToLocalTime();
                setTime = J2000.AddDays(transit + hourAngleDays).ToLocalTime();
            }

            return true;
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
