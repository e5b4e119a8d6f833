namespace WelreRel.Wrappers.RFXCom.PacketDefinitions {

    /// <summary>
    /// See http://www.rfxcom.com/oregon.htm#RAIN_1_RGR126_682_918_&_THGR228N 
    /// </summary>
    internal class RainPacket {
        /// <summary>
        /// Offsets repeat those in Packet, because this class does not derive from it.
        /// </summary>
        public const byte PacketLength = 0; // data array position for packet length
        public const byte PacketType = 1; // data array position for packet type
        public const byte Subtype = 2; // data array position for subtype
        public const byte SeqNbr = 3; // data array position for sequence number
        public const byte ID1 = 4; // data array position for ID1
        public const byte ID2 = 5; // data array position for ID2
        /// <summary>
        /// The rate is split across two bytes, high byte first.
        /// </summary>
        public const byte RainRateH = 6; // Rain rate high byte
        public const byte RainRateL = 7; // Rain rate low byte
        /// <summary>
        /// The total is split across three bytes, highest byte first.
        /// </summary>
        public const byte RainTotal1 = 8; // Total rain high byte
        public const byte RainTotal2 = 9; // Total rain middle byte
        public const byte RainTotal3 = 10; // Total rain low byte
        /// <summary>
        /// Battery level and rssi share index 11, which is also Size.
        /// </summary>
        public const byte BatteryLevel = 11; // data array position for battery level
        public const byte Rssi = 11; // data array position for rssi
        /// <summary>
        /// This is also the value of the length byte, giving 12 bytes in total.
        /// </summary>
        public const byte Size = 11; // size of the datastream for rain packets
        public const byte PType = 0x55; //( 85)rain 
        public const byte SubtypeRain1 = 0x01; // RAIN1 – RGR126/682/918 
        public const byte SubtypeRain2 = 0x02; // RAIN2 – PCR800 
        public const byte SubtypeRain3 = 0x03; // RAIN3 – TFA 
        public const byte SubtypeRain4 = 0x04; // RAIN4 – UPM RG700 
    }
}
