/*
 * Names positions in a remote packet byte array plus four subtype values, 0 through 3. Toggle,
 * Filler, Rssi and Size all equal 6, so they address the same byte.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
	internal class RemotePacket
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte ID = 4;
        public const byte Cmnd = 5;
        public const byte Toggle = 6;
        public const byte Filler = 6;
        public const byte Rssi = 6;
        public const byte Size = 6;
        public const byte PType = 48;
        public const byte SubtypeAti = 0;
        public const byte SubtypeAti2 = 1;
        public const byte SubtypeMedion = 2;
        public const byte SubtypePcRemote = 3;
	}
}
