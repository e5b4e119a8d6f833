namespace WelreRel.Wrappers.RFXCom.PacketDefinitions {
    /// <summary>
    /// Byte offsets shared by every received frame. Offset 0 is the length byte that
    /// ProcessReceivedChar uses to frame messages.
    /// </summary>
    internal class Packet {
        public const byte PacketLength = 0; // data array position for packet length
        public const byte PacketType = 1; // data array position for packet type
        public const byte Subtype = 2; // data array position for packet subtype
        public const byte SeqNbr = 3; // data array position for packet sequence number
    }
}
