namespace WelreRel.Wrappers.RFXCom.PacketDefinitions {

    /// <summary>
    /// Byte offsets and values for lighting type 0x10 frames.
    /// </summary>
    internal class Lighting1Packet : Packet {
        public const byte HouseCode = 4; // data array position for housecode
        public const byte UnitCode = 5; // data array position for unitcode
        public const byte Cmnd = 6; // data array position for the switches command
        /// <summary>
        /// Filler, Rssi and Size all point to index 7, so the last byte carries the signal level.
        /// </summary>
        public const byte Filler = 7;
        public const byte Rssi = 7; // data array position for rssi of the switches command
        /// <summary>
        /// This is also the value of the length byte, giving 8 bytes in total.
        /// </summary>
        public const byte Size = 7; // size of the datastream for lighting packets
        public const byte PType = 0x10; // lighting, UNIVERSAL - X10 Lighting
        public const byte SubtypeX10 = 0; // subtype X10
        public const byte SubtypeArc = 1; // subtype ARC (address with 3 housecodes A, B or C)
        public const byte SubtypeAb400D = 2; // subtype ELRO AB400
        public const byte SubtypeWaveman = 3; // subtype Waveman
        public const byte SubtypeEmw200 = 4; // subtype Chacon EMW200
        public const byte SubtypeImpuls = 5; // subtype  IMPULS
        public const byte CommandOff = 0; // Light off
        public const byte CommandOn = 1; // Light on
        public const byte CommandDim = 2; // Dim
        public const byte CommandBright = 3; // Bright
        public const byte CommandAllOff = 5; // All lights off
        public const byte CommandAllOn = 6; // All lights on
        public const byte CommandChime = 7; // Only ARC, Chime on ARC decoder (since software version 0.1131 of the RFXCOM receiver/transmitter)
    }
}
