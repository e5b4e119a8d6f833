/*
 * Byte offsets of each field in a weight sensor packet, plus its packet type code and subtype
 * codes.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    internal class WeightPacket
    {
        public const byte PacketLength = 0x00;
        public const byte PacketType = 0x01;
        public const byte Subtype = 0x02;
        public const byte SeqNbr = 0x03;
        public const byte ID1 = 0x04;
        public const byte ID2 = 0x05;
        public const byte WeightHigh = 0x06;
        public const byte WeightLow = 0x07;
        public const byte Filler = 0x08;
        /// <summary>
        /// Filler, Rssi and Size all name offset 8.
        /// </summary>
        public const byte Rssi = 0x08;
        public const byte Size = 0x08;
        public const byte PType = 0x5D;
        public const byte SubtypeWeight1 = 0x01;
        public const byte SubtypeWeight2 = 0x02;

    }
}
