using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for Temperature messages.
    /// </summary>
    internal class TemperaturePacket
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
        /// Byte location for the high byte of the temperature and sign bit.
        /// </summary>
        public const byte TemperatureH = 6;
        /// <summary>
        /// Shares byte 6 with TemperatureH, so the sign bit must be separated from the magnitude.
        /// </summary>
        public const byte TempSign = 6;
        /// <summary>
        /// Byte location for the low byte of the temperature.
        /// </summary>
        public const byte TemperatureL = 7;
        /// <summary>
        /// Byte location for battery level and signal level. Signal level
        /// is the 4 leftmost bits, battery level the 4 rightmost bits. <br/>
        /// For battery: 0-9 = 0-90% the value is in 10% steps: 0=10% etc. <br/>
        /// For rssi: 0-9 = 0-90 in 10% steps: 7   => SignalStrength*10 = 70%
        /// </summary>
        public const byte BatteryLevel = 8;  // [ = 0000 0000 = signallvl batterylvl ]
        /// <summary>
        /// Shares byte 8 with BatteryLevel; the signal level is the high nibble.
        /// </summary>
        public const byte Rssi = 8;
        /// <summary>
        /// Equals the last byte index, so a full packet is 9 bytes.
        /// </summary>
        public const byte Size = 8;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x50 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x50;       //packet type (decimal 80)
        /// <summary>
        /// Subtypes run from 0x01 to 0x06. Values outside that range find no Subtype-prefixed name.
        /// </summary>
        public const byte SubtypeTemp1 = 0x01;
        public const byte SubtypeTemp2 = 0x02;
        public const byte SubtypeTemp3 = 0x03;
        public const byte SubtypeTemp4 = 0x04;
        public const byte SubtypeTemp5 = 0x05;
        public const byte SubtypeTemp6 = 0x06;
    }
}
