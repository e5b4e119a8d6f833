using System;
using System.Collections.Generic;
using System.Linq;

using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;

namespace WelreRel.Common
{
    /// <summary>
    /// Extension methods to the entities.
    /// </summary>
    public static class ExtensionMethods
    {
        public static bool TryPerformDataSourceValueMapping(this DataSource ds, DataSourceValue value, out string valueAfterMapping)
        {
            valueAfterMapping = null;

            if (value == null || ds.ValueStringMappings == null || ds.ValueStringMappings.Count == 0)
                return false;

            if (!String.IsNullOrEmpty(value.Value))
            {
                valueAfterMapping = DataSource.GetMappedValue(ds.ValueStringMappings, value.Value);
                return true;
            }

            return false;
        }

        public static bool IsGroup(this Device device)
        {
            return device.Type != null && device.Type.Protocol == DeviceTypeProtocol.Group;
        }

        /// <summary>
        /// Returns true if the device type is unsupported.
        /// </summary>
        public static bool IsUnsupported(this Device d)
        {
            return d.Type != null && d.Type.Protocol == DeviceTypeProtocol.Unsupported;
        }

        /// <summary>
        /// Will return all characters before the first '\0' is encountered.
        /// </summary>
        /// <param name="str"></param>
        public static string CleanNullTerminatedString(this string str)
        {
            if (str == null)
                return str;

            if (str.Contains('\0'))
            {
                return str.Substring(0, str.IndexOf('\0'));
            }
            else
                return str;
        }

