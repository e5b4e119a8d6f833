/*
 * Decodes a received UV sensor packet into a UVMessage, filling its Raw dictionary with packet
 * type, subtype, ID, sequence number, signal level, UV band, temperature for one subtype and
 * battery state. Decode calls the helpers in a fixed order, each adding one keyed entry; resolver
 * failures and too-short arrays are caught and handed to AddException, and the partly filled
 * message is returned.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class UVMessageDecoder : AbstractDecoder
    {
    
        public UVMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(UVPacket)), assembler) 
        { 
        }

        public override Message Decode(byte[] dataToDecode)
        {
         var decoded = new UVMessage();
            
            try
            {
                
                decoded.Raw.Add("PacketType", new Data(){Text="UV"});
                

                byte subtype = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subtype))
                    decoded.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(decoded, dataToDecode);
                PopulateWithId(decoded, dataToDecode);
                PopulateWithSeqNbr(decoded, dataToDecode);
                PopulateWithSignalLevel(decoded, dataToDecode);
                PopulateWithUvLevel(decoded, dataToDecode);
                PopulateWithTemperature(decoded, dataToDecode, subtype);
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
        private void PopulateWithTemperature(UVMessage decoded, byte[] dataToDecode, byte subtype)
        {
            // Only the SubtypeUv3 packet carries temperature; other subtypes get no Temperature or
            // TemperatureUnit entry.
            if(subtype == UVPacket.SubtypeUv3)
            {
                decoded.Raw.Add("TemperatureUnit", new Data() {Value="°C"});
                // Magnitude is the low 7 bits of the high byte times 256 plus the low byte, in
                // tenths: H 0x00, L 0xE7 gives 23.1, and a set bit 7 in the TempSign byte makes it
                // -23.1.
                decimal temperature = Math.Round(((decimal)((dataToDecode[UVPacket.TemperatureH] & 0x7F) * 256) + dataToDecode[UVPacket.TemperatureL]) / 10, 2);
                if ((dataToDecode[UVPacket.TempSign] & 0x80) != 0)
                    temperature = -temperature;
                decoded.Raw.Add("Temperature", new Data() { Value = temperature});
            }
        }
        private void PopulateWithUvLevel(Message msg,byte[] dataToDecode)
        {
            // The raw UV index is banded: below 3 Low (0), 3 to 5 Medium (1), 6 and 7 High (2), 8
            // to 10 Very High (3), 11 and above Dangerous (4).
            if (dataToDecode[UVPacket.UV] < 3)
            {
				    msg.Raw.Add("UVLevel", new Data() { Text="Low", Value=0 });
            }
            else if (dataToDecode[UVPacket.UV] < 6)
            {
                msg.Raw.Add("UVLevel", new Data() { Text="Medium", Value=1});
            }
            else if (dataToDecode[UVPacket.UV] < 8)
            {
                msg.Raw.Add("UVLevel", new Data() { Text="High", Value=2});
            }
            else if (dataToDecode[UVPacket.UV] < 11)
            {
                msg.Raw.Add("UVLevel", new Data() { Text="Very High", Value=3});
            }
            else 
            {
                msg.Raw.Add("UVLevel", new Data() { Text="Dangerous", Value=4});
            }
        }
        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // ID is the two bytes read as a big-endian number in decimal text, so 0x12, 0x34 gives
            // "4660".
            string id = (dataToDecode[UVPacket.ID1] * 256 + dataToDecode[UVPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data() { Text = id, Value = id });
        }
    }
}
