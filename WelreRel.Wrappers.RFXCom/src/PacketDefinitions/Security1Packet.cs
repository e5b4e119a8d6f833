/*
 * Byte offsets, subtype values and status values for a Security1 packet, read by
 * Security1MessageDecoder. ID1 to ID3 take indexes 4 to 6 and Status takes index 7. BatteryLevel,
 * Rssi and Filler all name index 8, which the decoder splits into a low nibble for battery and a
 * high nibble for signal level. Size is also 8.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    public class Security1Packet
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte SubType = 2;
        public const byte SeqNbr = 3;
        public const byte ID1 = 4;
        public const byte ID2 = 5;
        public const byte ID3 = 6;
        public const byte Status = 7;
        public const byte BatteryLevel = 8;
        public const byte Rssi = 8;
        public const byte Filler = 8;

        public const byte Size = 8;

        public const byte PType = 0x20; //32

        /// <summary>
        /// Subtype values run one after another from 0x00 to 0x07.
        /// </summary>
        public const byte SubtypeSecX10 = 0x00;
        public const byte SubtypeSecX10M = 0x01;
        public const byte SubtypeSecX10R = 0x02;
        public const byte SubtypeKD101 = 0x03;
        public const byte SubtypePowercodeSensor = 0x04;
        public const byte SubtypePowercodeMotion = 0x05;
        public const byte SubtypeCodesecure = 0x06;
        public const byte SubtypePowercodeAux = 0x07;

        /// <summary>
        /// Status values run from 0x00 to 0x0D and then from 0x10 to 0x17; no constant is defined
        /// for 0x0E or 0x0F.
        /// </summary>
        public const byte StatusNormal = 0x00;
        public const byte StatusNormalDelayed = 0x01;
        public const byte StatusAlarm = 0x02;
        public const byte StatusAlarmDelayed = 0x03;
        public const byte StatusMotion = 0x04;
        public const byte StatusNoMotion = 0x05;
        public const byte StatusPanic = 0x06;
        public const byte StatusPanicOff = 0x07;
        public const byte StatusTamper = 0x08;
        public const byte StatusArmAway = 0x09;
        public const byte StatusArmAwayDelayed = 0x0A;
        public const byte StatusArmHome = 0x0B;
        public const byte StatusArmHomeDelayed = 0x0C;
        public const byte StatusDisarm = 0x0D;
        public const byte StatusLightOff = 0x10;
        public const byte StatusLightOn = 0x11;
        public const byte StatusLighting2Off = 0x12;
        public const byte StatusLighting2On = 0x13;
        public const byte StatusDark = 0x14;
        public const byte StatusLight = 0x15;
        public const byte StatusBatLow = 0x16;
        public const byte StatusPairKD101 = 0x17;

    }
}
