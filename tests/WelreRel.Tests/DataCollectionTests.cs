/*
 * Tests the data collection layer: rule evaluation with hysteresis, last valid values, storage
 * limits, a file-system watcher, and collectors for flat files, XML and a feed. Tests that go
 * through DataCollection.BusinessInstances write to the shared database and use sources named with
 * a fresh GUID. Collector tests instead build a source in memory with a fixed ID and read a
 * GUID-named temporary file through CollectorFactory. The Collect helper deletes that file before
 * it returns the collector's values, so the values must already be held by the collector at that
 * point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DataSources.FlatFiles;
using WelreRel.Common.Entities.DataSources.Xml;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using WelreRel.Server.BusinessAccess.DataCollection.Factories;
using Xunit;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Tests
{
    public class DataCollectionTests
    {
        /// <summary>
        /// Rule "value > 20" with hysteresis 2, so the band is 18..20. The newest reading, 19, lies
        /// in the band: after 21 the rule stays fulfilled, after 17 it stays unfulfilled. With no
        /// margin, "value >= 20" is fulfilled by 20. Runs on the database (Db/welreRel.server.db3
        /// with the dataLayer and businessLayer settings).
        /// </summary>
        [Fact]
        public void HysteresisKeepsTheRuleStateWhileTheValueIsInTheBand()
        {
            // Each call creates its own source, so the two value histories do not mix.
            Assert.True(EvaluateGreaterThan20(older: "21", newer: "19"));
            Assert.False(EvaluateGreaterThan20(older: "17", newer: "19"));
            DateTime now = DateTime.Now;
            // The value is five minutes old and expires in an hour, so it is still current at now.
            var twenty = new DataSourceValue { Value = "20", Timestamp = now.AddMinutes(-5), LocalTimestamp = now, Expires = now.AddHours(1) };
            // This call runs directly, without the database, with the threshold list {20} and a
            // history of one value of 20.
            Assert.True(HysteresisEvaluationEngine.EvaluateByHysteresisValue(now, 20, 0, EntityRuleOperator.GreaterThanOrEqual, new List<decimal> { 20 }, new List<DataSourceValue> { twenty }, TimeSpan.Zero));
        }

        private static bool EvaluateGreaterThan20(string older, string newer)
        {
            DateTime now = DateTime.Now;
            // With no storage limit and no limit data, both values saved below are kept.
            int id = InjectedSource(StorageLimitType.Undefined, null);
            // The older value is ten minutes old and the newer one five minutes old. Timestamp
            // sets their order, while LocalTimestamp is the same for both.
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = id, Value = older, Timestamp = now.AddMinutes(-10), LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.Internal);
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = id, Value = newer, Timestamp = now.AddMinutes(-5), LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.Internal);

            // EntityId is the new source's id as text, so the rule reads that source's values.
            var rule = new EntityRule { EntityTypeName = typeof(DataSource).FullName, EntityId = id.ToString(), Operator = EntityRuleOperator.GreaterThan, Values = new List<string> { "20" }, Hysteresis = "2" };
            var ruleSet = new EntityRuleSet { Operation = LogicalOperation.And, Rules = new List<EntityRule> { rule } };
            // An And set with one rule is fulfilled exactly when that rule is.
            return DataCollection.BusinessInstances.RuleSetEvaluation.Evaluate(ruleSet, now).Fulfilled;
        }

        /// <summary>
        /// The last valid value of a source with bounds skips a newer value that is not a number.
        /// </summary>
        [Fact]
        public void LastValidValueSkipsANewerValueThatIsNotANumber()
        {
            DateTime now = DateTime.Now;
            // The bounds 0 and 100 are set here. The "n/a" value saved below is five minutes newer
            // than "50".
            int id = DataCollection.BusinessInstances.DataSource.SaveDataSource(new DataSource { Name = "Bounded " + Guid.NewGuid(), TypeName = "ValueInjected", SourceType = DataSourceType.ValueInjected,
                Enabled = true, ExpirationLimit = TimeSpan.FromHours(1), Polling = new DataSourcePollingConfiguration { Type = DataSourcePollScheduleType.Undefined }, MinValue = "0", MaxValue = "100" });
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = id, Value = "50", Timestamp = now.AddMinutes(-10), LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.Internal);
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = id, Value = "n/a", Timestamp = now.AddMinutes(-5), LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.Internal);

            // With true as the second argument, the expected result is "50": the newer "n/a" is
            // passed over.
            Assert.Equal("50", DataCollection.BusinessInstances.DataSource.GetDataSourceValueLastCollectedByDataSourceId(id, true).Value);
        }

        /// <summary>
        /// Saves an injected source with a unique name and returns its new id. Polling is Undefined
        /// because the tests push values in with SaveDataSourceValue.
        /// </summary>
        internal static int InjectedSource(StorageLimitType limit, string limitData)
        {
            return DataCollection.BusinessInstances.DataSource.SaveDataSource(new DataSource { Name = "Injected " + Guid.NewGuid(), TypeName = "ValueInjected", SourceType = DataSourceType.ValueInjected,
                Enabled = true, ExpirationLimit = TimeSpan.FromHours(1), Polling = new DataSourcePollingConfiguration { Type = DataSourcePollScheduleType.Undefined },
                StorageLimitType = limit, StorageLimitDataString = limitData });
        }

        /// <summary>
        /// The daily re-initialisation keeps, of a value two hours old and a new one, both for a
        /// source with no limit, the newest for a count of 1 and the new one for a span of an hour.
        /// </summary>
        [Fact]
        public void ReinitialisationKeepsTheValuesEachStorageLimitAllows()
        {
            var limits = new[] { StorageLimitType.Undefined, StorageLimitType.MaxCount, StorageLimitType.Timespan };
            // MaxCount gets "1". Undefined and Timespan both get "01:00:00", yet Undefined still
            // keeps both values, so limit data has no effect without a limit type.
            int[] ids = Array.ConvertAll(limits, limit => InjectedSource(limit, limit == StorageLimitType.MaxCount ? "1" : "01:00:00"));
            var values = DataCollection.BusinessInstances.DataSourceValue;
            DateTime now = DateTime.Now;
            // Each source gets a value two hours old and then one from now. The value text is the
            // number of hours ago.
            foreach (int id in ids)
                foreach (int hoursAgo in new[] { 2, 0 })
                    values.SaveDataSourceValue(new DataSourceValue { DataSourceID = id, Value = hoursAgo.ToString(), Timestamp = now.AddHours(-hoursAgo), LocalTimestamp = now.AddHours(-hoursAgo), Expires = now.AddHours(1) }, SourceType.Internal);

            // The counts are checked only after this call.
            values.ReinitializeAutoIncrementCounter();

            DataSourceValue[] kept = values.GetDataSourceValues();
            // Expected counts are 2, 1 and 1: no limit keeps both values, a count of 1 keeps one,
            // and a one-hour span drops the two-hour-old value.
            Assert.Equal(new[] { 2, 1, 1 }, Array.ConvertAll(ids, id => kept.Count(v => v.DataSourceID == id)));
            // Only one value is left for each of these two sources, so Last returns that value. It
            // must be "0", the one saved now.
            Assert.Equal("0", kept.Last(v => v.DataSourceID == ids[1]).Value);
            Assert.Equal("0", kept.Last(v => v.DataSourceID == ids[2]).Value);
        }

        /// <summary>
        /// A file-system watcher made for a source added while the server runs collects the file
        /// when it is written, with sources without an address (injected) among the sources.
        /// </summary>
        [Fact]
        public void WatchedFileIsCollectedWhenWritten()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // The time is taken before the sources are saved, so the check below, which is given
            // this time, sees both sources as new.
            DateTime before = DateTime.Now;
            // A source without an Address is among the sources the watcher engine checks.
            InjectedSource(StorageLimitType.Undefined, null);
            int id = DataCollection.BusinessInstances.DataSource.SaveDataSource(new CharSeparatedFlatFileDataSource { Name = "Watched " + Guid.NewGuid(), TypeName = "FlatFile_Simple",
                SourceType = DataSourceType.CharSeparatedFlatFile, Enabled = true, ExpirationLimit = TimeSpan.FromHours(1), Address = new Uri(Path.Combine(folder, "w.txt")),
                FieldSeparator = ";", ValueRowIdx = 0, ValueFieldIdx = 1, ValueDateSrc = DataSourceValueDateSourceType.FileRead, DeleteWhenRead = false,
                Polling = new DataSourcePollingConfiguration { Type = DataSourcePollScheduleType.WhenModified } });
            // The file is written only after this call, so the value can come only from the
            // watcher reacting to the write.
            new FileSystemWatcherEngine(DataCollectorEngine.Instance).CheckForChangedDataSourcesAndHandleChanged(before);

            // Row 0 split on ';' gives field 1 as "42.5".
            File.WriteAllText(Path.Combine(folder, "w.txt"), "Hall;42.5\r\n");
            DataSourceValue value = null;
            // Polls up to 50 times, 100 ms apart, so about five seconds in all. The sleep runs
            // after each try that finds nothing.
            for (int i = 0; i < 50 && value == null; i++, Thread.Sleep(100))
                value = DataCollection.BusinessInstances.DataSourceValue.GetDataSourceValues().FirstOrDefault(v => v.DataSourceID == id);
            // The folder is removed before the assert, so a failing assert does not leave it
            // behind.
            Directory.Delete(folder, true);
            // value?.Value is null when nothing was collected, so a timeout fails as a value
            // mismatch rather than with a NullReferenceException.
            Assert.Equal("42.5", value?.Value);
        }

        [Fact]
        public void FlatFileCollectorReadsTheValueAndItsDateFromTheRow()
        {
            // Row 0 split on ';' gives "Outdoor", "21.5 C" and "2011-03-01 12:30". Field 1 is the
            // value and field 2 is the date.
            var ds = new CharSeparatedFlatFileDataSource { ID = 7, TypeName = "FlatFile_Simple", SourceType = DataSourceType.CharSeparatedFlatFile, ExpirationLimit = TimeSpan.FromHours(1),
                                                           Address = TempFile("Outdoor;21.5 C;2011-03-01 12:30\r\n"), FieldSeparator = ";", ValueRowIdx = 0, ValueFieldIdx = 1,
                                                           ValueDateSrc = DataSourceValueDateSourceType.InContent, ValueDateRowIdx = 0, ValueDateFieldIdx = 2, DeleteWhenRead = false };

            DataSourceValue value = Assert.Single(Collect(ds));
            Assert.Equal("21.5", value.Value);
            // RawValue keeps the field as read, while Value holds only the number.
            Assert.Equal("21.5 C", value.RawValue);
            Assert.Equal(new DateTime(2011, 3, 1, 12, 30, 0), value.Timestamp);
            // Expires is the timestamp plus ExpirationLimit: 12:30 plus one hour gives 13:30.
            Assert.Equal(new DateTime(2011, 3, 1, 13, 30, 0), value.Expires);
        }

        /// <summary>
        /// On a position based row a field length of -1 reads the field to the end of the row.
        /// </summary>
        [Theory]
        [InlineData("2011-03-01 12:30 21.5", 17, -1, 0, 16)]
        [InlineData("21.5 2011-03-01 12:30", 0, 4, 5, -1)]
        public void PositionBasedCollectorReadsAFieldOfLengthMinusOneToTheEndOfTheRow(string row, int valueStart, int valueLength, int dateStart, int dateLength)
        {
            // In the first row, the value starts at 17 and runs to the end ("21.5"), and the date
            // is the first 16 characters. In the second row, the value is the first 4 characters,
            // and the date starts at 5 and runs to the end.
            var ds = new PositionBasedFlatFileDataSource { ID = 10, TypeName = "FlatFile_Simple", SourceType = DataSourceType.PositionBasedFlatFile, ExpirationLimit = TimeSpan.FromHours(1),
                                                           Address = TempFile(row), ValueRowIdx = 0, ValuePosStart = valueStart, ValueFieldLength = valueLength, ValueDateSrc = DataSourceValueDateSourceType.InContent,
                                                           ValueDateRowIdx = 0, ValueDatePosStart = dateStart, ValueDateFieldLength = dateLength, DeleteWhenRead = false };

            DataSourceValue value = Assert.Single(Collect(ds));
            Assert.Equal("21.5", value.Value);
            Assert.Equal(new DateTime(2011, 3, 1, 12, 30, 0), value.Timestamp);
        }

        /// <summary>
        /// A flat file read over http, from a listener on a free loopback port, is dated by the
        /// time it was read.
        /// </summary>
        [Fact]
        public void FlatFileReadOverHttpIsDatedByTheTimeItWasRead()
        {
            // HttpListener requires each prefix to end with '/'.
            string address = FrameworkServiceTests.FreeLoopbackAddress() + "/";
            var web = new HttpListener();
            web.Prefixes.Add(address);
            web.Start();
            // Handles a single request and answers it with the same body whatever path was asked
            // for.
            web.BeginGetContext(result =>
            {
                HttpListenerContext context = web.EndGetContext(result);
                byte[] body = Encoding.UTF8.GetBytes("Outdoor;21.5\r\n");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            // Taken before collecting, this is the lower bound for the timestamp the collector
            // assigns.
            DateTime before = DateTime.Now;
            var ds = new CharSeparatedFlatFileDataSource { ID = 11, TypeName = "FlatFile_Simple", SourceType = DataSourceType.CharSeparatedFlatFile, ExpirationLimit = TimeSpan.FromHours(1),
                                                           Address = new Uri(address + "outdoor.txt"), FieldSeparator = ";", ValueRowIdx = 0, ValueFieldIdx = 1,
                                                           ValueDateSrc = DataSourceValueDateSourceType.FileModified, DeleteWhenRead = false };
            // Collect runs to completion here, so the listener is stopped only after the single
            // request has been answered.
            AbstractCollector collector = CollectorFactory.CreateCollector(ds);
            Assert.True(collector.Collect());
            web.Stop();

            DataSourceValue value = Assert.Single(collector.GetCollectedValues());
            Assert.Equal("21.5", value.Value);
            Assert.InRange(value.Timestamp, before, DateTime.Now);
        }

        [Fact]
        public void XmlCollectorReadsEveryNodeOfTheXPath()
        {
            // There are two station nodes, and the second holds "-2 C".
            Uri address = TempFile("<weather><station><temp>4.5</temp></station><station><temp>-2 C</temp></station></weather>");
            // The file's write time is read before collecting, because Collect deletes the file.
            DateTime written = File.GetLastWriteTime(address.LocalPath);
            var ds = new StandardXmlDataSource { ID = 8, TypeName = "XmlFile_Simple", SourceType = DataSourceType.XML, DeleteWhenRead = false, Address = address,
                                                 ValueLocatorType = XmlDataLocatorType.XPath, ValueXPath = "/weather/station/temp", ValueDateSrc = DataSourceValueDateSourceType.FileModified };

            DataSourceValue[] values = Collect(ds);
            // The nodes give values in document order, and the unit is dropped from "-2 C".
            Assert.Equal(new[] { "4.5", "-2" }, Array.ConvertAll(values, v => v.Value));
            // With FileModified, the timestamp is expected to equal the file's last write time.
            Assert.Equal(written, values[0].Timestamp);
        }

        [Fact]
        public void TemperaturNuCollectorGivesOneValuePerStation()
        {
            // Only TypeName, SourceType and Address are set. Each item in the feed is expected to
            // give one value, in feed order.
            var ds = new DataSource { ID = 9, TypeName = "RSSFeed_TemperaturNu", SourceType = DataSourceType.XML,
                                      Address = TempFile("<rss version='2.0'><channel><title>Temperatur.nu</title>" +
                                                         "<item><title>Uppsala</title><uniqueId>12</uniqueId><temperature>-3.5</temperature><lastUpdate>2024-01-05 10:00</lastUpdate></item>" +
                                                         "<item><title>Kiruna</title><uniqueId>13</uniqueId><temperature>-20.1</temperature><lastUpdate>2024-01-05 10:05</lastUpdate></item></channel></rss>") };

            DataSourceValue[] values = Collect(ds);
            Assert.Equal(2, values.Length);
            Assert.Equal("-20.1", values[1].Value);
            Assert.Equal(new DateTime(2024, 1, 5, 10, 5, 0), values[1].Timestamp);
            // The item's title is expected to be stored as the value's Station parameter.
            Assert.Equal("Kiruna", values[1].InternalParamStore.GetStringParamValue("Station"));
        }

        /// <summary>
        /// Asserts that collecting succeeded, deletes the source file, then returns the values the
        /// collector already holds.
        /// </summary>
        private static DataSourceValue[] Collect(DataSource ds)
        {
            AbstractCollector collector = CollectorFactory.CreateCollector(ds);
            Assert.True(collector.Collect());
            File.Delete(ds.Address.LocalPath);
            return collector.GetCollectedValues();
        }

        private static Uri TempFile(string content)
        {
            // The GUID file name keeps tests from sharing files. The Uri is a file Uri, so
            // ds.Address.LocalPath gives the path back for deletion.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(path, content);
            return new Uri(path);
        }
    }
}
