/*
 * Drives the RFXCom wrapper as a receiver. Each test pushes a frame into the shared
 * RFXComWrapper.Instance one byte at a time through ProcessReceivedChar and catches the decoded
 * Message in a raw event listener. A frame starts with a length byte that counts the bytes after
 * it, so 0x07 is followed by seven more. Checks are made on the message type and its Raw entries,
 * or through Feed on the pairs CreateKeyValuePairCollection gives. Some tests feed another frame
 * afterwards to show that reception goes on.
 */
using System.Collections.Generic;
using System.Linq;
using WelreRel.Wrappers.RFXCom;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using Xunit;

namespace WelreRel.Tests
{
    public class RFXComTests
    {
        [Fact]
        public void Lighting1FrameFedByteByByteIsDecoded()
        {
            Message received = null;
            // The listener has to be registered before the bytes go in. The asserts read received
            // right after the loop, so they rely on the message being delivered while the last
            // byte is processed.
            RFXComWrapper.Instance.RegisterRawEventListener((sender, args) => received = args.DecodedMessage);

            // X10 house code A, unit 1, command on, signal level 7.
            foreach (byte b in new byte[] { 0x07, 0x10, 0x00, 0x01, 0x41, 0x01, 0x01, 0x70 })
                RFXComWrapper.Instance.ProcessReceivedChar(b);

            Assert.NotNull(received);
            Assert.Equal("Lighting1Message", received.GetType().Name);
            // Byte 0x41 is ASCII 'A', the house code, and the next byte, 0x01, is unit 1.
            Assert.Equal("A", received.Raw["HouseCode"].Value.Value.ToString());
            Assert.Equal("1", received.Raw["UnitCode"].Value.Value.ToString());
            Assert.Contains("Command", received.ToRawString());
        }

        /// <summary>
        /// Feeds a frame to the wrapper byte by byte, as its TCP reading does, and gives the pairs
        /// the monitoring makes of the decoded message.
        /// </summary>
        private static Dictionary<string, string> Feed(params byte[] frame)
        {
            Message received = null;
            // Every call adds a listener on the shared instance, and each one writes only into its
            // own local received.
            RFXComWrapper.Instance.RegisterRawEventListener((sender, args) => received = args.DecodedMessage);
            foreach (byte b in frame)
                RFXComWrapper.Instance.ProcessReceivedChar(b);
            // If the bytes complete no frame, received stays null and this line throws, failing
            // the calling test.
            return received.CreateKeyValuePairCollection().ToDictionary(p => p.Key, p => p.Value);
        }

        [Fact]
        public void TemperatureHumidityFrameIsDecodedWithItsHumidityStatus()
        {
            // ID 0x5678, 21.5 °C, 55 %, status 2 (normal), then a lighting frame still arrives.
            var values = Feed(0x0A, 0x52, 0x02, 0x03, 0x56, 0x78, 0x00, 0xD7, 0x37, 0x02, 0x79);

            Assert.Equal("Temp Hum", values["PacketType"]);
            // The ID bytes 0x56, 0x78 read as one number, 0x5678 = 22136. The temperature bytes
            // 0x00, 0xD7 give 215, which reads as 21.5.
            Assert.Equal("22136", values["ID"]);
            Assert.Equal(21.5m, decimal.Parse(values["Temperature"]));
            Assert.Equal("55", values["Humidity"]);
            Assert.Equal("Normal", values["HumidityStatus"]);
            // A lighting frame fed after the complete sensor frame still decodes, so the receiver
            // is ready for a new frame.
            Assert.Equal("A", Feed(0x07, 0x10, 0x00, 0x01, 0x41, 0x01, 0x01, 0x70)["HouseCode"]);
        }

        [Fact]
        public void HumidityFrameIsDecodedWithItsHumidityStatus()
        {
            // ID 0x1234, 45 %, status 1 (comfortable).
            var values = Feed(0x08, 0x51, 0x01, 0x02, 0x12, 0x34, 0x2D, 0x01, 0x79);

            // 0x1234 = 4660, and the humidity byte 0x2D = 45.
            Assert.Equal("4660", values["ID"]);
            Assert.Equal("45", values["Humidity"]);
            Assert.Equal("Comfortable", values["HumidityStatus"]);
        }

        [Fact]
        public void TemperatureHumidityBarometerFrameIsDecodedWithItsHumidityStatus()
        {
            // ID 0x9ABC, 20.0 °C, 50 %, status 1 (comfortable), 1013 hPa, forecast sunny.
            var values = Feed(0x0D, 0x54, 0x01, 0x09, 0x9A, 0xBC, 0x00, 0xC8, 0x32, 0x01, 0x03, 0xF5, 0x01, 0x79);

            Assert.Equal("Temp Hum Baro", values["PacketType"]);
            Assert.Equal(20m, decimal.Parse(values["Temperature"]));
            Assert.Equal("50", values["Humidity"]);
            Assert.Equal("Comfortable", values["HumidityStatus"]);
            // The bytes 0x03, 0xF5 give 3 × 256 + 245 = 1013.
            Assert.Equal("1013", values["Barometer"]);
        }

        [Fact]
        public void RainFrameIsDecodedAsARainMessage()
        {
            Message received = null;
            RFXComWrapper.Instance.RegisterRawEventListener((sender, args) => received = args.DecodedMessage);
            // Subtype 1, ID 0x1234, 5 mm/h, 25.6 mm in all.
            foreach (byte b in new byte[] { 0x0B, 0x55, 0x01, 0x00, 0x12, 0x34, 0x00, 0x05, 0x00, 0x01, 0x00, 0x79 })
                RFXComWrapper.Instance.ProcessReceivedChar(b);

            Assert.Equal("RainMessage", received.GetType().Name);
            // Unlike the pairs from Feed, this reads the Raw entry's Text, which is the value
            // together with its unit.
            Assert.Equal("5 mm/h", received.Raw["RainRate"].Value.Text);
        }

        [Fact]
        public void LightingAndWindFramesAreDecodedAndReceptionGoesOn()
        {
            // Lighting3 and Lighting5 (LightwaveRF) on; each gives one Command.
            Assert.Equal("CommandOn", Feed(0x08, 0x12, 0x00, 0x01, 0x01, 0x01, 0x00, 0x10, 0x70)["Command"]);
            // This frame has length byte 0x0A, so it is two bytes longer than the Lighting3 frame
            // above. Both still decode to a single Command.
            Assert.Equal("CommandOn", Feed(0x0A, 0x14, 0x00, 0x00, 0xF0, 0x9A, 0xC7, 0x01, 0x01, 0x00, 0x70)["Command"]);

            // Wind subtype 1, ID 0x1234, 90 degrees, average 12.3 m/s, gust 15.0 m/s, battery OK.
            var values = Feed(0x10, 0x56, 0x01, 0x00, 0x12, 0x34, 0x00, 0x5A, 0x00, 0x7B, 0x00, 0x96, 0x00, 0xE1, 0x00, 0x00, 0x79);
            // The bytes 0x00, 0x7B give 123, which reads as 12.3 m/s.
            Assert.Equal(12.3m, decimal.Parse(values["WindSpeedAvgMtrSec"]));
            Assert.Equal("1", values["BatteryLevel"]);
        }
    }
}
