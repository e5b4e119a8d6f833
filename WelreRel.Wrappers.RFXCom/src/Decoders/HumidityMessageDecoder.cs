/*
 * Decodes a received humidity packet, held as a byte array, into a message whose Raw entries are
 * keyed by field name. Decode fills a new TemperatureMessage step by step. It mixes inherited
 * AbstractDecoder helpers with two local helpers that read byte offsets from HumidityPacket. An
 * unsupported subtype is recorded on the message and decoding continues. Resolver and index errors
 * are likewise recorded instead of thrown, so the caller gets a message back and must check its
 * exceptions.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class HumidityMessageDecoder : AbstractDecoder
    {
        public HumidityMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) :
            base(textConstantResolver, new ConstantResolver(typeof (HumidityPacket)), assembler) {}

        #region Implementation of AbstractDecoder

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new TemperatureMessage();
            try
            {
                msg.Raw.Add("PacketType",
                            new Data { Text = "Hum" });
                byte subtype = GetSubtype(dataToDecode);
                // Decoding goes on after this, so the caller still receives every field that can
                // be read.
                if (IsSupportedSubType(subtype) == false)
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(msg, dataToDecode);

                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithHumidity(msg, dataToDecode);
                PopulateWithHumidityStatus(msg, dataToDecode);
                PopulateWithBatteryLevelSimple(msg, dataToDecode);
            }
            catch (ResolverException e)
            {
                msg.AddException(new DecodingException("Failed to decode.", e));
            }
            catch (System.IndexOutOfRangeException e)
            {
                // A packet shorter than the highest offset read ends up here; any exception type
                // not caught above reaches the caller.
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }
            return msg;
        }

        #endregion

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // The two ID bytes form a big-endian 16-bit number written in invariant decimal; for
            // example, ID1 0x12 and ID2 0x34 give 18*256+52 = 4660, stored as "4660" in both Text
            // and Value.
            string id = (dataToDecode[HumidityPacket.ID1] * 256 + dataToDecode[HumidityPacket.ID2]).
                ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data { Text = id, Value = id});
        }

        private void PopulateWithHumidity(Message msg, byte[] dataToDecode)
        {
            msg.Raw.Add("Humidity",
                        new Data{Value = dataToDecode[HumidityPacket.Humidity]});
        }
    }
}
