using System.Runtime.Serialization;
using WelreRel.Common.Entities;

namespace WelreRel.Common.REST.Entities.RESTSimplified
{

    /// <summary>
    /// Represents sun event data for a day (eg sunrise and sunset times)
    /// plus the latitude and longitude of the location the data is for          
    /// </summary>
    [DataContract]
    public class RESTSunTimesData   
    {
        /// <summary>
        /// Null unless set directly or filled from a SunEventSet; "HH:mm" is a 24-hour clock, so
        /// 18:00 means six in the evening.
        /// </summary>
        private string sunriseTimeOfDay;
        /// <summary>
        /// gets or sets the Sunrise time of day - e.g. 18:00 (formatted HH:mm)
        /// </summary>
        [DataMember(EmitDefaultValue = false)] // this will force null strings not to be serialized
        public string SunriseTimeOfDay
        {
            get { return sunriseTimeOfDay; }
            set { sunriseTimeOfDay = value; }
        }

        private string sunsetTimeOfDay;
        /// <summary>
        /// Gets or sets the Sunset time of day - e.g. 06:00 (formatted HH:mm)
        /// </summary>
        [DataMember(EmitDefaultValue = false)] // this will force null strings not to be serialized
        public string SunsetTimeOfDay
        {
            get { return sunsetTimeOfDay; }
            set { sunsetTimeOfDay = value; }
        }

        /// <summary>
        /// formatted to a string instead of datetime, so that fields will be readable in json view
        /// </summary>
        private string sunrise;
        /// <summary>
        /// Gets or sets the time and date of sunrise (formatted yyyy-MM-dd HH:mm)
        /// </summary>
        [DataMember(EmitDefaultValue = false)] // this will force null strings not to be serialized
        public string Sunrise
        {
            get { return sunrise; }
            set { sunrise = value; }
        }

        /// <summary>
        /// formatted to a string instead of datetime, so that fields will be readable in json view
        /// </summary>
        private string sunset;
        /// <summary>
        /// Gets or sets the time and date of sunset (formatted yyyy-MM-dd HH:mm)
        /// </summary>
        [DataMember(EmitDefaultValue = false)] // this will force null strings not to be serialized
        public string Sunset
        {
            get { return sunset; }
            set { sunset = value; }
        }

        /// <summary>
        /// Latitude as degrees, minutes and seconds plus a direction; null when the constructor
        /// received no coordinates.
        /// </summary>
        private RESTCoordinate lat;
        [DataMember(EmitDefaultValue = false)] // this will force null values not to be serialized
        public RESTCoordinate Lat
        {
         get { return lat; }
         set { lat = value; }
        }
        
        private RESTCoordinate lon;
        [DataMember(EmitDefaultValue = false)] // this will force null values not to be serialized
        public RESTCoordinate Lon
        {
         get { return lon; }
         set { lon = value; }
        }

        /// <summary>
        /// An empty RESTSunTimesData object
        /// </summary>
        public static readonly RESTSunTimesData Empty = new RESTSunTimesData();

        /// <summary>
        /// Initializes a new instance of the <see cref="RESTSunTimesData"/> class.
        /// </summary>
        public RESTSunTimesData()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RESTSunTimesData"/> class with a set of sun event object values.
        /// </summary>
        /// <param name="set">The set.</param>
        /// <param name="coordinates">the latitude and longitude of the location the sun event data is for</param>
        public RESTSunTimesData(SunEventSet set, CoordinateSet coordinates)
        {
            // Both date strings and both time-of-day strings come from the same two values in set,
            // so they always agree; for example a sunrise at 6:05 on 3 March 2011 gives
            // "2011-03-03 06:05" and "06:05".
            Sunrise = set.Sunrise.ToString("yyyy-MM-dd HH:mm");
            Sunset = set.Sunset.ToString("yyyy-MM-dd HH:mm");
            SunriseTimeOfDay = set.Sunrise.ToString("HH:mm");
            SunsetTimeOfDay = set.Sunset.ToString("HH:mm");
            
            // With no coordinates, Lat and Lon stay null and are left out of the serialized reply
            // because of EmitDefaultValue = false.
            if(coordinates != null){
                // Each coordinate is copied field by field into a RESTCoordinate; the direction
                // enum is sent by its name as a string.
                Lat = new RESTCoordinate()
                          {
                              Deg = coordinates.Latitude.Degrees,
                              Min = coordinates.Latitude.Minutes,
                              Sec = coordinates.Latitude.Seconds,
                              Dir = coordinates.Latitude.Direction.ToString()
                          };
                
                Lon = new RESTCoordinate()
                          {
                              Deg = coordinates.Longitude.Degrees,
                              Min = coordinates.Longitude.Minutes,
                              Sec = coordinates.Longitude.Seconds,
                              Dir = coordinates.Longitude.Direction.ToString()
                          };
                
            }
        }
    
    }
}
