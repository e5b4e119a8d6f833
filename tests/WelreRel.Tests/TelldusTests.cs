/*
 * Checks how TelldusEntityMapper turns Telldus input into native events. A raw event string is
 * parsed into a NativeRawEvent and then matched to a known device. A device event must give the
 * same feature whether it comes as separate values or as a DeviceEventSafe struct.
 */
using System;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Wrapper;
using WelreRel.Wrappers.Telldus;
using Xunit;

namespace WelreRel.Tests
{
    public class TelldusTests
    {
        /// <summary>
        /// A shared Arctech self-learning relay type, used both as the lamp's type and as the list
        /// of known types in the mapping test.
        /// </summary>
        private static readonly DeviceType NexaSwitch = new DeviceType { ID = 7, Name = "Nexa switch", Protocol = DeviceTypeProtocol.Arctech, Model = "selflearning-switch:nexa", Category = DeviceTypeCategory.SelfLearningRelay };

        [Fact]
        public void RawRemotePressBecomesTurnOnOfTheMatchingDevice()
        {
            var lamp = new Device { ID = 3, Name = "Lamp", NativeID = "1", DeviceCode = "123:1", Type = NexaSwitch };
            // The fields house:123 and unit:1 line up with the lamp's DeviceCode "123:1", and
            // method:turnon is expected to come out as DeviceFeature.TurnOn.
            NativeRawEvent raw = TelldusEntityMapper.ToNativeEvent("class:command;protocol:arctech;model:selflearning;house:123;unit:1;method:turnon;", DateTime.Now);

            Assert.True(TelldusEntityMapper.TryConvertToDeviceEvent(raw, new[] { lamp }, new[] { NexaSwitch }, out NativeDeviceEvent evt));
            Assert.Same(lamp, evt.Device);
            Assert.Equal(DeviceFeature.TurnOn, evt.FeaturedEvent);
            Assert.Equal(EntityOperationType.StateChange, evt.Operation);
        }

        [Theory]
        [InlineData(TelldusNativeClass.TELLSTICK_UP)]
        [InlineData(TelldusNativeClass.TELLSTICK_DOWN)]
        [InlineData(TelldusNativeClass.TELLSTICK_STOP)]
        [InlineData(TelldusNativeClass.TELLSTICK_EXECUTE)]
        [InlineData(TelldusNativeClass.TELLSTICK_TOGGLE)]
        public void DeviceEventGivesTheSameFeatureThroughTheCallbackStructAsThroughItsValues(int method)
        {
            // Each method in the InlineData set must map to a feature through the values overload.
            // A null here fails the test before the two overloads are compared.
            DeviceFeature? byValues = TelldusEntityMapper.ToNativeEvent(1, method, "", 0, null, DateTime.Now).FeaturedEvent;
            Assert.NotNull(byValues);
            Assert.Equal(byValues, TelldusEntityMapper.ToNativeEvent(new DeviceEventSafe { DeviceId = 1, Method = method, Data = "" }, DateTime.Now).FeaturedEvent);
        }
    }
}
