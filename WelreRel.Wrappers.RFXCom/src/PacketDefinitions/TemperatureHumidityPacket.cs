using System;

namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    /// <summary>
    ///   Packet Definition for TemperatureHumidity messages.
    /// </summary>
    internal class TemperatureHumidityPacket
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
        /// Shares byte 6 with TemperatureH, so the sign bit must be removed before the high byte is
        /// used as magnitude.
        /// </summary>
        public const byte TempSign = 6;
        /// <summary>
        /// Byte location for the low byte of the temperature.
        /// </summary>
        public const byte TemperatureL = 7;
        /// <summary>
        /// Byte location for the humidity value.
        /// </summary>
        public const byte Humidity = 8;
        /// <summary>
        /// Byte location for the humidity status.
        /// </summary>
        public const byte HumidityStatus = 9;
        /// <summary>
        /// Byte location for battery level and signal level. Signal level
        /// is the 4 leftmost bits, battery level the 4 rightmost bits. <br/>
        /// For battery: 0-9 = 0-90% the value is in 10% steps: 0=10% etc. <br/>
        /// For rssi: 0-9 = 0-90 in 10% steps: 7   => SignalStrength*10 = 70%
        /// </summary>
        public const byte BatteryLevel = 10;  // [ = 0000 0000 = signallvl batterylvl ]
        /// <summary>
        /// Shares byte 10 with BatteryLevel; the signal level is the high nibble.
        /// </summary>
        public const byte Rssi = 10;
        /// <summary>
        /// Equals the last byte index, so a full packet is 11 bytes.
        /// </summary>
        public const byte Size = 10;         //size of packet data (including length byte)
        /// <summary>
        /// Matches the 0x52 case in Decoder's dispatch switch.
        /// </summary>
        public const byte PType = 0x52;       //packet type (decimal 82)
        /// <summary>
        /// Subtypes run from 0x01 to 0x08. TemperatureHumidityBarometricMessageDecoder tests the
        /// first two of them to decide whether to add a Channel entry.
        /// </summary>
        public const byte SubtypeTempHum1 = 0x01;
        public const byte SubtypeTempHum2 = 0x02;
        public const byte SubtypeTempHum3 = 0x03;
        public const byte SubtypeTempHum4 = 0x04;
        public const byte SubtypeTempHum5 = 0x05;
        public const byte SubtypeTempHum6 = 0x06;
        public const byte SubtypeTempHum7 = 0x07;
        public const byte SubtypeTempHum8 = 0x08;
        /// <summary>
        /// These four status values occupy 0x00 to 0x03, one for each value of the HumidityStatus
        /// byte. They share the prefix HumidityStatus, under which the decoder looks them up.
        /// </summary>
        public const byte HumidityStatusDry = 0x00;
        public const byte HumidityStatusComfortable = 0x01;
        public const byte HumidityStatusNormal = 0x02;
        public const byte HumidityStatusWet = 0x03;
    }
}
