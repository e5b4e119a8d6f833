/*
 * Builds preconfigured DataSource objects for a small set of known source type names, so callers
 * can start from fixed defaults instead of setting every field. CreateTemplate picks one private
 * builder by name. Each builder returns a new object with Enabled true, Status Unknown, no LastRun
 * or NextRun, a 30 minute ExpirationLimit and a 10 minute polling value. The Temperatur.Nu builder
 * also makes a lookup that may replace its default address. The flat file builder writes its
 * settings into the data source's internal parameter store after the object is constructed.
 */
using System;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.DataCollection.Factories
{
    public sealed class DataSourceTemplateFactory
    {
        /// <summary>
        /// Returns null for a null name or for any name that matches none of the three known ones,
        /// so callers must check the result.
        /// </summary>
        public static DataSource CreateTemplate(string typeName)
        {
            if (typeName == null)
                return null;
            
            // Both sides are upper-cased before comparing, so the match ignores case: "telldus"
            // and "TELLDUS" both reach the Telldus builder. The upper-casing uses the current
            // culture.
            if (typeName.ToUpper().Equals("RSSFeed_TemperaturNu".ToUpper()))
            {
                return CreateTemplate_TemperaturNuRSS();
            }
            else if (typeName.ToUpper().Equals("FlatFile_Simple".ToUpper()))
            {
                return CreateTemplate_SimpleFlatFile();
            }
            else if (typeName.ToUpper().Equals("Telldus".ToUpper()))
            {
                return CreateTemplate_Telldus();
            }
            else
                return null;
        }

        private static DataSource CreateTemplate_TemperaturNuRSS()
        {
            // Default feed address, kept as the template address whenever the closest-station
            // lookup below fails.
            Uri addr = new Uri("http://www.temperatur.nu/rss2.php");

            try
            {
                // The collector is created only to reuse its station lookup, and it starts from
                // the default feed address.
                TemperaturNuCollector tnu = new TemperaturNuCollector(-1)
                {
                    Address = addr
                };

                // Replaces the address with the feed for the nearest station; if this throws, addr
                // still holds the default feed.
                addr = tnu.GetUriToFeedForStationClosestToMyLocation(true);
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and swallowed, so template creation still
                // succeeds with the default address.
                LogHelper.Logger.LogWarning(
                    "BusinessAccessDataCollection - Collection",
                    string.Format("Failed to get closest location and to create template pointing to closest location. " +
                    "Error: {0}", LogHelper.BuildExceptionString(ex)));
            }

            // The value range is -50 to 80 in °C, and the limits are stored as strings rather than
            // numbers.
            DataSource ds = new DataSource()
            {
                Description = "Collects data from Temperatur.Nu",
                Enabled = true,
                EngineeringUnit = "°C",
                ExpirationLimit = new TimeSpan(0, 30, 0),
                IsLightweight = false,
                LastRun = null,
                MaxValue = "80",
                MinValue = "-50",
                Name = "Temperatur.Nu RSS Feed",
                NextRun = null,
                Polling = new DataSourcePollingConfiguration()
                {
                    Rate = null,
                    Value = new TimeSpan(0, 10, 0),
                    Type = DataSourcePollScheduleType.Interval
                },
                SourceType = DataSourceType.XML,
                Status = DataSourceStatus.Unknown,
                TypeName = "RSSFeed_TemperaturNu",
                Address = addr
            };

            return ds;
        }

        private static DataSource CreateTemplate_SimpleFlatFile()
        {
            // The address is a fixed absolute file URI, and SourceType selects the character
            // separated flat file kind.
            DataSource ds = new DataSource()
            {
                Description = "Collects data from semicolon separated file.",
                Enabled = true,
                EngineeringUnit = "C°",
                ExpirationLimit = new TimeSpan(0, 30, 0),
                IsLightweight = false,
                LastRun = null,
                MaxValue = "80",
                MinValue = "-50",
                Name = "Simple Flat File",
                NextRun = null,
                Polling = new DataSourcePollingConfiguration()
                {
                    Rate = null,
                    Value = new TimeSpan(0, 10, 0),
                    Type = DataSourcePollScheduleType.Interval
                },
                SourceType = DataSourceType.CharSeparatedFlatFile,
                Status = DataSourceStatus.Unknown,
                TypeName = "FlatFile_Simple",
                Address = new Uri(@"file://C:/temp/test.txt", UriKind.Absolute)
            };

            // These file settings are named entries in the InternalParamStore rather than
            // DataSource properties. Each one is written as a string, including the separator, the
            // indexes and the True flag. They can only be set once ds exists, so they follow the
            // initializer.
            ds.InternalParamStore.SetStringParamValue("FlatFileType", "CharSeparated");
            ds.InternalParamStore.SetStringParamValue("Separator", ";");
            ds.InternalParamStore.SetStringParamValue("ValueRowIdx", "0");
            ds.InternalParamStore.SetStringParamValue("ValueFieldIdx", "0");
            ds.InternalParamStore.SetStringParamValue("DeleteWhenRead", "True");
            ds.InternalParamStore.SetStringParamValue("ValueDateSrc", "FileCreated");

            return ds;
        }

        private static DataSource CreateTemplate_Telldus()
        {
            // This template has no Address and turns off min/max evaluation with empty limits. Its
            // polling type is Undefined rather than Interval, although the 10 minute value is
            // still set.
            return new DataSource()
            {
                Description = "Collects data from Telldus API.",
                Enabled = true,
                EngineeringUnit = string.Empty,
                ExpirationLimit = new TimeSpan(0, 30, 0),
                IsLightweight = false,
                LastRun = null,
                MaxValue = string.Empty,
                MinValue = string.Empty,
                EvaluateMinMaxValues = false,
                Name = "Telldus API",
                NextRun = null,
                Polling = new DataSourcePollingConfiguration()
                {
                    Rate = null,
                    Value = new TimeSpan(0, 10, 0),
                    Type = DataSourcePollScheduleType.Undefined
                },
                SourceType = DataSourceType.TelldusRawEvent,
                Status = DataSourceStatus.Unknown,
                TypeName = "Telldus",
            };
        }

        private static DataSource CreateTemplate_ValueInjected()
        {
            // Uses the same defaults as the Telldus template, but with SourceType and TypeName set
            // to ValueInjected.
            return new DataSource()
            {
                Description = "Collects data from Telldus API.",
                Enabled = true,
                EngineeringUnit = string.Empty,
                ExpirationLimit = new TimeSpan(0, 30, 0),
                IsLightweight = false,
                LastRun = null,
                MaxValue = string.Empty,
                MinValue = string.Empty,
                EvaluateMinMaxValues = false,
                Name = "ValueInjected",
                NextRun = null,
                Polling = new DataSourcePollingConfiguration()
                {
                    Rate = null,
                    Value = new TimeSpan(0, 10, 0),
                    Type = DataSourcePollScheduleType.Undefined
                },
                SourceType = DataSourceType.ValueInjected,
                Status = DataSourceStatus.Unknown,
                TypeName = "ValueInjected",
            };
        }
    }
}
