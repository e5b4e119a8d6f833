/*
 * Byte offsets into a received CurrentPacket array, plus its packet type 0x59 and its single
 * subtype. BatteryLevel and Rssi both point at index 13, the same value as Size, so both are read
 * from one byte.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    class CurrentPacket
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte ID1 = 4;
        public const byte ID2 = 5;
        public const byte Count = 6;
        public const byte Ch1H = 7;
        public const byte Ch1L = 8;
        public const byte Ch2H = 9;
        public const byte Ch2L = 10;
        public const byte Ch3H = 11;
        public const byte Ch3L = 12;
        public const byte BatteryLevel = 13;
        public const byte Rssi = 13;            // = BatteryLevel

        public const byte Size = 13;

        public const byte PType = 0x59; //89

        public const byte SubTypeElec1 = 0x01;
    }
}
