/*
 * Byte offsets into a received Lighting4 packet: three command bytes at indexes 4 to 6, pulse
 * bytes at 7 and 8, and a filler at 9, which equals Size. The packet type is 0x13.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    class Lighting4Packet
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte Cmd1 = 4;
        public const byte Cmd2 = 5;
        public const byte Cmd3 = 6;
        public const byte PulseHigh = 7;
        public const byte PulseLow = 8;
        public const byte Filler = 9;

        public const byte Size = 9;

        public const byte PType = 0x13; //19

        public const byte SubtypePT2262 = 0x00;
    }
}
