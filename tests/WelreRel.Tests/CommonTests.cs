/*
 * Checks calculations in the shared library that need no database: license status, sun events,
 * device codes, graphs, controller flags, calendar dates, device type conversion, cloning and
 * rule-set text. Each test builds its input inline, calls one method and asserts on the result, so
 * the tests share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelreRel.Common.Engines;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DeviceTypes;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Graphs;
using WelreRel.Common.Licensing;
using WelreRel.Common.SunCalc.Helpers;
using Xunit;

namespace WelreRel.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The three cases are an empty name and key, a key far too short for the grouped key
        /// format, and a full-length key whose checksum does not match. Only the empty pair is
        /// expected to give NotFound; the other two are expected to give Invalid.
        /// </summary>
        [Theory]
        [InlineData("", "", LicenseStatus.NotFound)]
        [InlineData("Someone", "1234", LicenseStatus.Invalid)]
        [InlineData("Someone", "10345-67890-12345-00000-00000", LicenseStatus.Invalid)]
        public void LicenseParserRefusesMissingShortAndWrongChecksumKeys(string name, string key, LicenseStatus expected)
        {
            var data = new LicenseDataContainer { Name = name, Key = key };
            Assert.Equal(expected, LicenseParser.GetLicenseStatus(data, "blocked|", DateTime.Now));
        }

        [Fact]
        public void SunriseAndSunsetMatchTheAlmanac()
        {
            // London on the 2024 June solstice: sunrise 03:43 UTC, sunset 20:21 UTC.
            var london = new CoordinateSet(new LatitudeCoords(51, 30, 0, LatitudeDirection.North), new LongitudeCoords(0, 7, 0, LongitudeDirection.West));
            // The date has no time part, so the helper gets midnight of that day. ToUniversalTime
            // below treats a returned time of unspecified kind as local time.
            SunEventSet set = SunCalcHelper.GetSunEventSetByDate(london, new DateTime(2024, 6, 21));
            Assert.True(set.IsSunrise && set.IsSunset);
            // Each event may differ from the almanac time by up to three minutes either way. For
            // example, a computed sunrise of 03:45 UTC differs by +2 minutes and passes.
            Assert.InRange((set.Sunrise.ToUniversalTime() - new DateTime(2024, 6, 21, 3, 43, 0)).TotalMinutes, -3, 3);
            Assert.InRange((set.Sunset.ToUniversalTime() - new DateTime(2024, 6, 21, 20, 21, 0)).TotalMinutes, -3, 3);
        }

        [Fact]
        public void PolarNightHasNoSunriseOrSunset()
        {
            // At 69°39' north the sun stays below the horizon for the whole of the December
            // solstice.
            var tromso = new CoordinateSet(new LatitudeCoords(69, 39, 0, LatitudeDirection.North), new LongitudeCoords(18, 57, 0, LongitudeDirection.East));
            SunEventSet set = SunCalcHelper.GetSunEventSetByDate(tromso, new DateTime(2024, 12, 21));
            // The flags are expected to exclude each other: IsSunDownAllDay is set, while sunrise,
            // sunset and IsSunUpAllDay are all clear.
            Assert.True(set.IsSunDownAllDay);
            Assert.False(set.IsSunrise || set.IsSunset || set.IsSunUpAllDay);
        }

        [Fact]
        public void BinarySpecifiedDeviceCodeAcceptsBitsAndRefusesOtherDigits()
        {
            var deviceType = new FuhaoteBinarySpecified();
            // The ten digits are expected to come back joined in order. A single digit 2 makes
            // GetDeviceCode throw instead of returning a code.
            Assert.Equal("1000000001", deviceType.GetDeviceCode(new[] { "1", "0", "0", "0", "0", "0", "0", "0", "0", "1" }));
            Assert.Throws<DeviceCodeException>(() => deviceType.GetDeviceCode(new[] { "2", "0", "0", "0", "0", "0", "0", "0", "0", "1" }));
        }

        [Fact]
        public void GraphOfADataSourceWithNoValuesIsNull()
        {
            // An empty value list is expected to give null rather than an image, so callers must
            // check for null before they draw.
            Assert.Null(new GraphEngine(new Size(400, 300), new DataSource(), new List<DataSourceValue>()).CreateGraph());
        }

        [Fact]
        public void DeviceWithNoControllerIsControlledByNothing()
        {
            // Nothing refuses Schedule, and All accepts it.
            Assert.False(new Device { StateControllers = DeviceStateControllerType.Nothing }.CanBeControlledBy(DeviceStateControllerType.Schedule));
            Assert.True(new Device { StateControllers = DeviceStateControllerType.All }.CanBeControlledBy(DeviceStateControllerType.Schedule));
        }

        [Fact]
        public void LeapDayHolidayIsSkippedInYearsWithoutIt()
        {
            var definitions = new[] { new CalendarDateDefinition(2, 29, TypeOfDay.Holiday, "Leap day") };
            // The range covers 2023, which has no 29 February, and the leap year 2024. Only the
            // 2024 date is expected, so a date that does not exist in a year is skipped rather
            // than moved to another day.
            CalendarDate[] dates = new DateEngine().ConstructCalendarDatesByTimePeriod(ref definitions, new DateTime(2023, 1, 1), new DateTime(2024, 12, 31));
            Assert.Equal(new DateTime(2024, 2, 29), Assert.Single(dates).Date);
        }

        [Fact]
        public void DeviceTypeBuiltFromAStoredTypeKeepsItsParameters()
        {
            var stored = new DeviceType { ID = 2, Name = "Nexa" };
            stored.Parameters.Add(new EntityParameter { Name = "Key", Value = "1" });
            // FromDeviceType is expected to carry the stored type's single parameter over with its
            // value.
            Assert.Equal("1", Assert.Single(ArctechSelfLearning.FromDeviceType(stored).Parameters).Value);
        }

        [Fact]
        public void DeepClonesOfADeviceGroupAndOfADeviceInItKeepTheirTypeAndGroup()
        {
            var group = new DeviceGroup { ID = 4, Name = "Hall" };
            Assert.Equal("Hall", group.DeepClone().Name);
            // Assert.Same requires that the cloned device refers to the same group instance, not
            // to a copy of it.
            Assert.Same(group, new Device { ID = 3, Name = "Lamp", Group = group }.DeepClone().Group);
        }

        [Fact]
        public void RuleSetWithRulesAndNestedRuleSetsIsReadBackWhole()
        {
            // The same rule object is placed in both the outer set and the nested set.
            var rule = new EntityRule { EntityTypeName = typeof(DataSource).FullName, EntityId = "1", Operator = EntityRuleOperator.GreaterThan, Values = new List<string> { "20" } };
            var inner = new EntityRuleSet { Operation = LogicalOperation.Or, Rules = new List<EntityRule> { rule } };
            var outer = new EntityRuleSet { Operation = LogicalOperation.And, Rules = new List<EntityRule> { rule }, RuleSets = new List<EntityRuleSet> { inner } };

            // Writing the set to text and parsing it back must keep two levels: one rule in the
            // outer set, and one nested set that holds its own rule.
            EntityRuleSet parsed = EntityRuleSet.Parse(EntityRuleSet.GetRuleSetString(outer));

            Assert.Single(parsed.Rules);
            Assert.Single(Assert.Single(parsed.RuleSets).Rules);
        }
    }
}
