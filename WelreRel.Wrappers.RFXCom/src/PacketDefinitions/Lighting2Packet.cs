using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for Lighting2 messages.
    /// </summary>
    internal class Lighting2Packet
    {
        /// <summary>
        /// Byte location for the packet length.
        /// </summary>
        public const byte PacketLength = 0;
        /// <summary>
        /// Byte location for the packet type.
        /// </summary>
        public const byte PacketType = 1;
        /// <summary>
        /// Byte location for the sub type.
        /// </summary>
        public const byte SubType = 2;
        /// <summary>
        /// Byte location for the sequence number.
        /// </summary>
        public const byte SeqNbr = 3;
        /// <summary>
        /// Byte location for ID1
        /// </summary>
        public const byte ID1 = 4;
        /// <summary>
        /// Byte location for ID2
        /// </summary>
        public const byte ID2 = 5;
        /// <summary>
        /// Byte location for ID3
        /// </summary>
        public const byte ID3 = 6;
        /// <summary>
        /// Byte location for ID4
        /// </summary>
        public const byte ID4 = 7;
        /// <summary>
        /// Byte location for the unit code.
        /// </summary>
        public const byte UnitCode = 8;
        /// <summary>
        /// Byte location for the commands.
        /// </summary>
        public const byte Cmnd = 9;
        /// <summary>
        /// Byte location for the dim level.
        /// </summary>
        public const byte Level = 10;
        /// <summary>
        /// Byte location for filler bits and signal level, the 4 rightmost bits are the filler bits
        /// the 4 leftmost bits contain the signal level.
        /// </summary>
        public const byte Filler = 11;
        /// <summary>
        /// Shares byte 11 with Filler; the signal level is the high nibble.
        /// </summary>
        public const byte Rssi = 11;
        /// <summary>
        /// Equals the last byte index, so a full packet is 12 bytes including the length byte.
        /// </summary>
        public const byte Size = 11;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x11 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x11;       //packet type (decimal 17)
        /// <summary>
        /// The three subtypes take the consecutive values 0x00 to 0x02.
        /// </summary>
        public const byte SubtypeAC = 0x00;
        public const byte SubtypeHEU = 0x01;
        public const byte SubtypeANSLUT = 0x02;
        /// <summary>
        /// Commands take the values 0x00 to 0x05. The "Command" prefix is what a lookup of a
        /// command's name by value searches on.
        /// </summary>
        public const byte CommandOff = 0x00;
        public const byte CommandOn = 0x01;
        /// <summary>
        /// The level commands imply that a Level byte at offset 10 goes with them.
        /// </summary>
        public const byte CommandSetLevel = 0x02;
        public const byte CommandGroupOff = 0x03;
        public const byte CommandGroupOn = 0x04;
        public const byte CommandSetGroupLevel = 0x05;
    }
}
