/*
 * Byte offsets and constant values for a received temperature, humidity and barometer packet of
 * type 0x54 with two subtypes. TemperatureH and TempSign both name index 6, so the sign is read
 * from the same byte as the high temperature byte. The barometer spans indexes 10 and 11.
 * BatteryLevel, Rssi and Size all equal 13.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
    class TemperatureHumidityBarometerPacket
    {
        public const byte PacketLength = 0;
        public const byte PacketType = 1;
        public const byte Subtype = 2;
        public const byte SeqNbr = 3;
        public const byte ID1 = 4;
        public const byte ID2 = 5;
        public const byte TemperatureH = 6;
        public const byte TempSign = 6;             // = TemperatureH
        public const byte TemperatureL = 7;
        public const byte Humidity = 8;
        public const byte HumidityStatus = 9;
        public const byte BaroH = 10;
        public const byte BaroL = 11;
        public const byte Forecast = 12;
        public const byte BatteryLevel = 13;
        public const byte Rssi = 13;                // = BatteryLevel

        public const byte Size = 13;

        public const byte PType = 0x54; //84

        public const byte SubtypeTempHumBaro1 = 0x01;
        public const byte SubtypeTempHumBaro2 = 0x02;
        /// <summary>
        /// Values of the HumidityStatus byte, looked up by the prefix HumidityStatus.
        /// </summary>
        public const byte HumidityStatusDry = 0x00;
        public const byte HumidityStatusComfortable = 0x01;
        public const byte HumidityStatusNormal = 0x02;
        public const byte HumidityStatusWet = 0x03;
    }
}
