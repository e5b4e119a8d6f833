/*
 * Names positions in a received Lighting1 byte array, which Lighting1MessageDecoder indexes with
 * Subtype and Cmnd; Filler, Rssi and Size all equal 6.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
	internal class Lighting1Packet
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte HouseCode = 4;
        public const byte Cmnd = 5;
        public const byte Filler = 6;
        public const byte Rssi = 6;
        public const byte Size = 6;
        public const byte PType = 16;
	}
}
