/*
 * Decodes an energy packet byte array into an EnergyMessage whose Raw entries hold packet type,
 * subtype, ID, signal level, counter, instant and total consumption, and battery level. An
 * unsupported subtype is recorded but decoding goes on. Resolver errors and reads past the end of
 * a short array stop the steps and are attached as a DecodingException, and the partly filled
 * message is still returned.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class EnergyMessageDecoder : AbstractDecoder
    {
        public EnergyMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(EnergyPacket)), assembler)
        {
        }

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new EnergyMessage();
            try
            {
                msg.Raw.Add("PacketType", new Data{ Text = "Energy" });
                byte subType = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithEnergyData(msg, dataToDecode);
                PopulateWithBatteryLevelSimple(msg, dataToDecode);
            }
            catch (ResolverException rEx)
            {
                msg.AddException(new DecodingException("Failed to decode.", rEx));
            }
            catch (IndexOutOfRangeException indexEx)
            {
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", indexEx));
            }
            return msg;
        }

        private void PopulateWithEnergyData(EnergyMessage decoded, byte[] dataToDecode)
        {
            // Four bytes form a big-endian value; the first term is widened to long because 255 *
            // 16777216 exceeds int.MaxValue. Example: bytes 0, 0, 1, 44 give 300 Watt.
            var usageVal = Convert.ToInt64(dataToDecode[EnergyPacket.Instant1])*16777216 + dataToDecode[EnergyPacket.Instant2]*65536 + dataToDecode[EnergyPacket.Instant3]*256 +
                           dataToDecode[EnergyPacket.Instant4];
            // Six bytes form a 48-bit big-endian count held in double, since the upper terms would
            // overflow int; it is then divided by 223.666, so a count of 223666 gives 1000 Wh.
            var entireCons = Convert.ToDouble(dataToDecode[EnergyPacket.Total1]) * 1099511627776 + Convert.ToDouble(dataToDecode[EnergyPacket.Total2]) * 4294967296 +
                             Convert.ToDouble(dataToDecode[EnergyPacket.Total3]) * 16777216 + dataToDecode[EnergyPacket.Total4] * 65536 + dataToDecode[EnergyPacket.Total5] * 256 + dataToDecode[EnergyPacket.Total6];
            var totalusage = entireCons/223.666;
            decoded.Raw.Add("Counter", new Data{ Value = dataToDecode[EnergyPacket.Count] });
            decoded.Raw.Add("ConsumptionMomentanous", new Data { Text = usageVal.ToString(CultureInfo.InvariantCulture) + " Watt", Value = usageVal });
            decoded.Raw.Add("ConsumptionTotal", new Data { Text = totalusage.ToString(CultureInfo.InvariantCulture) + " Wh", Value = totalusage });
        }

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // ID is ID1 * 256 + ID2 as invariant decimal text, e.g. 0x12, 0x34 gives "4660".
            var value = ((dataToDecode[EnergyPacket.ID1] * 256) + dataToDecode[EnergyPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data { Text = value, Value = value });
        }
    }
}
