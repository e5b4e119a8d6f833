/*
 * Decodes a rain packet into a RainMessage holding packet type, subtype, ID, sequence number,
 * signal level, rain rate, rain total and battery level. Unsupported subtypes are recorded but
 * decoding continues; resolver errors and short arrays end the steps with a DecodingException
 * attached, and the message is returned either way.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class RainMessageDecoder : AbstractDecoder
    {
        public RainMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(RainPacket)), assembler)
        {
        }

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new RainMessage();
            try
            {
                msg.Raw.Add("PacketType", new Data{ Text = "Rain" });
                byte subType = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithRainData(msg, dataToDecode);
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

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // ID is ID1 * 256 + ID2 rendered as invariant decimal text.
            var value = ((dataToDecode[RainPacket.ID1] * 256) + dataToDecode[RainPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data{ Text = value, Value = value });
        }

        private void PopulateWithRainData(Message msg, byte[] dataToDecode)
        {
            int value;
            // Only Rain1 and Rain2 get a RainRate entry; any other subtype goes straight to the
            // total.
            if(dataToDecode[RainPacket.Subtype] == RainPacket.SubtypeRain1)
            {
                // Rain1 uses the two bytes directly as a big-endian value, e.g. 0x01, 0x2C gives
                // 300 mm/h.
                value = (dataToDecode[RainPacket.RainRateH]*256 + dataToDecode[RainPacket.RainRateL]);
                msg.Raw.Add("RainRate", new Data { Text = string.Format("{0} {1}", value, "mm/h"), Value = value });
            }  
            else if (dataToDecode[RainPacket.Subtype] == RainPacket.SubtypeRain2)
            {
                // Rain2 divides by 100 in integer arithmetic, so the fraction is dropped: bytes
                // 0x04, 0xD2 (1234) give 12 mm/h.
                value = (dataToDecode[RainPacket.RainRateH]*256 + dataToDecode[RainPacket.RainRateL])/100;
                msg.Raw.Add("RainRate", new Data { Text = string.Format("{0} {1}", value, "mm/h"), Value = value });
            }
            // Three big-endian bytes are divided by 10 as decimal and rounded to two places: bytes
            // 0, 4, 210 give 1234, shown as 123.4 mm.
            decimal rainTotal = Math.Round((decimal)(dataToDecode[RainPacket.RainTotal1] * 65536 + dataToDecode[RainPacket.RainTotal2] * 256 + dataToDecode[RainPacket.RainTotal3]) / 10, 2);
            msg.Raw.Add("RainTotal", new Data { Text = string.Format("{0} mm", rainTotal), Value = rainTotal });
        }
    }
}
