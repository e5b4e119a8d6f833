using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for RFXMeter messages.
    /// </summary>
    internal class RFXMeterPacket 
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
        /// Byte location for Count1
        /// </summary>
        public const byte Count1 = 6;
        /// <summary>
        /// Byte location for Count2
        /// </summary>
        public const byte Count2 = 7;
        /// <summary>
        /// Byte location for Count3
        /// </summary>
        public const byte Count3 = 8;
        /// <summary>
        /// Byte location for Count4
        /// </summary>
        public const byte Count4 = 9;
        /// <summary>
        /// Byte location for filler bits and signal level, the 4 rightmost bits are the filler bits
        /// the 4 leftmost bits contain the signal level.
        /// </summary>
        public const byte Filler = 10;
        /// <summary>
        /// Shares byte 10 with Filler. The signal level is the high nibble and the filler the low
        /// nibble.
        /// </summary>
        public const byte Rssi = 10;
        /// <summary>
        /// Equals the last byte index, so a full packet is 11 bytes including the length byte.
        /// </summary>
        public const byte Size = 10;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x71 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x71;       //packet type (decimal 113)
        /// <summary>
        /// The Subtype prefix lets ConstantResolver map a subtype byte back to one of these names.
        /// </summary>
        public const byte SubtypeRfxMeterCount = 0x00;
        public const byte SubtypeRfxMeterInterval = 0x01;
        public const byte SubtypeRfxMeterCalib = 0x02;
        public const byte SubtypeRfxMeterAddr = 0x03;
        public const byte SubtypeRfxMeterCounterReset = 0x04;
        /// <summary>
        /// Values 0x05 to 0x0A have no named subtype and resolve to no name.
        /// </summary>
        public const byte SubtypeRfxMeterCounterSet = 0x0B;
        public const byte SubtypeRfxMeterSetInterval = 0x0C;
        public const byte SubtypeRfxMeterSetCalib = 0x0D;
        public const byte SubtypeRfxMeterSetAddr = 0x0E;
        public const byte SubtypeRfxMeterIdent = 0x0F;
    }
}
