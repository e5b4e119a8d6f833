/*
 * Turns a received Lighting2 byte array into a Lighting2Message whose Raw dictionary holds packet
 * type, subtype, ID, sequence number, signal level, unit, command and, for level commands, the
 * level. Decode reads the subtype and command bytes first, then calls the helpers in a fixed
 * order, each adding one keyed entry; offsets come from Lighting2Packet constants, and subtype and
 * command texts come through the packet resolver and assembler. An unsupported subtype or a short
 * array is handed to AddException instead of being thrown, and the partly filled message is still
 * returned.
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
    /// Decodes raw data that is received from RFXCOM transceiver into intelligible Lighting2Message message.
    /// </summary>
    public sealed class Lighting2MessageDecoder : AbstractCommandDecoder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Lighting2MessageDecoder" /> class.
        /// </summary>
        /// <param name="assembler">The assembler.</param>
        /// <param name="textConstantResolver">Provides easy way to get text part of a constant.</param>
        public Lighting2MessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(Lighting2Packet)), assembler) { }

        /// <summary>
        /// Decodes the specified data, received by transceiver.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        public override Message Decode(byte[] dataToDecode)
        {
         var decoded = new Lighting2Message();
            
            // A packet shorter than any offset read below throws IndexOutOfRangeException, which
            // is caught at the end; entries added before that point stay in the message.
            try
            {
                
                decoded.Raw.Add("PacketType", new Data(){Text="Lighting2"});

                byte subtype = GetSubtype(dataToDecode);
                byte command = GetCommand(dataToDecode);
                // An unsupported subtype does not stop decoding, so the remaining fields are still
                // read.
                if (!IsSupportedSubType(subtype))
                    decoded.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(decoded, dataToDecode);
                PopulateWithId(decoded, dataToDecode);
                PopulateWithSeqNbr(decoded, dataToDecode);
                PopulateWithSignalLevel(decoded, dataToDecode);
                decoded.Raw.Add("Unit", GetUnitCodeRawDataObject(dataToDecode));
                // The command byte is mapped to its constant name under the Command prefix and
                // then back to that constant's byte, which GetCommandRawDataObject uses to look up
                // the command text.
                string commandName = PacketConstantResolver.GetConstantNameByValue("Command", command);
                byte? val = PacketConstantResolver.GetConstantByteValue(commandName);
                if(!val.HasValue) decoded.AddException(new DecodingException("Failed to decode command."));
                // The switch tests the raw command byte; only the two set-level commands also add
                // a Level entry, and any other value is stored with the text Unknown.
                switch (command)
                {
                    case Lighting2Packet.CommandOff:
                    case Lighting2Packet.CommandOn:
                    case Lighting2Packet.CommandGroupOff:
                    case Lighting2Packet.CommandGroupOn:
                        decoded.Raw.Add("Command", GetCommandRawDataObject(val.Value));
                        break;
                    case Lighting2Packet.CommandSetLevel:
                        decoded.Raw.Add("Command", GetCommandRawDataObject(val.Value));
                        decoded.Raw.Add("Level", GetLevelRawDataObject(dataToDecode));
                        break;
                    case Lighting2Packet.CommandSetGroupLevel:
                        decoded.Raw.Add("Command", GetCommandRawDataObject(val.Value));
                        decoded.Raw.Add("Level", GetLevelRawDataObject(dataToDecode));
                        break;
                    default:
                        decoded.Raw.Add("Command", new Data(){Text="Unknown"});
                        break;
                }
            }         
            catch (IndexOutOfRangeException ex)
            {
                decoded.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", ex));
            }
            return decoded;
        }

        /// <summary>
        /// Gets the unit code raw data object.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        private Data GetUnitCodeRawDataObject(byte[] dataToDecode)
        {
            // Unit code is the byte's decimal text, so 0x0A gives "10", stored as both text and
            // value.
            string unitcode = dataToDecode[Lighting2Packet.UnitCode].ToString(CultureInfo.InvariantCulture);
            return new Data() { Text = unitcode , Value = unitcode };
        }
        private byte GetCommand(byte[] dataToDecode) 
        {
            return dataToDecode[Lighting2Packet.Cmnd];
        }
        private Data GetLevelRawDataObject(byte[] dataToDecode)
        {
            // Text is left null so the key-value output lists only the numeric level.
            return new Data() { Text = null, Value = dataToDecode[Lighting2Packet.Level] };
        }

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // Each ID byte gives two uppercase hex digits, so bytes 0x01, 0x2A, 0x0B, 0xFF give
            // "012A0BFF"; VBRight keeps the last two characters after the "0" pad.
            string id = SingleByteToString(dataToDecode[Lighting2Packet.ID1]) + VBRight("0" + SingleByteToString(dataToDecode[Lighting2Packet.ID2]), 2) + VBRight("0" + SingleByteToString(dataToDecode[Lighting2Packet.ID3]), 2) + VBRight("0" + SingleByteToString(dataToDecode[Lighting2Packet.ID4]), 2);
            msg.Raw.Add("ID", new Data() { Text = id, Value = id });
        }
    }
}
