/*
 * xUnit tests that drive the business layer against the test database. They cover schedule
 * calculation with sunrise and sunset, consumption accounting, the active mode at a start, refusal
 * of a second active scenario or mode, and rule relations under concurrent rebuilds. They also
 * cover a turn on through the TellStick wrapper, external event processing, schedule, link and
 * calendar persistence, settings events and the licence device limit. Most tests save uniquely
 * named entities of their own, but some change shared state: StaticStore, a process-wide
 * environment variable, and the Enabled flag of every device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.SunCalc.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.PowerConsumption;
using WelreRel.Server.BusinessAccess.Utils;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.States;
using WelreRel.Wrappers.Telldus;
using Xunit;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;
using DeviceActionEntry = WelreRel.Server.BusinessAccess.Invocation.DeviceActionEntry;
using InvocationBusinessInstances = WelreRel.Server.BusinessAccess.Invocation.BusinessInstances;

namespace WelreRel.Tests
{
    /// <summary>
    /// The business layer on the test database; each test saves its own devices.
    /// </summary>
    public class BusinessTests
    {
        /// <summary>
        /// Device type ids the tests rely on existing in the test database. NewDevice uses the
        /// switch type, and the external dim test overrides it with the dimmer type.
        /// </summary>
        private const int ArctechSelfLearningSwitchTypeId = 2;
        private const int ArctechSelfLearningDimmerTypeId = 3;

        /// <summary>
        /// Builds an unsaved, enabled device whose type and mode are IsLightweight objects carrying
        /// only an ID. The Guid suffix keeps names unique on the shared database across runs.
        /// Callers add NativeID, sun flags or consumption as each test needs.
        /// </summary>
        internal static Device NewDevice(string name)
        {
            return new Device
            {
                Name = name + " " + Guid.NewGuid(),
                DeviceCode = "123:1",
                Type = new DeviceType { ID = ArctechSelfLearningSwitchTypeId, IsLightweight = true },
                Mode = new DeviceMode { ID = 2, IsLightweight = true },
                DayRule = DayRule.Normal,
                Enabled = true
            };
        }

        [Fact]
        public void WeekdayScheduleTurnsOnOnFridayOnlyAndOffAtSunrise()
        {
            var device = NewDevice("Porch");
            device.TurnOffAtSunrise = true;
            // SaveDevice returns the new device id. The schedule link and the calculation both use
            // it.
            int deviceId = BusinessInstances.Device.SaveDevice(device, false);

            int scheduleId = BusinessInstances.Schedule.SaveSchedule(new Schedule { Name = "Weekdays " + deviceId, Enabled = true });
            var weekdays = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }.ToList();
            // Only the time of day of TimeTriggered is checked by this test: 06:00 with action 2,
            // which is the TurnOn action elsewhere in this file. The second entry turns off at
            // 22:00 with action 1.
            BusinessInstances.ScheduleEntry.SaveScheduleEntry(new ScheduleEntry { ScheduleId = scheduleId, Enabled = true, DaysOfWeek = weekdays,
                TimeTriggered = new DateTime(2000, 1, 1, 6, 0, 0), Action = new DeviceAction { ID = 2, IsLightweight = true } });
            BusinessInstances.ScheduleEntry.SaveScheduleEntry(new ScheduleEntry { ScheduleId = scheduleId, Enabled = true, DaysOfWeek = weekdays,
                TimeTriggered = new DateTime(2000, 1, 1, 22, 0, 0), Action = new DeviceAction { ID = 1, IsLightweight = true } });
            BusinessInstances.ScheduleDevice.SaveScheduleDeviceConnection(scheduleId, deviceId);

            // Friday 12 and Saturday 13 January 2024, at the seeded location (Stockholm).
            DateTime friday = new DateTime(2024, 1, 12);
            // Calculates for schedule mode id 1 from Friday midnight to two days on, so Friday and
            // Saturday are covered, with the default mode and no extra actions.
            DeviceEvent[] events = BusinessInstances.ScheduleCalcAccess.GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                deviceId, 1, friday, friday.AddDays(2), ScheduleCalculationMode.Default, new DeviceAction[0]);

            // The expected sunrise comes from SunCalcHelper at GeoUtils' coordinates, so it
            // follows whatever location the database holds.
            DateTime sunrise = SunCalcHelper.GetSunEventSetByDate(GeoUtils.GetCoordinates(), friday).Sunrise;
            // The 22:00 turn off repeats the state the sunrise turn off gave, so it merges away;
            // Saturday has no events.
            Assert.Equal(new[] { friday.AddHours(6), sunrise }, events.Select(e => e.Date).OrderBy(d => d).ToArray());
            // In January the sunrise comes after 06:00, so sorted by date the actions read 2 (turn
            // on) then 1 (turn off).
            Assert.Equal(new[] { 2, 1 }, events.OrderBy(e => e.Date).Select(e => e.Action.ID).ToArray());
        }

        /// <summary>
        /// A daily turn off at 10:00, while the sun is up, on a device that turns on at sunset and
        /// off at sunrise: Friday's sunset turns it on and Saturday's sunrise turns it off.
        /// </summary>
        [Fact]
        public void DaytimeTurnOffIsFollowedByATurnOnAtSunsetAndATurnOffAtTheNextSunrise()
        {
            var device = NewDevice("Garden");
            device.TurnOnAtSunset = true;
            device.TurnOffAtSunrise = true;
            int deviceId = BusinessInstances.Device.SaveDevice(device, false);
            int scheduleId = BusinessInstances.Schedule.SaveSchedule(new Schedule { Name = "Daily off " + deviceId, Enabled = true });
            // Every weekday value of DayOfWeek is listed, so the 10:00 turn off applies daily.
            BusinessInstances.ScheduleEntry.SaveScheduleEntry(new ScheduleEntry { ScheduleId = scheduleId, Enabled = true, DaysOfWeek = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList(),
                TimeTriggered = new DateTime(2000, 1, 1, 10, 0, 0), Action = new DeviceAction { ID = 1, IsLightweight = true } });
            BusinessInstances.ScheduleDevice.SaveScheduleDeviceConnection(scheduleId, deviceId);

            DateTime friday = new DateTime(2024, 1, 12);
            DeviceEvent[] events = BusinessInstances.ScheduleCalcAccess.GetCalculatedDeviceEventsByDeviceIdAndScheduleModeId(
                deviceId, 1, friday, friday.AddDays(2), ScheduleCalculationMode.Default, new DeviceAction[0]);

            // Checks presence only, so other events, such as the 10:00 turn offs, may also be in
            // the list. Friday's sunset must bring action 2.
            Assert.Contains(events, e => e.Action.ID == 2 && e.Date == SunCalcHelper.GetSunEventSetByDate(GeoUtils.GetCoordinates(), friday).Sunset);
            // The turn off belongs to Saturday's sunrise, computed for friday.AddDays(1), not to
            // Friday's.
            Assert.Contains(events, e => e.Action.ID == 1 && e.Date == SunCalcHelper.GetSunEventSetByDate(GeoUtils.GetCoordinates(), friday.AddDays(1)).Sunrise);
        }

        [Fact]
        public void ConsumptionChargesEachPeriodAtTheStateItWasIn()
        {
            var device = NewDevice("Lamp");
            device.PowerConsumptionOnW = 60;
            device.PowerConsumptionIdleW = 2;
            // The saved id is written back into the device, so the tracker and the summary refer
            // to the stored row.
            device.ID = BusinessInstances.Device.SaveDevice(device, false);
            var tracker = new ConsumptionTracker();
            // Starts three hours back, so the last event lands at about now and all three lie in
            // the past.
            DateTime start = DateTime.Now.AddHours(-3);
            // State 2 (on) at the start, state 1 (off) an hour later, and state 2 at start+3h,
            // which closes the off period.
            tracker.StoreEvent(device, 2, null, start);
            tracker.StoreEvent(device, 1, null, start.AddHours(1));
            tracker.StoreEvent(device, 2, null, start.AddHours(3));

            // Turns the tracked events into stored consumption. The summary is then read back from
            // the database for this device alone.
            new ConsumptionCalculator(new DevicePowerConsumptionDataAccess(), tracker).ProcessAndStoreTrackedConsumptionEvents();

            // 1 h on at 60 W and 2 h off at 2 W.
            Assert.Equal(0.064m, new ConsumptionAccess().GetDeviceConsumptionSummaryByDeviceId(device.ID, false).TotalKwh);
        }

        /// <summary>
        /// At a start the active mode is not yet in StaticStore: the first calculation still uses
        /// the schedule that belongs to the active mode.
        /// </summary>
        [Fact]
        public void FirstCalculationAfterAStartUsesTheActiveModesSchedule()
        {
            int deviceId = BusinessInstances.Device.SaveDevice(NewDevice("Hall"), false);
            int scheduleId = BusinessInstances.Schedule.SaveSchedule(new Schedule { Name = "Mode " + deviceId, Enabled = true });
            BusinessInstances.ScheduleEntry.SaveScheduleEntry(new ScheduleEntry { ScheduleId = scheduleId, Enabled = true, DaysOfWeek = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList(),
                TimeTriggered = new DateTime(2000, 1, 1, 6, 0, 0), Action = new DeviceAction { ID = 2, IsLightweight = true } });
            BusinessInstances.ScheduleDevice.SaveScheduleDeviceConnection(scheduleId, deviceId);
            // Links the schedule to whichever mode is active now. The later calculation has to
            // find that mode by itself.
            BusinessInstances.ScheduleModeSchedule.SaveScheduleModeScheduleConnection(BusinessInstances.ScheduleMode.GetActiveScheduleMode().ID, scheduleId);
            // With -1 StaticStore holds no active mode, as after a start. This static value stays
            // set for later tests.
            StaticStore.ActiveScheduleModeId = -1;

            // Uses tomorrow so that the 06:00 event lies in the future whenever the test runs.
            DateTime tomorrow = DateTime.Today.AddDays(1);
            var deviceAccess = BusinessInstances.Device;
            var events = InvocationBusinessInstances.DeviceEvent;
            // The window runs from tomorrow's midnight to one millisecond before the next, which
            // is exactly one day.
            events.RecalcDeviceEvents(ref deviceAccess, tomorrow, tomorrow.AddDays(1).AddMilliseconds(-1), false);

            Assert.Contains(events.GetScheduledDeviceEventsByPeriod(tomorrow, tomorrow.AddDays(1)), e => e.Date == tomorrow.AddHours(6) && e.Devices.Any(d => d.ID == deviceId));
        }

        [Fact]
        public void ARejectedSaveOfAnActiveScenarioOrModeLeavesTheActiveOneActive()
        {
            Scenario scenario = BusinessInstances.Scenario.GetActiveScenario();
            // The scenario copies the active scenario's name and gets a fresh 8-character
            // abbreviation from a Guid, with Active set.
            Assert.Throws<InvalidOperationException>(() => BusinessInstances.Scenario.SaveScenario(new Scenario { Name = scenario.Name, Abbreviation = Guid.NewGuid().ToString("N").Substring(0, 8), Active = true, Enabled = true }));
            Assert.Equal(scenario.ID, BusinessInstances.Scenario.GetActiveScenario().ID);

            ScheduleMode mode = BusinessInstances.ScheduleMode.GetActiveScheduleMode();
            Assert.Throws<InvalidOperationException>(() => BusinessInstances.ScheduleMode.SaveScheduleMode(new ScheduleMode { Name = mode.Name, Abbreviation = Guid.NewGuid().ToString("N").Substring(0, 8), Active = true, Enabled = true }));
            Assert.Equal(mode.ID, BusinessInstances.ScheduleMode.GetActiveScheduleMode().ID);
        }

        /// <summary>
        /// While another thread rebuilds the rule relations, a scenario bound to rules stays bound
        /// for a reader.
        /// </summary>
        [Fact]
        public void ScenarioStaysBoundToRulesWhileTheRelationsAreRebuilt()
        {
            // Binds scenario id 99 to an empty rule set held only in the pool. No scenario is
            // saved under that id.
            var ruleSets = new[] { new EntityRuleSet { EntityId = 99, EntityTypeName = typeof(Scenario).FullName, Rules = new List<EntityRule>(), RuleSets = new List<EntityRuleSet>() } };
            // Built once before the reader starts, so the first read already sees the binding.
            RuleRelationsPool.UpdateRelations(ref ruleSets);
            bool stop = false, alwaysBound = true;
            // Rebuilds the relations from the same rule sets in a tight loop until stop is set.
            var rebuild = new Thread(() => { while (!stop) RuleRelationsPool.UpdateRelations(ref ruleSets); });
            rebuild.Start();
            try
            {
                // Up to 200000 reads, ending at the first one that finds the scenario unbound.
                for (int i = 0; i < 200000 && alwaysBound; i++)
                    alwaysBound = RuleRelationsPool.IsScenarioBoundToRules(99);
            }
            finally
            {
                // Setting stop and then calling Join ends the rebuilding thread before the pool is
                // rebuilt once more with the parameterless overload.
                stop = true;
                rebuild.Join();
                RuleRelationsPool.UpdateRelations();
            }
            Assert.True(alwaysBound);
        }

        [Fact]
        public void TurnOnGoesThroughTheWrapperToTheTellStick()
        {
            // A fresh temporary directory per run, named with a Guid. The test later reads
            // tellstick-commands.log from it.
            string standInDir = Path.Combine(Path.GetTempPath(), "tellstick-" + Guid.NewGuid());
            Directory.CreateDirectory(standInDir);
            // Set before the wrapper is used. The variable is process-wide and is not reset
            // afterwards.
            Environment.SetEnvironmentVariable("TELLDUS_STANDIN_DIR", standInDir);
            var tellStick = TellStickWrapper_V30.Instance;
            // Registers a native device with the arctech self-learning switch protocol and model.
            // Its returned id ties the test device to it.
            int nativeId = tellStick.tdAddDevice();
            tellStick.tdSetName(nativeId, "Hall");
            tellStick.tdSetProtocol(nativeId, "arctech");
            tellStick.tdSetModel(nativeId, "selflearning-switch");

            var device = NewDevice("Hall");
            device.NativeID = nativeId.ToString();
            // The device is never saved. PerformAction is given action 2, named TurnOn, together
            // with the device object.
            new InvocationEngine().PerformAction(new DeviceActionEntry { Device = device, Action = new DeviceAction { ID = 2, Name = "TurnOn" } });

            Assert.Contains("turnon device " + nativeId, File.ReadAllText(Path.Combine(standInDir, "tellstick-commands.log")));
        }

        /// <summary>
        /// The TellStick reports a method the mapping does not know (no featured event) for one
        /// dimmer, then a dim to 40 for another: the first fails its pass and leaves the queue, the
        /// next pass records the dimmed one as on at 40.
        /// </summary>
        [Fact]
        public void ExternalDimIsRecordedAsOnAtItsLevelAfterAnEventThatFailed()
        {
            // Two dimmers, each with a random hex NativeID, both starting in state 1.
            var deviceIds = new[] { "Unknown", "Dimmed" }.Select(name =>
            {
                var device = NewDevice(name);
                device.NativeID = Guid.NewGuid().ToString("N");
                device.CurrentState = new DeviceState { ID = 1, IsLightweight = true };
                device.Type = new DeviceType { ID = ArctechSelfLearningDimmerTypeId, IsLightweight = true };
                return BusinessInstances.Device.SaveDevice(device, false);
            }).ToArray();
            var processor = new ExternalEventProcessor(BusinessInstances.Device, InvocationBusinessInstances.DeviceEvent, DataCollection.BusinessInstances.DataSource, DataCollection.BusinessInstances.DataSourceValue);
            // Queues one state-change event per device, each looked up by its NativeID. Only the
            // second carries DimPercent, though both give level 40.
            foreach (int id in deviceIds)
                processor.HandleInterceptedEvent(new NativeDeviceEvent { Source = "TelldusAPI", Operation = EntityOperationType.StateChange, NativeID = BusinessInstances.Device.GetDeviceById(id).NativeID,
                    FeaturedEvent = id == deviceIds[0] ? (DeviceFeature?)null : DeviceFeature.DimPercent, FeaturedDimLevel = 40, Timestamp = DateTime.Now, ProcessingConditionType = EventProcessingConditionType.None });

            // The first pass must fail with exactly a NullReferenceException. The second pass
            // handles what is left.
            Assert.Throws<NullReferenceException>(() => processor.ProcessQueue());
            processor.ProcessQueue();

            Device dimmed = BusinessInstances.Device.GetDeviceById(deviceIds[1]);
            // The dim is stored as state 2, the same state the tests turn on with, at level 40.
            Assert.Equal(2, dimmed.CurrentState.ID);
            Assert.Equal(40, dimmed.CurrentDimLevel);
            // Nothing is waiting afterwards, so the failed event was not queued again.
            Assert.False(processor.QueueRequiresProcessing);
        }

        [Fact]
        public void GroupScheduleIsDeletedWithItsDeviceLinks()
        {
            int deviceId = BusinessInstances.Device.SaveDevice(NewDevice("Hall"), false);
            var groupSchedules = BusinessInstances.GroupSchedule;
            int scheduleId = groupSchedules.SaveSchedule(new GroupSchedule { Name = "Group " + deviceId, Enabled = true });
            // The device link is saved through ScheduleDevice, using the group schedule's id.
            BusinessInstances.ScheduleDevice.SaveScheduleDeviceConnection(scheduleId, deviceId);
            Assert.Contains(groupSchedules.GetSchedules(), g => g.ID == scheduleId);

            // The call must report true for this option.
            Assert.True(groupSchedules.DeleteScheduleByIdWithOptions(scheduleId, DeletionOption.ChildEntitiesLosingTheirParent));

            Assert.DoesNotContain(groupSchedules.GetSchedules(), g => g.ID == scheduleId);
            // Deleting the schedule also removed its device links.
            Assert.Empty(BusinessInstances.ScheduleDevice.GetScheduleDevicesByScheduleId(scheduleId));
        }

        /// <summary>
        /// A schedule's link to a device that was deleted on its own is still deleted.
        /// </summary>
        [Fact]
        public void LinkToADeletedDeviceIsDeleted()
        {
            int deviceId = BusinessInstances.Device.SaveDevice(NewDevice("Shed"), false);
            int scheduleId = BusinessInstances.Schedule.SaveSchedule(new Schedule { Name = "Shed " + deviceId, Enabled = true });
            BusinessInstances.ScheduleDevice.SaveScheduleDeviceConnection(scheduleId, deviceId);
            // The device goes first, on its own, while its schedule link still exists.
            Assert.True(BusinessInstances.Device.DeleteDeviceById(deviceId, false));

            // Deleting the now dangling link still reports true and leaves the schedule with no
            // links.
            Assert.True(BusinessInstances.ScheduleDevice.DeleteScheduleDeviceConnection(scheduleId, deviceId));
            Assert.Empty(BusinessInstances.ScheduleDevice.GetScheduleDevicesByScheduleId(scheduleId));
        }

        [Fact]
        public void CalendarDefinitionWithoutAMonthIsReadBack()
        {
            var calendar = BusinessInstances.CalendarDate;
            // The definition has Day 1 and no Month.
            int id = calendar.SaveCalendarDateDefinition(new CalendarDateDefinition { Name = "Every first", Day = 1, TypeOfDay = TypeOfDay.Holiday });
            try
            {
                // Assert.Single finds the one definition with this id and returns it, so its Month
                // can be checked.
                Assert.Null(Assert.Single(calendar.GetCalendarDateDefinitions(), c => c.ID == id).Month);
            }
            finally
            {
                // Deletes in finally, so the definition does not stay in the database when the
                // assert fails.
                calendar.DeleteCalendarDateDefinitionById(id);
            }
        }

        [Fact]
        public void SystemStateIsStoredAndARefusedSettingIsNotAnnouncedAsSaved()
        {
            string name = "State " + Guid.NewGuid();
            BusinessInstances.SystemState.SaveSystemState(name, "on");
            // Reads back through SystemStateDataAccess directly, not through the business layer.
            Assert.Contains(new SystemStateDataAccess().GetSystemStates().SystemStates, r => r.SystemStateName == name && r.SystemStateValue == "on");

            int announced = 0;
            var settings = BusinessInstances.SystemSetting;
            // Counts every EntitySaved event raised while the refused save runs.
            EventHandler<EntityStorageEventArgs<SystemSetting>> count = (sender, e) => announced++;
            settings.EntitySaved += count;
            try
            {
                // This setting name and value must be refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => settings.SaveSystemSetting(new SystemSetting { Name = "SupportServicesBaseAddress", Value = "http://127.0.0.1/" }));
            }
            finally
            {
                // Detached in finally, so the handler does not stay on the shared business
                // instance.
                settings.EntitySaved -= count;
            }
            Assert.Equal(0, announced);
        }

        [Fact]
        public void WithoutLicenceTheServerDisablesDevicesBeyondFive()
        {
            var settings = BusinessInstances.SystemSetting;
            var devices = BusinessInstances.Device;
            // Disables every enabled device first, so only the six new ones are enabled when the
            // limit is checked. Earlier devices stay disabled after the test.
            foreach (var enabled in devices.GetDevices().Where(d => d.Enabled))
            {
                enabled.Enabled = false;
                devices.SaveDevice(enabled, false);
            }
            int[] ids = Enumerable.Range(0, 6).Select(i => devices.SaveDevice(NewDevice("Lamp " + i), false)).ToArray();

            // The check must return true while adjusting the devices.
            Assert.True(new LicenseHelper(ref settings, ref devices).CheckLicenseAndAdjustDevices());

            var saved = devices.GetDevices().Where(d => ids.Contains(d.ID)).ToList();
            // Of the six new devices five stay enabled, and exactly one is disabled with
            // DisabledByServer set.
            Assert.Equal(5, saved.Count(d => d.Enabled));
            Assert.Single(saved, d => !d.Enabled && d.DisabledByServer);
        }
    }
}
