/*
 * Turns a received scale packet into a WeightMessage whose Raw map holds the packet type, subtype,
 * ID, sequence number, signal level and a weight in kilograms. Resolver failures and packets too
 * short for the WeightPacket offsets are caught and stored on the message. The message is then
 * returned with the entries added up to that point.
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
    /// Decodes scale packets into a single weight value in kilograms.
    /// </summary>
    internal class WeightMessageDecoder : AbstractDecoder
    {
        public WeightMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(WeightPacket)), assembler)
        {
        }

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new WeightMessage();
            try
            {
                msg.Raw.Add("PacketType", new Data { Text = "Weight" });
                byte subType = GetSubtype(dataToDecode);
                // An unsupported subtype adds an exception but does not stop decoding.
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                // Byte 6 is the high byte of a value in tenths of a kilogram, so byte 6 = 2 and
                // byte 7 = 5 gives 51.2 + 0.5 = 51.7 kg.
                decimal value =(decimal)(dataToDecode[WeightPacket.WeightHigh] * 25.6) + ((decimal)dataToDecode[WeightPacket.WeightLow] /10);
                // Value holds the decimal itself, while Text formats it with the current culture,
                // for example "51.7 kg".
                msg.Raw.Add("Weight", new Data { Text = $"{value} kg", Value = value});
            }
            catch (ResolverException rEx)
            {
                msg.AddException(new DecodingException("Failed to decode.", rEx));
            }
            catch (IndexOutOfRangeException indexEx)
            {
                // A short packet fails at the first out-of-range read, so later keys such as
                // Weight are missing.
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", indexEx));
            }
            return msg;
        }

        /// <summary>
        /// ID is big-endian across bytes 4 and 5.
        /// </summary>
        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // Both ID fields hold the same decimal string, so 0x01 0x00 gives "256".
            var value = ((dataToDecode[WeightPacket.ID1] * 256) + dataToDecode[WeightPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data { Text = value, Value = value });
        }
    }
}
