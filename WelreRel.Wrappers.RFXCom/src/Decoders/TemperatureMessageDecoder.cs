using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    /// Defines decoder for decoding messages with temperature message type, received by transceiver.
    /// </summary>
    internal class TemperatureMessageDecoder : AbstractDecoder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemperatureMessageDecoder"/> class.
        /// </summary>
        /// <param name="textConstantResolver">The text constant resolver.</param>
        /// <param name="assembler">The assembler.</param>
        public TemperatureMessageDecoder (ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(TemperaturePacket)), assembler) { }

        /// <summary>
        /// Allows a different packet definition to supply indexes for the same decoding steps.
        /// </summary>
        public TemperatureMessageDecoder(ConstantResolver textConstantResolver, ConstantResolver packetConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, packetConstantResolver, assembler) { }

        /// <summary>
        /// Decodes the specified data, received by transceiver.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        public override Message Decode(byte[] dataToDecode)
        {
            var decoded = new TemperatureMessage();
            
            try
            {
                
    
                decoded.Raw.Add("PacketType", new Data(){Text="Temp"});

                byte subtype = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subtype))
                    decoded.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(decoded, dataToDecode);
                PopulateWithId(decoded, dataToDecode);
                PopulateWithSeqNbr(decoded, dataToDecode);
                PopulateWithSignalLevel(decoded, dataToDecode);
                // Temperature is read from bytes 6 (high) and 7 (low).
                PopulateWithTemperatureData(decoded, dataToDecode, TemperaturePacket.TemperatureH, TemperaturePacket.TemperatureL);
                PopulateWithBatteryLevelSimple(decoded, dataToDecode);
            }
            catch (ResolverException ex)
            {
                decoded.AddException(new DecodingException("Failed to decode.", ex));
            }
            catch (IndexOutOfRangeException ex)
            {
                decoded.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", ex));
            }
            return decoded;
            
        }
        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            string id = (dataToDecode[TemperaturePacket.ID1] * 256 + dataToDecode[TemperaturePacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data() { Text = id, Value = id });
        }

        /// <summary>
        /// Populates decoded message with temperature data in 2 bytes format.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <param name="temperatureHByte">The index of the high temperature byte.</param>
        /// <param name="temperatureLByte">Index of the low temperature byte.</param>
        protected void PopulateWithTemperatureData(Message msg, byte[] dataToDecode, byte temperatureHByte, byte temperatureLByte)
        {
            decimal temperature;
            // Bit 7 of the high byte marks a negative value; the remaining 15 bits are tenths of a
            // degree, e.g. 0x00 0xE1 gives 22.5.
            if ((dataToDecode[temperatureHByte] & 0x80) == 0)
            {
                temperature = Math.Round(((decimal) (dataToDecode[temperatureHByte]*256) + dataToDecode[temperatureLByte])/10, 2);
                msg.Raw.Add("Temperature", new Data() { Text=string.Format("{0} {1}", temperature ,"°C" ), Value = temperature});
            }
            else
            {
                temperature = -Math.Round(((decimal) ((dataToDecode[temperatureHByte] & 0x7F)*256) + dataToDecode[temperatureLByte])/10, 2);
                msg.Raw.Add("Temperature", new Data() { Text=string.Format("{0} {1}", temperature ,"°C" ), Value = temperature});
            }
            
            // Added after Temperature on both sign branches, so each message gets one unit entry.
            msg.Raw.Add("TemperatureUnit", new Data() {Value="°C"});
        }

    }
    
}
