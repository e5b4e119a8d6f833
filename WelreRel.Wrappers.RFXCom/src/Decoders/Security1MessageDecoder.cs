/*
 * Decodes a received Security1 packet into a Security1Message, adding each field to Raw directly
 * rather than through populate helpers. The three ID bytes become one joined string, and the
 * status byte goes through the inherited status lookup. The byte shared by BatteryLevel and Rssi
 * is split into its two nibbles. Subtype problems, resolver failures and short packets are
 * recorded as exceptions on the returned message.
 */
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class Security1MessageDecoder : AbstractCommandDecoder
    {
        public Security1MessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) :
            base(textConstantResolver, new ConstantResolver(typeof (Security1Packet)), assembler) {}

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new Security1Message();
            try
            {
                msg.Raw.Add("PacketType",
                            new Data { Text = "Security1" });
                byte subtype = GetSubtype(dataToDecode);
                if (IsSupportedSubType(subtype) == false)
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                msg.Raw.Add("Subtype", GetSubtypeRawDataObject(subtype));
                msg.Raw.Add("SeqNbr", GetSeqNbrRawDataObject(dataToDecode));                
                // Each ID byte's string is prefixed with "0" and passed to VBRight with length 2,
                // and the three results are joined in ID1, ID2, ID3 order; Text and Value are
                // built the same way.
                msg.Raw.Add("ID1To3",
                            new Data
                                {
                                    Text = 
                                        (VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID1]), 2) +
                                        VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID2]), 2) +
                                        VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID3]), 2)),
                                    Value =
                                        (VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID1]), 2) +
                                        VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID2]), 2) +
                                        VBRight("0" + SingleByteToString(dataToDecode[Security1Packet.ID3]), 2))
                                });
                msg.Raw.Add("Status", GetStatusRawDataObject(dataToDecode[Security1Packet.Status]));
                // BatteryLevel and Rssi share one byte, and a zero low nibble means Low (0) while
                // any other value means OK (1); for example, 0x59 has low nibble 9 and so gives
                // OK.
                if ((dataToDecode[Security1Packet.BatteryLevel] & 0x0f) == 0)
                {
                    msg.Raw.Add("BatteryLevel", new Data { Text = "Low", Value = 0 });
                }
                else
                {
                    msg.Raw.Add("BatteryLevel", new Data { Text = "OK", Value = 1 });
                }
                // The signal level is the high nibble of the same byte, so 0x59 gives 5.
                msg.Raw.Add("SignalLevel",
                            new Data { 
                                Text = (dataToDecode[Security1Packet.Rssi] >> 4).ToString(CultureInfo.InvariantCulture),
                                Value = (dataToDecode[Security1Packet.Rssi] >> 4) });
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
