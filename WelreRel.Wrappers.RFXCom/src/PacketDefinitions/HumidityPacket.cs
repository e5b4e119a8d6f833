using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for Humidity messages.
    /// </summary>
    internal class HumidityPacket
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
        /// Byte location for the humidity value.
        /// </summary>
        public const byte Humidity = 6;
        /// <summary>
        /// Byte location for the humidity status.
        /// </summary>
        public const byte HumidityStatus = 7;
        /// <summary>
        /// Byte location for battery level and signal level. Signal level
        /// is the 4 leftmost bits, battery level the 4 rightmost bits. <br/>
        /// For battery: 0-9 = 0-90% the value is in 10% steps: 0=10% etc. <br/>
        /// For rssi: 0-9 = 0-90 in 10% steps: 7   => SignalStrength*10 = 70%
        /// </summary>
        public const byte BatteryLevel = 8;  // [ = 0000 0000 = signallvl batterylvl ]
        /// <summary>
        /// Shares byte 8 with BatteryLevel. The signal level is the high nibble and the battery
        /// level the low nibble, so both must be masked or shifted out of the same byte.
        /// </summary>
        public const byte Rssi = 8;
        /// <summary>
        /// Equals the last byte index, so byte 0 counts every byte after itself. A full packet is
        /// therefore Size + 1 = 9 bytes long.
        /// </summary>
        public const byte Size = 8;         //size of packet data (including length byte)
        /// <summary>
        /// Decoder dispatches on byte 1 of the buffer, and its case 0x51 must stay equal to this
        /// value.
        /// </summary>
        public const byte PType = 0x51;       //packet type (decimal 81)
        /// <summary>
        /// The only humidity subtype defined here. Other subtype values find no Subtype-prefixed
        /// constant.
        /// </summary>
        public const byte SubtypeHum1 = 0x01;
        /// <summary>
        /// Values of the HumidityStatus byte, looked up by the prefix HumidityStatus.
        /// </summary>
        public const byte HumidityStatusDry = 0x00;
        public const byte HumidityStatusComfortable = 0x01;
        public const byte HumidityStatusNormal = 0x02;
        public const byte HumidityStatusWet = 0x03;
    }
}