        /// <summary>
        /// Extends the DateTime object to get the week number.
        /// </summary>
        /// <param name="date"></param>
        public static int GetWeekNumber(this DateTime date)
        {
            DateTime firstDayOfYear = date.AddDays(-date.Day + 1).AddMonths(-date.Month + 1);
            DateTime lastDayOfYear = firstDayOfYear.AddYears(1).AddDays(-1);

            int[] indexConversion = new int[] { 6, 7, 8, 9, 10, 4, 5 };

            int day = date.Subtract(firstDayOfYear).Days + indexConversion[(int)firstDayOfYear.DayOfWeek];

            int week = day / 7;

            switch (week)
            {
                case 0:
                    return firstDayOfYear.AddDays(-1).GetWeekNumber();
                case 53:
                    if ((int)lastDayOfYear.DayOfWeek < 4)
                        return 1;
                    else
                        break;
            }

            return week;
        }

    
        /// <summary>
        /// Performs a basic test to see whether the value is valid as a decimal.
        /// </summary>
        /// <param name="valueString"></param>
        public static bool IsValidAsDecimalValue(this string valueString, decimal? minValue, decimal? maxValue)
        {
            if (String.IsNullOrEmpty(valueString))
                return false;

            decimal tester;
            if (!valueString.TryParseAsDecimal(out tester))
                return false;
            
            if (minValue.HasValue && maxValue.HasValue)
            {
                if (tester <= maxValue.Value && tester >= minValue.Value)
                    return true;
                else
                    return false;
            }

            if (maxValue.HasValue)
            {
                if (tester <= maxValue.Value)
                    return true;
                else
                    return false;
            }

            if (minValue.HasValue)
            {
                if (tester >= minValue.Value)
                    return true;
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when the string is a date and time of day as the current culture or ISO 8601 writes
        /// them, e.g. "2011-03-01 12:30".
        /// </summary>
        public static bool IsValidAsDateTimeValue(this string valueString)
        {
            return IsValidAsDateTimeOfFormats(valueString, "g", "G", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// True when the string is a date as the current culture or ISO 8601 writes it, e.g. "2011-03-01".
        /// </summary>
        public static bool IsValidAsDateValue(this string valueString)
        {
            return IsValidAsDateTimeOfFormats(valueString, "d", "yyyy-MM-dd");
        }

        /// <summary>
        /// True when the string is a time of day alone, e.g. "12:30" or "12:30:15".
        /// </summary>
        public static bool IsValidAsTimeValue(this string valueString)
        {
            return IsValidAsDateTimeOfFormats(valueString, "t", "T", "HH:mm", "HH:mm:ss");
        }

        private static bool IsValidAsDateTimeOfFormats(string valueString, params string[] formats)
        {
            DateTime tester;
            return !String.IsNullOrEmpty(valueString) && DateTime.TryParseExact(valueString, formats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out tester);
        }

        public static DeviceFeature[] GetFeatures(this DeviceTypeCategory cat)
        {
            if (cat == DeviceTypeCategory.SelfLearningDimmer)
                return new DeviceFeature[] { DeviceFeature.DimPercent, DeviceFeature.TurnOn, DeviceFeature.TurnOff, DeviceFeature.Learn };

            if (cat == DeviceTypeCategory.Bell)
                return new DeviceFeature[] { DeviceFeature.Bell };

            if (cat == DeviceTypeCategory.SelfLearningRelay)
                return new DeviceFeature[] { DeviceFeature.TurnOn, DeviceFeature.TurnOff, DeviceFeature.Learn };
            
            return new DeviceFeature[] { DeviceFeature.TurnOn, DeviceFeature.TurnOff, DeviceFeature.Learn };
        }

        public static List<Device> ToList(this Device device)
        {
            return (new Device[] { device }).ToList();
        }

        public static DateTime RoundDateTime(this DateTime dt, int minutes, DateTimeRoundingDirection direction)
        {           
            TimeSpan offSet;

            switch (direction)
            {
                case DateTimeRoundingDirection.Up:
                    offSet = dt.Subtract(DateTime.MinValue).Add(new TimeSpan(0, minutes, 0));
                    break;
                case DateTimeRoundingDirection.Down:
                    offSet = dt.Subtract(DateTime.MinValue);
                    break;
                default:
                    offSet = dt.Subtract(DateTime.MinValue).Add(new TimeSpan(0, minutes / 2, 0));
                    break;
            }

            return DateTime.MinValue.Add(new TimeSpan(0, ((int)offSet.TotalMinutes / minutes) * minutes, 0));
        }

        public static string ToProtocolString(this DeviceTypeProtocol dtp)
        {
            return dtp.ToString().ToLower();
        }

        /// <summary>
        /// Tries a few different cultures as to parse the string to a decimal value.
        /// </summary>
        /// <param name="valueToParse"></param>
        /// <param name="outValue"></param>
        /// <returns></returns>
        public static bool TryParseAsDecimal(this string valueToParse, out decimal outValue)
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");
            System.Globalization.NumberFormatInfo numInfo = culture.NumberFormat;

            if (!Decimal.TryParse(valueToParse, System.Globalization.NumberStyles.Number, numInfo, out outValue))
            {
                culture = new System.Globalization.CultureInfo("en-US");
                numInfo = culture.NumberFormat;

                return Decimal.TryParse(valueToParse, System.Globalization.NumberStyles.Number, numInfo, out outValue);
            }
            else
                return true;
        }

        /// <summary>
        /// Will parse the string to a decimal value or throw if that is not possible.
        /// </summary>
        /// <param name="valueToParse"></param>
        public static decimal ToDecimalByParsing(this string valueToParse)
        {
            decimal outValue;

            if (!TryParseAsDecimal(valueToParse, out outValue))
            {
                throw new ArgumentException(string.Format("The string with data {0} could not be parsed as decimal.", String.IsNullOrEmpty(valueToParse) ? "N/A" : valueToParse));
            }

            return outValue;
        }
      
        /// <summary>
        /// Based on the associations used in the container this method will return the expected mode type of the system we are dealing with.
        /// The device reference is out since it might change during processing.
        /// </summary>
        /// <param name="container"></param>
        /// <param name="d"></param>
        public static DeviceModeType GetExpectedModeType(this DeviceStateContainer container, ref Device d)
        {
            int noRuleSetAssociationCount = 0;
            int ruleSetAssocationCount = 0;

            for (int i2 = 0; i2 < container.GeneratedBy.Count; i2++)
            {
                if (container.GeneratedBy[i2].EntityRuleSets.Count > 0)
                    ruleSetAssocationCount++;
                else
                    noRuleSetAssociationCount++;               
            }

            if (ruleSetAssocationCount == 0)
                return DeviceModeType.ScheduleDriven;
            else
                return DeviceModeType.ScheduleAndRuleDriven;
        }

        public static bool HasExpired(this DataSourceValue dsv, DateTime reference)
        {
            return dsv.Expires < reference;
        }

        public static bool HasPassedMinimumDurationThreshold(this DataSourceValue dsv, DateTime reference, TimeSpan minDuration)
        {
            return dsv.Timestamp.Add(minDuration) < reference;
        }

        /// <summary>
        /// Returns whether the timespan represents the maximum value.
        /// </summary>
        public static bool RepresentsMaxValue(this TimeSpan timespan)
        {
            return timespan.Ticks == 0 || timespan.Equals(TimeSpan.MaxValue) || timespan.Equals(TimeSpan.MinValue) ? true : false;
        }

        /// <summary>
        /// Fills date format items in the address with the current time, so that
        /// file:///data/{0:yyyyMMdd}.txt names today's file. An address without items is returned as is.
        /// </summary>
        public static Uri ToDateFormattedUri(this Uri address)
        {
            if (address == null || !address.OriginalString.Contains("{"))
                return address;

            return new Uri(String.Format(address.OriginalString, DateTime.Now));
        }

        /// <summary>
        /// Used to determine whether we can use a .NET 4.0 specific FileSystemWatcher.
        /// </summary>
        public static bool IsEligableForPollByFileSystemWatcher(this Uri address, bool verifyDrives)
        {
            bool addressLooksOk = address.IsFile && address.Scheme.Equals("file") && address.IsAbsoluteUri;

            // Drive letters exist on Windows only; elsewhere a path has no drive to verify.
            if (!addressLooksOk || !verifyDrives || PlatformHelper.GetPlatform() != OSPlatform.Windows)
                return addressLooksOk;

            if (address.Segments.Length > 1)
            {
                for (int i = 0; i < address.Segments.Length && i < 2; i++)
                {   
                    if (address.Segments[i].Contains(":") && address.Segments[i].Length == 3)
                        return DriveIsEligableForPollByFileSystemWatcher(address.Segments[i].ToUpper().Replace("/", "\\"));
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the particular drive is online.
        /// </summary>
        /// <param name="driveDesignation">Example C:\</param>
        /// <returns></returns>
        private static bool DriveIsEligableForPollByFileSystemWatcher(string driveDesignation)
        {
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();

            try
            {
                foreach (System.IO.DriveInfo drive in drives)
                {
                    if (drive.DriveType == System.IO.DriveType.Fixed || 
                        drive.DriveType == System.IO.DriveType.Network ||
                        drive.DriveType == System.IO.DriveType.Ram ||
                        drive.DriveType == System.IO.DriveType.Removable ||
                        drive.DriveType == System.IO.DriveType.Unknown)
                    {
                        if (drive.Name.Equals(driveDesignation.ToUpper()))
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(String.Format("Could not see whether drive {0} is eligable for poll by FileSystemWatcher.", driveDesignation), ex);
            }
        }
    }
}
