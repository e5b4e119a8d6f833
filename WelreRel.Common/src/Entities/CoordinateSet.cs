using System;
using System.Linq;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    #region CoordinateSet DataContract
    /// <summary>
    /// Set of latitude and longitude coordinates.
    /// </summary>
    [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "CoordinateSet")]
    public sealed class CoordinateSet
    {
        #region Constants

        /// <summary>
        /// The string form is "deg::min::sec::Dir&amp;&amp;deg::min::sec::Dir", for example
        /// "59::20::0::North&amp;&amp;18::4::0::East".
        /// </summary>
        const String SPLITTER__LAT_LON_SPLITTER = "&&";
        const String SPLITTER__VALUE_SPLITTER = "::";

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the <see cref="CoordinateSet"/> class.
        /// </summary>
        public CoordinateSet()
            : base()
        { }
        public CoordinateSet(LatitudeCoords lat, LongitudeCoords lon)
            : base()
        {
            this.Latitude = lat;
            this.Longitude = lon;
        }
        /// <summary>
        /// A null string leaves both Latitude and Longitude null.
        /// </summary>
        public CoordinateSet(String toBeParsed)
        {
            if (toBeParsed != null)
            {
                // Empty entries are dropped, so a missing half leaves one part and the check below
                // throws.
                String[] latLon = toBeParsed.Split(new String[] { SPLITTER__LAT_LON_SPLITTER }, StringSplitOptions.RemoveEmptyEntries);
                
                if (latLon.Length != 2)
                    throw new ArgumentException(String.Format("Invalid string. Coordinates can not be parsed and found in {0}.", toBeParsed));

                String latPart = latLon[0];
                String lonPart = latLon[1];

                String[] latParts = latLon[0].Split(new String[] { SPLITTER__VALUE_SPLITTER }, StringSplitOptions.RemoveEmptyEntries);
                String[] lonParts = latLon[1].Split(new String[] { SPLITTER__VALUE_SPLITTER }, StringSplitOptions.RemoveEmptyEntries);

                if (latParts.Length != 4)
                    throw new ArgumentException(String.Format("Invalid string. Coordinates can not be parsed and found in {0}. Latitude part {1}.", toBeParsed, latPart));

                if (lonParts.Length != 4)
                    throw new ArgumentException(String.Format("Invalid string. Coordinates can not be parsed and found in {0}. Longitude part {1}.", toBeParsed, lonPart));

                // Number and enum parse failures come out as FormatException or ArgumentException,
                // not as the messages above.
                this.Latitude = new LatitudeCoords(Convert.ToInt32(latParts[0]), Convert.ToInt32(latParts[1]), Convert.ToInt32(latParts[2]), (LatitudeDirection)Enum.Parse(typeof(LatitudeDirection), latParts[3]));
                this.Longitude = new LongitudeCoords(Convert.ToInt32(lonParts[0]), Convert.ToInt32(lonParts[1]), Convert.ToInt32(lonParts[2]), (LongitudeDirection)Enum.Parse(typeof(LongitudeDirection), lonParts[3]));

            }
        }
        #endregion

        #region Member Properties

        /// <summary>
        /// Gets or sets the latitude.
        /// </summary>
        public LatitudeCoords Latitude { get; set; }
        /// <summary>
        /// Gets or sets the longitude.
        /// </summary>
        public LongitudeCoords Longitude { get; set; }

        /// <summary>
        /// Only this string is serialized; Latitude and Longitude are rebuilt from it, and a null
        /// value leaves them unchanged.
        /// </summary>
        [DataMember(IsRequired = true, Name = "CoordinateSetString", Order = 0)]
        public String CoordinateSetString
        {
            get
            {
                return ToString();
            }
            set
            {
                if (value != null)
                {
                    String[] halves = value.Split(new String[] { SPLITTER__LAT_LON_SPLITTER }, StringSplitOptions.None);
                    bool noLat = halves.Length == 2 && halves[0].Length == 0;
                    bool noLon = halves.Length == 2 && halves[1].Length == 0;
                    if (noLat)
                        halves[0] = "0" + SPLITTER__VALUE_SPLITTER + "0" + SPLITTER__VALUE_SPLITTER + "0" + SPLITTER__VALUE_SPLITTER + LatitudeDirection.North.ToString();
                    if (noLon)
                        halves[1] = "0" + SPLITTER__VALUE_SPLITTER + "0" + SPLITTER__VALUE_SPLITTER + "0" + SPLITTER__VALUE_SPLITTER + LongitudeDirection.East.ToString();
                    CoordinateSet copy = new CoordinateSet(String.Join(SPLITTER__LAT_LON_SPLITTER, halves));
                    this.Longitude = noLon ? null : copy.Longitude;
                    this.Latitude = noLat ? null : copy.Latitude;

                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Converts a <see cref="LatitudeCoords"/> in DegreedMinuteSecond format into a Decimal Degrees format. Decimal Degrees format differentiates the four hemispheres 
        /// by whether the values are positive or negative rather than by the letters N S E W. In the Decimal Degrees system, positive latitude is North, negative latitude 
        /// is South; positive longitude is East, negative longitude is West. South latitudes and west longitudes are represented by negative numbers. Values are rounded to the nearest .000001.
        /// </summary>
        /// <param name="lc">The latitude coordinate to be converted into Decimal Degrees from DegreeMinuteSecond.</param>
        /// <returns>Rounded decimal degree value of <paramref name="lc"/>.</returns>
        public static double LatitudeCoordToDecimalDegrees(LatitudeCoords lc)
        {
            String sign = "";

            // If the latitude is South
            if (lc.Direction == LatitudeDirection.South)
                // mark this value as negative
                sign = "-";

            // Get the minutes
            double dMinutes = Convert.ToDouble(lc.Minutes);
            // Get the seconds
            double dSeconds = Convert.ToDouble(lc.Seconds);
            // Get the degrees
            double dDegrees = Convert.ToDouble(lc.Degrees);

            // Convert the minuted into decimal degrees
            dMinutes /= 60;
            // Convert the seconds into decimal degrees
            dSeconds /= 3600;

            // Create the final value
            double final = dDegrees + dMinutes + dSeconds;

            // If the final value should be negative
            if (!String.IsNullOrEmpty(sign))
            {
                // Make this value negative
                final *= -1;
            }

            // Round the final value
            final = Math.Round(final, 6);

            return final;
        }
        /// <summary>
        /// Same as the latitude conversion but West is negative; for example 18°4'30" West gives
        /// -18.075.
        /// </summary>
        public static double LongitudeCoordToDecimalDegrees(LongitudeCoords lc)
        {
            String sign = "";

            if (lc.Direction == LongitudeDirection.West)
                sign = "-";

            // Get the minutes
            double dMinutes = Convert.ToDouble(lc.Minutes);
            // Get the seconds
            double dSeconds = Convert.ToDouble(lc.Seconds);
            // Get the degrees
            double dDegrees = Convert.ToDouble(lc.Degrees);

            // Convert the minuted into decimal degrees
            dMinutes /= 60;
            // Convert the seconds into decimal degrees
            dSeconds /= 3600;

            // Create the final value
            double final = dDegrees + dMinutes + dSeconds;

            // If the final value should be negative
            if (!String.IsNullOrEmpty(sign))
            {
                // Make this value negative
                final *= -1;
            }

            // Round the final value
            final = Math.Round(final, 6);

            return final;
        }

        /// <summary>
        /// Converts a Decimal Degree (DD) coordinate into DegreeMinuteSecond (DMS) coordinate.
        /// </summary>
        /// <param name="coordinate">Decimal Degree to be converted into DMS.</param>
        /// <returns><see cref="LatitudeCoords"/> created from Decimal Degree <paramref name="coordinate"/>.</returns>
        public static LatitudeCoords DecimalDegreesToLatitudeCoord(double coordinate)
        {
            // The sign becomes the direction and the magnitude is split; for example -18.075 gives
            // 18°4'30" West.
            bool negative = (coordinate < 0);
            coordinate = Math.Abs(coordinate);
            double dDegrees = Math.Floor(coordinate);
            coordinate -= dDegrees;
            coordinate *= 60;

            double dMinutes = Math.Floor(coordinate);
            coordinate -= dMinutes;
            coordinate *= 60;

            // Seconds are rounded and not floored, so an input very close to the next minute can
            // give 60 seconds.
            double dSeconds = Math.Round(coordinate);
            LatitudeDirection dir = negative ? LatitudeDirection.South : LatitudeDirection.North;

            return new LatitudeCoords(Convert.ToInt32(dDegrees), Convert.ToInt32(dMinutes), Convert.ToInt32(dSeconds), dir);
        }
        public static LongitudeCoords DecimalDegreesToLongitudeCoord(double coordinate)
        {
            bool negative = (coordinate < 0);
            coordinate = Math.Abs(coordinate);
            double dDegrees = Math.Floor(coordinate);
            coordinate -= dDegrees;
            coordinate *= 60;

            double dMinutes = Math.Floor(coordinate);
            coordinate -= dMinutes;
            coordinate *= 60;

            double dSeconds = Math.Round(coordinate);
            LongitudeDirection dir = negative ? LongitudeDirection.West : LongitudeDirection.East;

            return new LongitudeCoords(Convert.ToInt32(dDegrees), Convert.ToInt32(dMinutes), Convert.ToInt32(dSeconds), dir);
        }

        /// <summary>
        /// A null half is written as an empty string, and the parsing constructor cannot read that
        /// back.
        /// </summary>
        public override string ToString()
        {            
            String stringLat = String.Empty;
            String stringLon = String.Empty;

            if (this.Latitude != null)
                stringLat = this.Latitude.mDegrees.ToString()
                            + SPLITTER__VALUE_SPLITTER
                            + this.Latitude.mMinutes.ToString()
                            + SPLITTER__VALUE_SPLITTER
                            + this.Latitude.mSeconds.ToString()
                            + SPLITTER__VALUE_SPLITTER
                            + (Latitude.Sign() == 1 ? LatitudeDirection.North.ToString() : LatitudeDirection.South.ToString());

            if (this.Longitude != null)
                stringLon = this.Longitude.mDegrees.ToString()
                        + SPLITTER__VALUE_SPLITTER
                        + this.Longitude.mMinutes.ToString()
                        + SPLITTER__VALUE_SPLITTER
                        + this.Longitude.mSeconds.ToString()
                        + SPLITTER__VALUE_SPLITTER
                        + (Longitude.Sign() == 1 ? LongitudeDirection.East.ToString() : LongitudeDirection.West.ToString());


            return stringLat + SPLITTER__LAT_LON_SPLITTER + stringLon;
        }
        #endregion


    }
    #endregion
}
