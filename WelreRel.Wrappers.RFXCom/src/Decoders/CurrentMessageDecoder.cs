/*
 * Turns a received current meter packet into a CurrentMessage whose Raw map holds named Data
 * entries. Decode tags the packet type and checks the subtype. It then runs the populate helpers
 * in a fixed order, each reading fixed CurrentPacket byte offsets and adding its own keys. A
 * ResolverException or a too-short array is caught and stored on the message as a
 * DecodingException. The caller still gets the message, holding whatever entries were added before
 * the failure.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    /// Decodes current meter packets into three channel readings in amperes.
    /// </summary>
    internal class CurrentMessageDecoder : AbstractDecoder
    {
        /// <summary>
        /// The packet-specific resolver is built over CurrentPacket's constants; the text resolver
        /// and assembler are passed through unchanged.
        /// </summary>
        public CurrentMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(CurrentPacket)), assembler)
        {
        }

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new CurrentMessage();
            try
            {
                msg.Raw.Add("PacketType", new Data{ Text = "Current" });
                byte subType = GetSubtype(dataToDecode);
                // An unsupported subtype is only recorded, and decoding goes on so the remaining
                // fields are still filled.
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithAmpereData(msg, dataToDecode);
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

        /// <summary>
        /// Each channel is a big-endian 16-bit pair divided by 10.0 in double, so the largest raw
        /// value 65535 gives 6553.5.
        /// </summary>
        private void PopulateWithAmpereData(CurrentMessage decoded, byte[] dataToDecode)
        {
            // Each channel is in tenths of an ampere, so
            // 0x00 0x7B gives 12.3.
            var chan1 = (dataToDecode[CurrentPacket.Ch1H]*256 + dataToDecode[CurrentPacket.Ch1L])/10.0;
            var chan2 = (dataToDecode[CurrentPacket.Ch2H]*256 + dataToDecode[CurrentPacket.Ch2L])/10.0;
            var chan3 = (dataToDecode[CurrentPacket.Ch3H]*256 + dataToDecode[CurrentPacket.Ch3L])/10.0;
            // Counter is taken from byte 6, which follows the ID.
            decoded.Raw.Add("Counter", new Data { Value = dataToDecode[CurrentPacket.Count] });
            // The Text concatenation formats the double with the current culture, unlike the ID,
            // which uses the invariant culture.
            decoded.Raw.Add("Channel1", new Data { Value = chan1, Text = chan1 + " ampere" });
            decoded.Raw.Add("Channel2", new Data { Value = chan2, Text = chan2 + " ampere" });
            decoded.Raw.Add("Channel3", new Data { Value = chan3, Text = chan3 + " ampere" });
        }

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            var value = ((dataToDecode[CurrentPacket.ID1] * 256) + dataToDecode[CurrentPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data{ Text = value, Value = value });
        }
    }
}
