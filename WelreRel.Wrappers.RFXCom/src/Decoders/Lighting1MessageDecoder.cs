/*
 * Decodes a Lighting1 packet into a Lighting1Message holding packet type, subtype, sequence
 * number, signal level, house and unit codes by subtype, and the command. An unsupported subtype
 * is noted as an exception while decoding continues. Only IndexOutOfRangeException is caught and
 * attached to the message here, so any other exception, including resolver failures, reaches the
 * caller.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class Lighting1MessageDecoder : AbstractCommandDecoder
    {
        public Lighting1MessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(Lighting1Packet)), assembler)
        {
        }

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new Lighting1Message();
            try
            {
                msg.Raw.Add("PacketType", new Data{ Text = "Lighting1" });
                byte subType = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithUnitAndHouseCodeData(msg, dataToDecode);
                PopulateWithCommandData(msg, dataToDecode);
            }
            catch (IndexOutOfRangeException indexEx)
            {
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", indexEx));
            }
            return msg;
        }

        private void PopulateWithCommandData(Message msg, byte[] dataToDecode)
        {
            byte cmd = GetCommand(dataToDecode);
            // The command byte is turned into a constant name under "Command" and then back into a
            // byte; when no byte comes back, a decoding error is recorded and no Command entry is
            // added.
            string cmdName = PacketConstantResolver.GetConstantNameByValue("Command", cmd);
            var cmdConstant = PacketConstantResolver.GetConstantByteValue(cmdName);
            if (!cmdConstant.HasValue)
                msg.AddException(new DecodingException("Failed to decode command."));
            else
                msg.Raw.Add("Command", GetCommandRawDataObject(cmdConstant.Value));
        }

        private void PopulateWithUnitAndHouseCodeData(Message msg, byte[] dataToDecode)
        {
            // X10 and AB400D carry both codes, with the house code byte passed through Chr; ARC
            // carries only a unit code; any other subtype adds neither entry.
            switch (dataToDecode[Lighting1Packet.Subtype])
            {
                case Lighting1Packet.SubtypeX10:
                case Lighting1Packet.SubtypeAb400D:
                msg.Raw.Add("HouseCode", new Data { Value = Chr(dataToDecode[Lighting1Packet.HouseCode]) });
                msg.Raw.Add("UnitCode", new Data{ Value = dataToDecode[Lighting1Packet.UnitCode].ToString(CultureInfo.InvariantCulture) });
                break;
                case Lighting1Packet.SubtypeArc:
                msg.Raw.Add("UnitCode", new Data{ Value = dataToDecode[Lighting1Packet.UnitCode].ToString(CultureInfo.InvariantCulture) });
                break;
            }
        }

        private byte GetCommand(byte[] dataToDecode)
        {
            // Reads the Cmnd position, which throws IndexOutOfRangeException on an array too short
            // to hold it.
            return dataToDecode[Lighting1Packet.Cmnd];
        }
    }
}
