using System;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Resolvers;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using System.Globalization;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    ///   Lighting5 Message decoder. Handles Lighting5 (LightwaveRF and EMW100) 
    /// </summary>
    internal class Lighting5MessageDecoder : AbstractCommandDecoder
    {
        /// <summary>
        ///   Constructor.
        /// </summary>
        /// <param name="textConstantResolver">
        ///   ConstantResolver for the Lighting5 message.
        /// </param>
        /// <param name="assembler">
        ///   RawObjectAssembler to use when building the received message.
        /// </param>
        public Lighting5MessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler)
            : base(textConstantResolver, new ConstantResolver(typeof(Lighting5Packet)), assembler)
        {
        }

        /// <summary>
        ///   Decodes a Lighting5 message byte sequence.
        /// </summary>
        /// <param name="dataToDecode">Byte sequence that is about to be decoded.</param>
        /// <returns>A Lighting5 message.</returns>
        public override Message Decode(byte[] dataToDecode)
        {
            // The message is created before the try block, so a short buffer still returns a
            // message that carries the exception.
            var message = new Lighting5Message();
            try
            {
                message.Raw.Add("PacketType", new Data { Text = "Lighting5" });
                
                byte subtype = GetSubtype(dataToDecode);
                // An unsupported subtype is recorded as an exception, but decoding goes on and the
                // other fields are still filled.
                if (!IsSupportedSubType(subtype))
                    message.AddException(
                        new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));

                // Each Populate step reads fixed offsets, so a step that indexes past the array
                // ends the decode there. Steps run before it keep their entries.
                PopulateWithSubtype(message, dataToDecode);
                PopulateWithSeqNbr(message, dataToDecode);
                PopulateWithSignalLevel(message, dataToDecode);
                PopulateWithId(message, dataToDecode);
                PopulateWithUnitCodeData(message, dataToDecode);
                PopulateWithCommandData(message, dataToDecode);
            }
            catch (IndexOutOfRangeException e)
            {
                message.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }
            return message;
        }

        /// <summary>
        ///   Extracts the command byte from the byte array.
        /// </summary>
        /// <param name="dataToDecode">Byte sequence to extract data from.</param>
        /// <returns>Command byte extracted from the byte sequence.</returns>
        private byte GetCommand(byte[] dataToDecode)
        {
            return dataToDecode[Lighting5Packet.Cmnd];
        }

        /// <summary>
        ///   Populates a message with command text and value.
        /// </summary>
        /// <param name="msg">Message to populate with command data.</param>
        /// <param name="dataToDecode">Byte sequence containing command data.</param>
        private void PopulateWithCommandData(Message msg, byte[] dataToDecode)
        {
            byte cmdValue = GetCommand(dataToDecode);
            // "Command" is used as a prefix, so only Command* constants can match. No match gives
            // a null name, and the byte lookup below then yields null.
            string constantName = PacketConstantResolver.GetConstantNameByValue("Command", cmdValue);
            byte? commandByteValue = PacketConstantResolver.GetConstantByteValue(constantName);

            // A command byte with no named constant stops the decode here, after recording the
            // error.
            if (!commandByteValue.HasValue)
            {
                msg.AddException(new DecodingException("Failed to decode command."));
                return;
            }

            // Allowed commands depend on the subtype. A subtype that is neither LightwaveRF nor
            // EMW100 falls to the default case.
            switch (dataToDecode[Lighting5Packet.Subtype])
            {
                case Lighting5Packet.SubtypeLightwaveRF:
                    switch (cmdValue)
                    {
                        case Lighting5Packet.CommandOff:
                        case Lighting5Packet.CommandOn:
                        case Lighting5Packet.CommandGroupOff:
                        case Lighting5Packet.CommandMood1:
                        case Lighting5Packet.CommandMood2:
                        case Lighting5Packet.CommandMood3:
                        case Lighting5Packet.CommandMood4:
                        case Lighting5Packet.CommandMood5:
                        case Lighting5Packet.CommandUnlock:
                        case Lighting5Packet.CommandLock:
                        case Lighting5Packet.CommandAllLock:
                        case Lighting5Packet.CommandClose:
                        case Lighting5Packet.CommandStop:
                        case Lighting5Packet.CommandOpen:
                            msg.Raw.Add("Command", GetCommandRawDataObject(commandByteValue.Value));
                            break;
                        case Lighting5Packet.CommandSetLevel:
                            // Scales the Level byte by 3.2 and rounds with Convert.ToInt32, which
                            // rounds halves to even. For example, 31 × 3.2 = 99.2 gives 99 %.
                            int level = Convert.ToInt32(dataToDecode[Lighting5Packet.Level] * 3.2);
                            msg.Raw.Add("Command", GetCommandRawDataObject(commandByteValue.Value));
                            msg.Raw.Add("Level", new Data { Text = string.Format("{0} %", level), Value = level });
                            break;
                    }
                    break;
                // EMW100 accepts only off, on and learn. Learn has value 0x02 and shares its name
                // with CommandGroupOff.
                case Lighting5Packet.SubtypeEMW100:
                    switch (cmdValue)
                    {
                        case Lighting5Packet.CommandOff:
                        case Lighting5Packet.CommandOn:
                        case Lighting5Packet.CommandLearn:
                            msg.Raw.Add("Command", GetCommandRawDataObject(commandByteValue.Value));
                            break;
                    }
                    break;
                default:
                    msg.Raw.Add("Command", GetCommandRawDataObject(commandByteValue.Value));
                    break;
            }
        }

        /// <summary>
        ///   Populates a message with Id.
        /// </summary>
        /// <param name="msg">Message to populate with id data.</param>
        /// <param name="dataToDecode">Byte sequence containing id data.</param>
        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // The ID text is the three ID bytes concatenated in order ID1, ID2, ID3. Each byte's
            // text is prefixed with "0" and cut to its rightmost two characters.
            string id = AbstractDecoder.VBRight("0" + SingleByteToString(dataToDecode[Lighting5Packet.ID1]), 2) +
                        AbstractDecoder.VBRight("0" + SingleByteToString(dataToDecode[Lighting5Packet.ID2]), 2) +
                        AbstractDecoder.VBRight("0" + SingleByteToString(dataToDecode[Lighting5Packet.ID3]), 2);
            msg.Raw.Add("ID", new Data { Text = id, Value = id });
        }

        /// <summary>
        ///   Populates a message with unit code.
        /// </summary>
        /// <param name="msg">Message to populate with unit code data.</param>
        /// <param name="dataToDecode">Byte sequence containing unit code data.</param>
        private void PopulateWithUnitCodeData(Message msg, byte[] dataToDecode)
        {
            // Only Value is set, as the unit byte written in decimal with invariant culture. Text
            // stays unset.
            msg.Raw.Add("UnitCode", new Data { Value = dataToDecode[Lighting5Packet.UnitCode].ToString(CultureInfo.InvariantCulture) });
        }
    }
}
