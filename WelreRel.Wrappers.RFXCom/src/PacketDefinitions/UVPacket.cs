using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    /// Packet Definition for UV messages.
    /// </summary>
    internal class UVPacket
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
        /// Byte location for the UV value.
        /// </summary>
        public const byte UV = 6;
        /// <summary>
        /// Byte location for the high byte of the temperature and sign bit.
        /// </summary>
        public const byte TemperatureH = 7;
        /// <summary>
        /// Shares byte 7 with TemperatureH, so the sign bit must be separated from the high
        /// temperature bits.
        /// </summary>
        public const byte TempSign = 7;
        /// <summary>
        /// Byte location for the low byte of the temperature.
        /// </summary>
        public const byte TemperatureL = 8;
        /// <summary>
        /// Byte location for battery level and signal level. Signal level
        /// is the 4 leftmost bits, battery level the 4 rightmost bits. <br/>
        /// For battery: 0-9 = 0-90% the value is in 10% steps: 0=10% etc. <br/>
        /// For rssi: 0-9 = 0-90 in 10% steps: 7   => SignalStrength*10 = 70%
        /// </summary>
        public const byte BatteryLevel = 9;  // [ = 0000 0000 = signallvl batterylvl ]
        /// <summary>
        /// Shares byte 9 with BatteryLevel. The signal level is the high nibble and the battery
        /// level the low nibble.
        /// </summary>
        public const byte Rssi = 9;
        /// <summary>
        /// Equals the last byte index, so a full packet is 10 bytes including the length byte.
        /// </summary>
        public const byte Size = 9;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x57 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType= 0x57;       //packet type (decimal 87)
        /// <summary>
        /// Subtypes run from 0x01 to 0x03. Zero and values above 3 find no Subtype-prefixed name.
        /// </summary>
        public const byte SubtypeUv1 = 0x01;
        public const byte SubtypeUv2 = 0x02;
        public const byte SubtypeUv3 = 0x03;
    }
}
