/*
 * Decodes a received temperature and humidity packet into a TemperatureHumidityMessage. It extends
 * the temperature decoder with humidity, humidity status, a battery level that depends on the
 * subtype, and a channel number. Decode calls the populate steps in a fixed order and then derives
 * Channel from the subtype and ID bytes. The humidity helpers are protected and take their byte
 * offsets as arguments, and a protected constructor accepts another packet resolver, so a derived
 * decoder with a different packet layout can reuse them. Resolver and index errors are recorded on
 * the returned message instead of thrown.
 */
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class TemperatureHumidityMessageDecoder : TemperatureMessageDecoder
    {
        public TemperatureHumidityMessageDecoder(
            ConstantResolver textConstantResolver, RawObjectAssembler assembler) :
            base(
            textConstantResolver, new ConstantResolver(typeof(TemperatureHumidityPacket)),
            assembler) {}

        /// <summary>
        /// Lets a derived decoder pass its own packet constant resolver while keeping this decoding
        /// logic.
        /// </summary>
        protected TemperatureHumidityMessageDecoder(
            ConstantResolver textConstantResolver, ConstantResolver packetConstantResolver,
            RawObjectAssembler assembler) : base(
            textConstantResolver, packetConstantResolver, assembler) {}

        private void PopulateWithBatteryLevel(Message msg, byte[] dataToDecode)
        {
            // Only subtype TempHum1 reports battery as a percentage; every other subtype uses the
            // simple battery level.
            if (dataToDecode[TemperatureHumidityPacket.Subtype] == TemperatureHumidityPacket.SubtypeTempHum1)
            {
                PopulateWithBatteryLevelPercentage(msg, dataToDecode);
            }
            else
            {
                PopulateWithBatteryLevelSimple(msg, dataToDecode);
            }
        }

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // This is the same big-endian ID as in the humidity decoder: ID1 0x01 and ID2 0x02
            // give 1*256+2 = 258, stored as "258".
            string id = (dataToDecode[TemperatureHumidityPacket.ID1] * 256 +
                              dataToDecode[TemperatureHumidityPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data { Text = id, Value = id});
        }

        /// <summary>
        /// The status entry comes from GetHumidityStatusRawDataObject for the byte at the given
        /// offset, so each caller picks the offset for its own packet layout.
        /// </summary>
        protected void PopulateWithHumidityStatus(Message msg, byte[] dataToDecode,
                                                         byte humidityStatusByteIndex)
        {
            Data humidityStatusData = GetHumidityStatusRawDataObject(
                dataToDecode[humidityStatusByteIndex]);
            msg.Raw.Add("HumidityStatus", humidityStatusData);
        }

        protected void PopulateWithHumidity(Message msg, byte[] dataToDecode, byte humidityByteIndex)
        {
            msg.Raw.Add("Humidity",
                        new Data { Value = dataToDecode[humidityByteIndex]});
        }

        /// <summary>
        /// Overrides the base Decode, so a caller holding the base type gets this decoding.
        /// </summary>
        public override Message Decode(byte[] dataToDecode)
        
        {
            var msg = new TemperatureHumidityMessage();
            try
            {
                msg.Raw.Add("PacketType",
                            new Data { Text = "Temp Hum" });
                byte subtype = GetSubtype(dataToDecode);
                // An unsupported subtype is recorded, but the remaining fields are still decoded.
                if (IsSupportedSubType(subtype) == false)
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithTemperatureData(msg, dataToDecode, TemperatureHumidityPacket.TemperatureH, TemperatureHumidityPacket.TemperatureL);
                PopulateWithHumidity(msg, dataToDecode, TemperatureHumidityPacket.Humidity);
                PopulateWithHumidityStatus(msg, dataToDecode, TemperatureHumidityPacket.HumidityStatus);
                PopulateWithBatteryLevel(msg, dataToDecode);
                
                // Subtypes 1 to 6 and 8 take Channel from the ID2 byte, subtype 7 derives it from
                // ranges of ID1, and any other subtype adds no Channel entry.
                switch (dataToDecode[TemperatureHumidityPacket.Subtype])
                {
                    case TemperatureHumidityPacket.SubtypeTempHum1:
                    case TemperatureHumidityPacket.SubtypeTempHum2:
                    case TemperatureHumidityPacket.SubtypeTempHum3:
                    case TemperatureHumidityPacket.SubtypeTempHum4:
                    case TemperatureHumidityPacket.SubtypeTempHum5:
                    case TemperatureHumidityPacket.SubtypeTempHum6:
                        msg.Raw.Add("Channel", new Data { Value = dataToDecode[TemperatureHumidityPacket.ID2] });
                        break;
                    case TemperatureHumidityPacket.SubtypeTempHum7:
                        // For subtype 7, an ID1 below 0x40 gives channel 1, 0x40 to 0x5F gives 2,
                        // 0x60 to 0x7F gives 3, and 0xA0 to 0xBF gives 4. Any other value below
                        // 0xE0 gives 5, and 0xE0 or more stores Unknown as Text with no Value; for
                        // example, ID1 0x45 gives 2.
                        if (dataToDecode[TemperatureHumidityPacket.ID1] < 0x40)
                        {
                            msg.Raw.Add("Channel", new Data { Value = 1 });
                        }
                        else if (dataToDecode[TemperatureHumidityPacket.ID1] < 0x60)
                        {
                            msg.Raw.Add("Channel", new Data { Value = 2 });
                        }
                        else if (dataToDecode[TemperatureHumidityPacket.ID1] < 0x80)
                        {
                            msg.Raw.Add("Channel", new Data { Value = 3 });
                        }
                        else if ((dataToDecode[TemperatureHumidityPacket.ID1] > 0x9F) &
                                 (dataToDecode[TemperatureHumidityPacket.ID1] < 0xC0))
                        {
                            msg.Raw.Add("Channel", new Data { Value = 4 });
                        }
                        else if (dataToDecode[TemperatureHumidityPacket.ID1] < 0xE0)
                        {
                            msg.Raw.Add("Channel", new Data { Value = 5 });
                        }
                        else
                        {
                            msg.Raw.Add("Channel", new Data { Text = "Unknown" });
                        }
                        break;
                    case TemperatureHumidityPacket.SubtypeTempHum8:
                        msg.Raw.Add("Channel", new Data { Value = dataToDecode[TemperatureHumidityPacket.ID2] });
                        break;
                }
            }
            catch(ResolverException e)
            {
                msg.AddException(new DecodingException("Failed to decode.", e));
            }
            catch(System.IndexOutOfRangeException e)
            {
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }
            return msg;
        }
    }
}
