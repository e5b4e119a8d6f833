/*
 * Decodes a received Lighting3 packet into a Lighting3Message whose Raw entries hold the packet
 * type, subtype, sequence number, signal level and command. Decode runs the inherited populate
 * steps first and then PopulateWithCommandData. That method maps the command byte through the
 * packet constant resolver and a local switch. An unsupported subtype or an unresolvable command
 * is recorded on the message rather than stopping decoding. Only IndexOutOfRangeException is
 * caught, so any other exception from these steps reaches the caller.
 */
using System;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    class Lighting3MessageDecoder : AbstractCommandDecoder
    {
        public Lighting3MessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) :
            base(textConstantResolver, new ConstantResolver(typeof (Lighting3Packet)), assembler)
        {

        }

        #region Implementation of AbstractCommandDecoder

        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new Lighting3Message();
            try
            {
                msg.Raw.Add("PacketType",
                            new Data { Text = "Lighting3" });
                byte subtype = GetSubtype(dataToDecode);
                if (IsSupportedSubType(subtype) == false)
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subtype)));
                PopulateWithSubtype(msg, dataToDecode);                
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                PopulateWithCommandData(msg, dataToDecode);
            }
            catch (System.IndexOutOfRangeException e)
            {
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }
            return msg;
        }

        #endregion

        private void PopulateWithCommandData(Message msg, byte[] dataToDecode)
        {
            byte commandByteValue = GetCommand(dataToDecode);
            // The byte is turned into a constant name under the Command prefix and then back into
            // a byte; if that round trip gives null, the command counts as undecodable and no
            // Command entry is added.
            string commandName = PacketConstantResolver.GetConstantNameByValue("Command", commandByteValue);
            byte? commandByte = PacketConstantResolver.GetConstantByteValue(commandName);
            if (!commandByte.HasValue)
            {
                msg.AddException(new DecodingException("Failed to decode command."));
            }
            else
            {
                // The exact values 0x00, 0x01, 0x20 and 0x21 are matched first; every other byte
                // falls to the range checks in default.
                switch (commandByteValue)
                {
                    case 0x00:
                        msg.Raw.Add("Command", new Data {Text = "Off", Value = "Off"});
                        break;
                    case 0x01:
                        msg.Raw.Add("Command", new Data {Text = "On", Value = "On"});
                        break;
                    case 0x20:
                        msg.Raw.Add("Command", new Data { Text = "Set Level", Value = "SetLevel" });
                        // Set Level also stores the raw byte at index 6 as Level, and this entry
                        // stays after the Command entry is replaced below.
                        msg.Raw.Add("Level", new Data { Text = "Set Level", Value = dataToDecode[6] });
                        break;
                    case 0x21:
                        msg.Raw.Add("Command", new Data { Text = "Program", Value = "Program" });
                        break;
                    default:
                        // Bytes 0x10 to 0x17 decode as Dim and 0x18 to 0x1F as Bright; for
                        // example, 0x13 passes the first check and gives Dim, while 0x22 fails
                        // both checks and gives Unknown.
                        if ((dataToDecode[Lighting3Packet.Cmnd] >= 0x10) & (dataToDecode[Lighting3Packet.Cmnd] < 0x18))
                        {
                            msg.Raw.Add("Command", new Data {Text = "Dim", Value = "Dim"});
                        }
                        else if ((dataToDecode[Lighting3Packet.Cmnd] >= 0x18) & (dataToDecode[Lighting3Packet.Cmnd] < 0x20))
                        {
                            msg.Raw.Add("Command", new Data {Text = "Bright", Value = "Bright"});
                        }
                        else
                        {
                            msg.Raw.Add("Command", new Data { Text = "Unknown", Value = "Unknown" });
                        }
                        break;
                }
                // Replaces the "Command" entry added by the switch with the resolved command data.
                msg.Raw["Command"] = GetCommandRawDataObject((byte)commandByte);
            }
        }

        private byte GetCommand(byte[] dataToDecode)
        {
            return dataToDecode[Lighting3Packet.Cmnd];
        }
    }
}
