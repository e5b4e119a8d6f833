/*
 * Exercises the server's data access classes against the database file. Each test saves rows built
 * from the typed datasets and reads them back through the same accessors. Tests filter on the id a
 * save returns, or on a fresh GUID, so their asserts do not depend on other rows in the shared
 * database. DeviceDataAccess.DeviceStateChanged is static, so the device test unsubscribes in a
 * finally block. The event test restores the thread culture it changes in the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.ExternalData.DataSources;
using WelreRel.Server.DataAccess.Invocation;
using WelreRel.Server.DataAccess.Schedules;
using WelreRel.Server.DataAccess.Schemas;
using Xunit;

namespace WelreRel.Tests
{
    /// <summary>
    /// The data layer's own accessors on Db/welreRel.server.db3, which the build makes from the
    /// shipped schema script.
    /// </summary>
    public class DataAccessTests
    {
        /// <summary>
        /// Builds a detached row in a new dataset. With id 0, SaveDevice is expected to insert and
        /// return a positive id; with an existing id, it updates that row. The group is left unset,
        /// so the stored row reads back with a null DeviceGroupID.
        /// </summary>
        private static DeviceData_V11.DevicesRow NewDevice(int id, int stateId)
        {
            var dr = new DeviceData_V11().Devices.NewDevicesRow();
            dr.DeviceID = id;
            dr.DeviceName = "Hall lamp";
            dr.DeviceTypeID = 1;
            dr.DeviceModeID = 2;
            dr.DeviceCurrentDeviceStateID = stateId;
            dr.DeviceEnabled = true;
            return dr;
        }

        [Fact]
        public void SavedDeviceIsUpdatedAndReportsOnlyARealStateChange()
        {
            var access = new DeviceDataAccess();
            var changes = new List<DeviceStateChangedArgs>();
            // The method group changes.Add matches the delegate, so each raised event is recorded
            // in the order it is raised.
            DeviceStateChangedDelegate handler = changes.Add;
            DeviceDataAccess.DeviceStateChanged += handler;
            try
            {
                // The insert, and the second save with the same state 1, must raise no event.
                int id = access.SaveDevice(NewDevice(0, 1));
                Assert.True(id > 0);
                Assert.Equal(id, access.SaveDevice(NewDevice(id, 1)));
                Assert.Empty(changes);

                // Moving the state from 1 to 2 must raise exactly one event.
                access.SaveDevice(NewDevice(id, 2));
                var change = Assert.Single(changes);
                // The id, the from-state and the to-state are compared as one array, so a swapped
                // from and to shows up in the failure message.
                Assert.Equal(new[] { id, 1, 2 }, new[] { change.DeviceID, change.FromDeviceStateId, change.ToDeviceStateId });

                // GetDevices reads the whole table, and the row is then picked out by the id that
                // SaveDevice returned.
                var stored = access.GetDevices().Devices.Single(d => d.DeviceID == id);
                Assert.Equal(2, stored.DeviceCurrentDeviceStateID);
                Assert.True(stored.IsDeviceGroupIDNull());
            }
            finally
            {
                // Without this, the static event would keep this test's list and keep adding to it
                // after an assert fails.
                DeviceDataAccess.DeviceStateChanged -= handler;
            }
        }

        [Fact]
        public void SavingNoDeviceIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new DeviceDataAccess().SaveDevice(null));
        }

        [Fact]
        public void ScheduleKeepsItsEntries()
        {
            var schedule = new DeviceData_V11().Schedules.NewSchedulesRow();
            schedule.ScheduleName = "Evenings";
            schedule.ScheduleEnabled = true;
            schedule.ScheduleIsGroupSchedule = false;
            // The returned id is the key that links the entries below to this schedule.
            int scheduleId = new ScheduleDataAccess().SaveSchedule(schedule);

            var entries = new ScheduleEntryDataAccess();
            foreach (var hour in new[] { 18, 23 })
            {
                var entry = new DeviceData_V11().ScheduleEntries.NewScheduleEntriesRow();
                // Entry id 0 marks each entry as new, so each of the two entries is inserted.
                entry.ScheduleEntryID = 0;
                entry.ScheduleEntryName = "At " + hour;
                entry.ScheduleEntryEnabled = true;
                entry.ScheduleEntryTimeTriggered = new DateTime(2024, 1, 1, hour, 0, 0);
                entry.ScheduleID = scheduleId;
                // The 18:00 entry gets action 2 and the 23:00 entry gets action 1. The read-back
                // below checks that this pairing survives the save.
                entry.DeviceActionID = hour == 18 ? 2 : 1;
                entries.SaveScheduleEntry(entry);
            }

            // Because ScheduleIsGroupSchedule is false, the schedule is expected in the
            // StdSchedule listing and not in the GroupSchedule listing.
            Assert.Contains(new ScheduleDataAccess().GetSchedules(ScheduleType.StdSchedule).Schedules, s => s.ScheduleID == scheduleId && s.ScheduleName == "Evenings");
            Assert.DoesNotContain(new ScheduleDataAccess().GetSchedules(ScheduleType.GroupSchedule).Schedules, s => s.ScheduleID == scheduleId);
            // The entries are filtered by schedule and sorted by time, so the test does not depend
            // on the order in which the table is read.
            var stored = entries.GetScheduleEntries().ScheduleEntries.Where(e => !e.IsScheduleIDNull() && e.ScheduleID == scheduleId).OrderBy(e => e.ScheduleEntryTimeTriggered).ToList();
            Assert.Equal(new[] { 18, 23 }, stored.Select(e => e.ScheduleEntryTimeTriggered.Hour));
            Assert.Equal(new[] { 2, 1 }, stored.Select(e => e.DeviceActionID));
        }

        [Fact]
        public void DataSourceValuesAreReadBackByPeriod()
        {
            var source = new ExternalData_V11().DataSources.NewDataSourcesRow();
            source.DataSourceName = "Outdoor temperature";
            source.DataSourceSourceType = "XML";
            source.DataSourceTypeName = "XmlFile_Simple";
            source.DataSourcePollScheduleType = "Interval";
            source.DataSourceEnabled = true;
            int sourceId = new DataSourceDataAccess().SaveDataSource(source);

            var values = new DataSourceValueDataAccess();
            for (int day = 1; day <= 3; day++)
            {
                var value = new ExternalData_V11().DataSourceValues.NewDataSourceValuesRow();
                value.DataSourceID = sourceId;
                // The values are 1.5, 3 and 4.5, written with the invariant culture so the decimal
                // point is '.' whatever the thread culture is.
                value.DataSourceValueString = (day * 1.5).ToString(System.Globalization.CultureInfo.InvariantCulture);
                value.DataSourceValueTimestamp = new DateTime(2024, 3, day, 12, 0, 0);
                value.DataSourceValueLocalTimestamp = value.DataSourceValueTimestamp;
                // Only the day-3 value is flagged as a failure value.
                value.DataSourceValueIsFailureValue = day == 3;
                values.SaveDataSourceValue(value);
            }

            // The half-open period from 2 March up to 4 March keeps days 2 and 3. That gives the
            // values "3" and "4.5", with failure flags false and true.
            var inPeriod = values.GetDataSourceValues().DataSourceValues
                .Where(v => v.DataSourceID == sourceId && v.DataSourceValueTimestamp >= new DateTime(2024, 3, 2) && v.DataSourceValueTimestamp < new DateTime(2024, 3, 4))
                .OrderBy(v => v.DataSourceValueTimestamp).ToList();
            Assert.Equal(new[] { "3", "4.5" }, inPeriod.Select(v => v.DataSourceValueString));
            Assert.Equal(new[] { false, true }, inPeriod.Select(v => v.DataSourceValueIsFailureValue));
        }

        [Fact]
        public void DataSourceInAGroupIsReadBackWithItsGroup()
        {
            var group = new ExternalData_V11().DataSourceGroups.NewDataSourceGroupsRow();
            group.DataSourceGroupName = "Indoor";
            int groupId = new DataSourceGroupDataAccess().SaveDataSourceGroup(group);
            var source = new ExternalData_V11().DataSources.NewDataSourcesRow();
            source.DataSourceName = "Hall temperature";
            source.DataSourceSourceType = "XML";
            source.DataSourceTypeName = "XmlFile_Simple";
            source.DataSourcePollScheduleType = "Interval";
            source.DataSourceEnabled = true;
            source.DataSourceGroupID = groupId;
            var access = new DataSourceDataAccess();
            int sourceId = access.SaveDataSource(source);

            // The group id is checked through both read methods, GetDataSources and
            // GetDataSourcesPreScript33.
            Assert.Equal(groupId, access.GetDataSources().DataSources.Single(d => d.DataSourceID == sourceId).DataSourceGroupID);
            Assert.Equal(groupId, access.GetDataSourcesPreScript33().DataSources.Single(d => d.DataSourceID == sourceId).DataSourceGroupID);
        }

        /// <summary>
        /// An event saved through the text batch under a culture whose dates are not ISO dates is
        /// found by the period delete, which takes its dates as parameters.
        /// </summary>
        [Fact]
        public void EventSavedThroughTheTextBatchIsDeletedByItsPeriod()
        {
            // The current culture is kept here so that finally can restore it for later code on
            // this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under en-US, 3 February 2001 formats as 2/3/2001, with the month first.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var access = new DeviceEventAccess();
                var dr = new InvocationData_V10().ScheduledDeviceEvents.NewScheduledDeviceEventsRow();
                // The event is at 16:05:06.5, so the delete window below runs from 16:05:05.5 to
                // 16:05:07.5.
                DateTime date = new DateTime(2001, 2, 3, 16, 5, 6, 500);
                // A fresh GUID as the source means only this test's event can match the assert.
                string source = Guid.NewGuid().ToString();
                dr.DeviceEventDate = date;
                dr.DeviceEventActionID = 2;
                dr.DeviceEventDeviceID = 1;
                dr.DeviceEventSource = source;
                var sb = new StringBuilder();
                // The builder appends the insert statement to sb, and Execute then runs that text
                // as it stands.
                access.BuildSQLQueryForSavingScheduledDeviceEvent(dr, ref sb);
                access.Execute(sb.ToString());

                access.DeleteScheduledEventsByPeriod(date.AddSeconds(-1), date.AddSeconds(1), source);
                // The event is gone only if the period delete matched both the stored date and the
                // source.
                Assert.DoesNotContain(access.GetScheduledDeviceEvents().ScheduledDeviceEvents, r => !r.IsDeviceEventSourceNull() && r.DeviceEventSource == source);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DeleteByIdRemovesOnlyTheStoredRowOnce()
        {
            var access = new DataSourceGroupDataAccess();
            var group = new ExternalData_V11().DataSourceGroups.NewDataSourceGroupsRow();
            group.DataSourceGroupName = "Weather";
            int id = access.SaveDataSourceGroup(group);

            // The first delete finds the row and reports true. The second finds nothing and is
            // expected to report false.
            Assert.True(access.DeleteDataSourceGroupById(id));
            Assert.DoesNotContain(access.GetDataSourceGroups().DataSourceGroups, g => g.DataSourceGroupID == id);
            Assert.False(access.DeleteDataSourceGroupById(id));
        }
    }
}
