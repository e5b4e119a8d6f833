using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for Wind messages.
    /// </summary>
    internal class WindPacket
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
        /// Byte location for the ID1
        /// </summary>
        public const byte ID1 = 4;
        /// <summary>
        /// Byte location for ID2
        /// </summary>
        public const byte ID2 = 5;
        /// <summary>
        /// Byte location for the high byte of the direction.
        /// </summary>
        public const byte DirectionH = 6;
        /// <summary>
        /// Byte location for the low byte of the direction.
        /// </summary>
        public const byte DirectionL = 7;
        /// <summary>
        /// Byte location for the high byte of average speed.
        /// </summary>
        public const byte AvSpeedH = 8;
        /// <summary>
        /// Byte location for the low byte of the average speed.
        /// </summary>
        public const byte AvSpeedL = 9;
        /// <summary>
        /// Byte location for the high byte of the speed gust.
        /// </summary>
        public const byte GustH = 10;
        /// <summary>
        /// Byte location for the low byte of the speed gust.
        /// </summary>
        public const byte GustL = 11;
        /// <summary>
        /// Byte location for the high byte of the temperature. Value of this byte can be negative. i.e. Installed sign.
        /// </summary>
        public const byte TemperatureH = 12;
        /// <summary>
        /// Shares byte 12 with TemperatureH, so the sign bit must be separated before the high byte
        /// is used.
        /// </summary>
        public const byte TempSign = 12;
        /// <summary>
        /// Byte location for the low byte of the temperature.
        /// </summary>
        public const byte TemperatureL = 13;
        /// <summary>
        /// Byte location for the high byte of the chill factor. Value of this byte can be negative. i.e. Installed sign.
        /// </summary>
        public const byte ChillH = 14;
        /// <summary>
        /// Shares byte 14 with ChillH and holds the sign bit of the chill factor.
        /// </summary>
        public const byte ChillSign = 14;
        /// <summary>
        /// Byte location for the low byte of the chill factor.
        /// </summary>
        public const byte ChillL = 15;
        /// <summary>
        /// Byte location for battery level and signal level. Signal level
        /// is the 4 leftmost bits, battery level the 4 rightmost bits. <br/>
        /// For battery: 0-9 = 0-90% the value is in 10% steps: 0=10% etc. <br/>
        /// For rssi: 0-9 = 0-90 in 10% steps: 7   => SignalStrength*10 = 70%
        /// </summary>
        public const byte BatteryLevel = 16;  // [ = 0000 0000 = signallvl batterylvl ]
        /// <summary>
        /// Shares byte 16 with BatteryLevel. The signal level is the high nibble and the battery
        /// level the low nibble.
        /// </summary>
        public const byte Rssi = 16;
        /// <summary>
        /// Equals the last byte index, so a full packet is 17 bytes including the length byte.
        /// </summary>
        public const byte Size = 16;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x56 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x56;       //packet type (decimal 86)
        /// <summary>
        /// Subtypes run from 0x01 to 0x05. Zero and values above 5 find no Subtype-prefixed name.
        /// </summary>
        public const byte SubtypeWind1 = 0x01;
        public const byte SubtypeWind2 = 0x02;
        public const byte SubtypeWind3 = 0x03;
        public const byte SubtypeWind4 = 0x04;
        public const byte SubtypeWind5 = 0x05;

    }
}
