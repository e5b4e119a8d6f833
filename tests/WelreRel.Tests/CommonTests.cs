using System;
using System.Collections.Generic;
using System.Drawing;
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
            SunEventSet set = SunCalcHelper.GetSunEventSetByDate(london, new DateTime(2024, 6, 21));
            Assert.True(set.IsSunrise && set.IsSunset);
            Assert.InRange((set.Sunrise.ToUniversalTime() - new DateTime(2024, 6, 21, 3, 43, 0)).TotalMinutes, -3, 3);
            Assert.InRange((set.Sunset.ToUniversalTime() - new DateTime(2024, 6, 21, 20, 21, 0)).TotalMinutes, -3, 3);
        }

        [Fact]
        public void PolarNightHasNoSunriseOrSunset()
        {
            var tromso = new CoordinateSet(new LatitudeCoords(69, 39, 0, LatitudeDirection.North), new LongitudeCoords(18, 57, 0, LongitudeDirection.East));
            SunEventSet set = SunCalcHelper.GetSunEventSetByDate(tromso, new DateTime(2024, 12, 21));
            Assert.True(set.IsSunDownAllDay);
            Assert.False(set.IsSunrise || set.IsSunset || set.IsSunUpAllDay);
        }

        [Fact]
        public void BinarySpecifiedDeviceCodeAcceptsBitsAndRefusesOtherDigits()
        {
            var deviceType = new FuhaoteBinarySpecified();
            Assert.Equal("1000000001", deviceType.GetDeviceCode(new[] { "1", "0", "0", "0", "0", "0", "0", "0", "0", "1" }));
            Assert.Throws<DeviceCodeException>(() => deviceType.GetDeviceCode(new[] { "2", "0", "0", "0", "0", "0", "0", "0", "0", "1" }));
        }

        [Fact]
        public void GraphOfADataSourceWithNoValuesIsNull()
        {
            Assert.Null(new GraphEngine(new Size(400, 300), new DataSource(), new List<DataSourceValue>()).CreateGraph());
        }
    }
}
