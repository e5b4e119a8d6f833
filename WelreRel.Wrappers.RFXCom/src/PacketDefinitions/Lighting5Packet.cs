using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for Lighting5 messages (LightwaveRF, EMW100).
    /// </summary>
    internal class Lighting5Packet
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
        public const byte Subtype = 2;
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
        /// Byte location for the unit code.
        /// </summary>
        public const byte UnitCode = 7;
        /// <summary>
        /// Byte location for the commands.
        /// </summary>
        public const byte Cmnd = 8;
        /// <summary>
        /// Byte location for the dim level.
        /// </summary>
        public const byte Level = 9;
        /// <summary>
        /// Byte location for filler bits and signal level, the 4 rightmost bits are the filler bits
        /// the 4 leftmost bits contain the signal level.
        /// </summary>
        public const byte Filler = 10;
        /// <summary>
        /// Shares byte 10 with Filler; the signal level is the high nibble.
        /// </summary>
        public const byte Rssi = 10;
        /// <summary>
        /// Equals the last byte index, so a full packet is 11 bytes.
        /// </summary>
        public const byte Size = 10;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x14 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x14;       //packet type (decimal 20)
        /// <summary>
        /// The decoder chooses its set of allowed commands by these two subtype values.
        /// </summary>
        public const byte SubtypeLightwaveRF = 0x00;
        public const byte SubtypeEMW100 = 0x01;
        public const byte CommandOff = 0x00;
        public const byte CommandOn = 0x01;
        public const byte CommandGroupOff = 0x02;
        /// <summary>
        /// Has the same value as CommandGroupOff. A name lookup by value returns the first declared
        /// field, so 0x02 always resolves to CommandGroupOff, even for EMW100.
        /// </summary>
        public const byte CommandLearn = 0x02;
        /// <summary>
        /// The five mood commands take the consecutive values 0x03 to 0x07; 0x08 and 0x09 have no
        /// name.
        /// </summary>
        public const byte CommandMood1 = 0x03;
        public const byte CommandMood2 = 0x04;
        public const byte CommandMood3 = 0x05;
        public const byte CommandMood4 = 0x06;
        public const byte CommandMood5 = 0x07;
        public const byte CommandUnlock = 0x0A;
        public const byte CommandLock = 0x0B;
        public const byte CommandAllLock = 0x0C;
        public const byte CommandClose = 0x0D;
        public const byte CommandStop = 0x0E;
        public const byte CommandOpen = 0x0F;
        /// <summary>
        /// The only command whose decoding also reads the Level byte.
        /// </summary>
        public const byte CommandSetLevel = 0x10;
    }
}
