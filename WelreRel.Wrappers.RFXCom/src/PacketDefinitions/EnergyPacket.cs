/*
 * Byte offsets into a received energy packet array, together with its packet type 0x5A and its
 * single subtype. Instant takes four consecutive bytes at indexes 7 to 10 and Total takes six at
 * 11 to 16. BatteryLevel and Rssi share index 17, which is also the value of Size.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    class EnergyPacket
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte ID1 = 4;
        public const byte ID2 = 5;
        public const byte Count = 6;
        public const byte Instant1 = 7;
        public const byte Instant2 = 8;
        public const byte Instant3 = 9;
        public const byte Instant4 = 10;
        public const byte Total1 = 11;
        public const byte Total2 = 12;
        public const byte Total3 = 13;
        public const byte Total4 = 14;
        public const byte Total5 = 15;
        public const byte Total6 = 16;
        public const byte BatteryLevel = 17;
        public const byte Rssi = 17;            // = BatteryLevel

        public const byte Size = 17;

        public const byte PType = 0x5A; // 90

        public const byte SubtypeElec2 = 0x01;
        

    }
}
