/*
 * Decodes a temperature, humidity and barometer packet into a TemperatureHumidityBarometerMessage,
 * reusing the populate helpers of the temperature and humidity decoder it extends. The constructor
 * hands the base a resolver over TemperatureHumidityBarometerPacket as the packet constant
 * resolver. Decode adds raw fields in a fixed order and turns ResolverException and
 * IndexOutOfRangeException into DecodingException entries on the message. Temperature, humidity
 * and channel offsets come from TemperatureHumidityPacket constants, while barometer and forecast
 * offsets come from TemperatureHumidityBarometerPacket.
 */
using System;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.Resolvers;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    ///   Temperature, Humidity And Barometer Message decoder.
    /// </summary>
    internal class TemperatureHumidityBarometricMessageDecoder : TemperatureHumidityMessageDecoder
    {
        /// <summary>
        ///   Constructor.
        /// </summary>
        /// <param name="textConstantResolver">
        ///   ConstantResolver for the Temperature Humidity message.
        /// </param>
        /// <param name="assembler">
        ///   RawObjectAssembler to use when building the received message.
        /// </param>
        public TemperatureHumidityBarometricMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(TemperatureHumidityBarometerPacket)), assembler)
        {
        }

        /// <summary>
        ///   Decodes a Barometric message byte sequence.
        /// </summary>
        /// <param name="dataToDecode">Byte sequence that is about to be decoded.</param>
        /// <returns>A Barometric message.</returns>
        public override Message Decode(byte[] dataToDecode)
        {
            var message = new TemperatureHumidityBarometerMessage();
            try
            {
                message.Raw.Add("PacketType", new Data { Text = "Temp Hum Baro" });

                byte subtype = GetSubtype(dataToDecode);
                // An unsupported subtype is recorded as an exception, but decoding goes on, so the
                // message can hold both values and an error.
                if (!IsSupportedSubType(subtype))
                    message.AddException(
                        new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));

                PopulateWithSubtype(message, dataToDecode);
                PopulateWithSeqNbr(message, dataToDecode);
                PopulateWithSignalLevel(message, dataToDecode);
                // With TemperatureHumidityPacket offsets the temperature is read from bytes 6 and
                // 7.
                PopulateWithTemperatureData(message, dataToDecode, TemperatureHumidityPacket.TemperatureH, TemperatureHumidityPacket.TemperatureL);
                // Humidity is byte 8 and its status byte 9 under the same offsets.
                PopulateWithHumidity(message, dataToDecode, TemperatureHumidityPacket.Humidity);
                PopulateWithHumidityStatus(message, dataToDecode, TemperatureHumidityPacket.HumidityStatus);
                PopulateWithBatteryLevelSimple(message, dataToDecode);
                PopulateWithBarometerData(message, dataToDecode);
                // The subtype is read again at offset 2 to decide whether a Channel field applies.
                switch (dataToDecode[TemperatureHumidityPacket.Subtype])
                {
                    // Only subtypes 0x01 and 0x02 get a Channel entry; every other subtype leaves
                    // the key absent.
                    case TemperatureHumidityPacket.SubtypeTempHum1:
                    case TemperatureHumidityPacket.SubtypeTempHum2:
                        // Channel is the raw ID2 byte at offset 5, stored as a number with no
                        // text.
                        message.Raw.Add("Channel", new Data() { Value = dataToDecode[TemperatureHumidityPacket.ID2] });
                        break;
                }
            }
            catch (ResolverException e)
            {
                // Fields added before the failing lookup stay in Raw alongside this exception.
                message.AddException(new DecodingException("Failed to decode.", e));
            }
            catch (IndexOutOfRangeException e)
            {
                // A short buffer stops at the first missing index, so the fields decoded before it
                // remain in Raw.
                message.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }
            // The message is returned on both caught failures, so callers must check its
            // exceptions and not rely on an exception being thrown.
            return message;
        }
        /// <summary>
        ///   Populates a message with raw barometer data. Barometer, and Forecast values
        /// </summary>
        /// <param name="msg">Message to populate with barometer data.</param>
        /// <param name="dataToDecode">Byte sequence containing barometer data.</param>
        private void PopulateWithBarometerData(Message msg, byte[] dataToDecode)
        {
            // Combines two unsigned bytes big-endian, for example BaroH 0x03 and BaroL 0xF5 give 3
            // * 256 + 245 = 1013, within 0 to 65535.
            msg.Raw.Add("Barometer", new Data { Value = dataToDecode[TemperatureHumidityBarometerPacket.BaroH] * 256 + dataToDecode[TemperatureHumidityBarometerPacket.BaroL] });
            // Forecast bytes 0 to 4 map to text; any other value adds no Forecast key.
            switch (dataToDecode[TemperatureHumidityBarometerPacket.Forecast])
            {
                case 0:
                    msg.Raw.Add("Forecast", new Data { Text = "No information available" });
                    break;
                case 1:
                    msg.Raw.Add("Forecast", new Data { Text = "Sunny" });
                    break;
                case 2:
                    msg.Raw.Add("Forecast", new Data { Text = "Partly cloudy" });
                    break;
                case 3:
                    msg.Raw.Add("Forecast", new Data { Text = "Cloudy" });
                    break;
                case 4:
                    msg.Raw.Add("Forecast", new Data { Text = "Rain" });
                    break;
            }
        }
    }
}
