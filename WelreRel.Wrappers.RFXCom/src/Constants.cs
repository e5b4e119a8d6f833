/*
 * Holds string constants for message field names and, in the nested Text class, the display text
 * for decoded values. Most outer values repeat their own field names. Several outer names
 * (PacketType, Subtype, Status, Command, BatteryLevel, HumidityStatus, TemperatureUnit, UVLevel)
 * are leading parts of Text field names. RawObjectAssembler finds a Text constant by its field
 * name, ignoring case, and may strip such a prefix to form the value. So Text field names act as
 * lookup keys, while their values are only shown.
 */
namespace WelreRel.Wrappers.RFXCom {
    internal class Constants {
        /// <summary>
        /// With this as prefix, PacketTypeLighting1 yields Value "Lighting1" and Text "Lighting1",
        /// while PacketTypeUndecodedRfMessage yields Value "UndecodedRfMessage" and Text "UNDECODED
        /// RF Message".
        /// </summary>
        public const string PacketType = "PacketType";
        public const string AdditionalData = "AdditionalData";
        public const string Subtype = "Subtype";
        public const string ID = "ID";
        public const string Unit = "Unit";
        public const string SeqNbr = "SeqNbr";
        public const string ID1To3 = "ID1To3";
        public const string UnitCode = "UnitCode";
        public const string HouseCode = "HouseCode";
        public const string SignalLevel = "SignalLevel";
        public const string Rssi = "Rssi";
        public const string Level = "Level";
        public const string Channel = "Channel";
        /// <summary>
        /// This is also a leading part of TemperatureUnitCelcius, so stripping with this prefix
        /// instead of TemperatureUnit would leave "UnitCelcius".
        /// </summary>
        public const string Temperature = "Temperature";
        public const string Humidity = "Humidity";
        public const string HumidityStatus = "HumidityStatus";
        public const string Rain = "Rain";
        public const string RainTotal = "RainTotal";
        public const string RainRate = "RainRate";

        #region Barometer

        public const string Barometer = "Barometer";
        public const string Forecast = "Forecast";
        #endregion

        #region Wind

        public const string WindChill = "WindChill";
        public const string WindDirection = "WindDirection";
        public const string WindSpeedAvgMtrSec = "WindSpeedAvgMtrSec";
        public const string WindSpeedAvgKmHr = "WindSpeedAvgKmHr";
        public const string WindSpeedAvgMph = "WindSpeedAvgMph";
        public const string WindSpeedGustMtrSec = "WindSpeedGustMtrSec";
        public const string WindSpeedGustKmHr = "WindSpeedGustKmHr";
        public const string WindSpeedGustMph = "WindSpeedGustMph";
        #endregion

        #region Power
        /// <summary>
        /// Unlike most constants here, the value differs from the field name because it drops the
        /// Power part.
        /// </summary>
        public const string PowerConsumptionMomentanous = "ConsumptionMomentanous";
        public const string PowerConsumptionTotal = "ConsumptionTotal";
        #endregion

        public const string TemperatureUnit = "TemperatureUnit";

        /// <summary>
        /// BatteryLevelOk with this prefix gives Value "Ok" and Text "OK".
        /// </summary>
        public const string BatteryLevel = "BatteryLevel";
        public const string Weight = "Weight";

        /// <summary>
        /// CommandAllOn with this prefix gives Value "AllOn" and Text "All On". CommandToggle is a
        /// Text field and is separate from the outer Toggle constant.
        /// </summary>
        public const string Command = "Command";
        public const string Toggle = "Toggle";
        /// <summary>
        /// StatusNormal with this prefix gives Value "Normal". StatusLighting2Off gives Value
        /// "Lighting2Off" with Text "Light 2 Off".
        /// </summary>
        public const string Status = "Status";
        public const string Counter = "Counter";
        public const string PowerKwh = "PowerKwh";
        public const string PowerKw = "PowerKw";
        public const string IntervalSeconds = "IntervalSeconds";
        public const string IntervalMinutes = "IntervalMinutes";
        public const string CalibrationMode = "CalibrationMode";
        public const string CalibrateCnt = "CalibrateCnt";
        public const string Message = "Message";
        /// <summary>
        /// The value's capitalization differs from the field name ("FWVersion" against FwVersion).
        /// </summary>
        public const string FwVersion = "FWVersion";
        public const string UVLevel = "UVLevel";

        /// <summary>
        /// Must hold public const strings only: lookup goes by field name, and GetRawConstantValue
        /// throws InvalidOperationException for a field that is not constant. Names must stay
        /// unique ignoring case, because the first case-insensitive match wins. Renaming a field
        /// changes lookups, while editing a value only changes the displayed text.
        /// </summary>
        public class Text {
            #region Packet types
            public const string PacketTypeInterfaceMessage = "Interface Message";
            public const string PacketTypeReceiverTransmitterMessage = "Receiver/Transmitter Message";
            public const string PacketTypeUndecodedRfMessage = "UNDECODED RF Message";
            public const string PacketTypeLighting1 = "Lighting1";
            public const string PacketTypeLighting2 = "Lighting2";
            public const string PacketTypeLighting3 = "Lighting3";
            public const string PacketTypeLighting4 = "Lighting4";
            public const string PacketTypeLighting5 = "Lighting5";
            public const string PacketTypeSecurity1 = "Security1";
            public const string PacketTypeCamera1 = "Camera1";
            public const string PacketTypeRemoteControlIr = "Remote control & IR";
            public const string PacketTypeThermostat1 = "Thermostat1";
            public const string PacketTypeThermostat2 = "Thermostat2";
            public const string PacketTypeThermostat3 = "Thermostat3";
            public const string PacketTypeTemp = "Temp";
            public const string PacketTypeHum = "Hum";
            public const string PacketTypeTempHum = "Temp Hum";
            public const string PacketTypeBaro = "Baro";
            public const string PacketTypeTempHumBaro = "Temp Hum Baro";
            public const string PacketTypeRain = "Rain";
            public const string PacketTypeWind = "Wind";
            public const string PacketTypeUv = "UV";
            public const string PacketTypeDt = "DateTime";
            public const string PacketTypeCurrent = "Current";
            public const string PacketTypeEnergy = "Energy";
            public const string PacketTypeGas = "Gas";
            public const string PacketTypeWater = "Water";
            public const string PacketTypeWeight = "Weight";
            public const string PacketTypeRfxSensor = "RFXSensor";
            public const string PacketTypeRfxMeter = "RFXMeter";
            public const string PacketTypeFs20 = "FS20";
            /// <summary>
            /// Has the same text as CommandUnknown; the distinct field names keep the two lookups
            /// apart.
            /// </summary>
            public const string PacketTypeUnknown = "Unknown";
            #endregion

            #region Status
            /// <summary>
            /// Has the same text as HumidityStatusNormal; each is found by its own name.
            /// </summary>
            public const string StatusNormal = "Normal";
            public const string StatusNormalDelayed = "Normal Delayed";
            public const string StatusAlarm = "Alarm";
            public const string StatusAlarmDelayed = "Alarm Delayed";
            public const string StatusMotion = "Motion";
            public const string StatusNoMotion = "No Motion";
            public const string StatusPanic = "Panic";
            /// <summary>
            /// The text reads "Panic End", but stripping the Status prefix leaves "PanicOff" as the
            /// value.
            /// </summary>
            public const string StatusPanicOff = "Panic End";
            public const string StatusTamper = "Tamper";
            public const string StatusArmAway = "Arm Away";
            public const string StatusArmAwayDelayed = "Arm Away Delayed";
            public const string StatusArmHome = "Arm Home";
            public const string StatusArmHomeDelayed = "Arm Home Delayed";
            public const string StatusDisarm = "Disarm";
            public const string StatusLightOff = "Light Off";
            public const string StatusLightOn = "Light On";
            public const string StatusLighting2Off = "Light 2 Off";
            public const string StatusLighting2On = "Light 2 On";
            public const string StatusDark = "Dark detected";
            public const string StatusLight = "Light Detected";
            public const string StatusBatLow = "Battery low MS10 or XX18 sensor";
            public const string StatusPairKD101 = "Pair KD101";
            #endregion

            #region Battery level
            /// <summary>
            /// Has the same text as UVLevelLow; the two are distinguished only by field name.
            /// </summary>
            public const string BatteryLevelLow = "Low";
            public const string BatteryLevelOk = "OK";
            #endregion

            #region Subtypes
            /// <summary>
            /// With the Subtype prefix, SubtypeX10 gives Value "X10", and SubtypeTemp2 gives Value
            /// "Temp2" with the longer device-list text.
            /// </summary>
            public const string SubtypeX10 = "X10";
            public const string SubtypeArc = "ARC";
            public const string SubtypeElroAb400 = "ELRO AB400";
            public const string SubtypeAc = "AC";
            public const string SubtypeHomeEasyEu = "HomeEasy EU";
            public const string SubtypeAnslut = "Anslut";
            public const string SubtypeIkeaKoppla = "Ikea Koppla";
            public const string SubtypeX10Security = "X10 security";
            public const string SubtypeX10SecurityMotion = "X10 security motion";
            public const string SubtypeX10SecurityRemote = "X10 security remote";
            public const string SubtypeKD101 = "KD101 smoke detector";
            public const string SubtypePowercodeSensor = "Visonic PowerCode sensor - primary contact";
            public const string SubtypePowercodeMotion = "Visonic PowerCode motion";
            public const string SubtypeCodesecure = "Visonic CodeSecure";
            public const string SubtypePowercodeAux = "Visonic PowerCode sensor - auxiliary contact";
            public const string SubtypeTemp1 = "TEMP1 - THR128/138, THC138";
            public const string SubtypeTemp2 = "TEMP2 - THC238/268,THN132,THWR288,THRN122,THN122,AW129/131";
            public const string SubtypeTemp3 = "TEMP3 - THWR800";
            public const string SubtypeTemp4 = "TEMP4 - RTHN318";
            public const string SubtypeTemp5 = "TEMP5 - LaCrosse TX3, TX4, TX17";
            public const string SubtypeTemp6 = "TEMP6 - TS15C";
            public const string SubtypeTempHum1 = "TH1 - THGN122/123,/THGN132,THGR122/228/238/268";
            public const string SubtypeTempHum2 = "TH2 - THGR810,THGN800";
            public const string SubtypeTempHum3 = "TH3 - RTGR328";
            public const string SubtypeTempHum4 = "TH4 - THGR328";
            public const string SubtypeTempHum5 = "TH5 - WTGR800";
            public const string SubtypeTempHum6 = "TH6 - THGR918,THGRN228,THGN500";
            public const string SubtypeTempHum7 = "TH7 - Cresta, TFA TS34C";
            public const string SubtypeTempHum8 = "TH8 - Esic";
            public const string SubtypeRain1 = "RAIN1 - RGR126/682/918";
            public const string SubtypeRain2 = "RAIN2 - PCR800";
            public const string SubtypeRain3 = "RAIN3 - TFA";
            public const string SubtypeRain4 = "RAIN4 - UPM RG700";
            public const string SubtypeHum1 = "HUM1 - LaCrosse TX3";
            public const string SubtypeWind1 = "WIND1 - WTGR800";
            public const string SubtypeWind2 = "WIND2 - WGR800";
            public const string SubtypeWind3 = "WIND3 - STR918, WGR918";
            public const string SubtypeWind4 = "WIND4 - TFA";
            public const string SubtypeWind5 = "WIND5 - UPM WDS500";
            public const string SubtypeWeight1 = "WEIGHT1 - BWR102";
            public const string SubtypeWeight2 = "WEIGHT2 - GR101";
            public const string SubtypeUv1 = "UV1 - UVN128, UV138";
            public const string SubtypeUv2 = "UV2 - UVN800";
            public const string SubtypeUv3 = "UV3 - TFA";
            public const string SubtypeAti = "ATI Remote Wonder";
            public const string SubtypeAti2 = "ATI Remote Wonder II";
            public const string SubtypeMedion = "Medion Remote";
            public const string SubtypePcRemote = "PC Remote";
            public const string SubtypeLightwaveRF = "LightwaveRF";
            public const string SubtypeEMW100 = "EMW100";
            /// <summary>
            /// For the RFXMeter subtypes, the value left after stripping Subtype (for example
            /// "RfxMeterCalib") is much shorter than the text shown.
            /// </summary>
            public const string SubtypeRfxMeterCount = "RFXMeter Counter";
            public const string SubtypeRfxMeterInterval = "RFXMeter Interval Acknowledged";
            public const string SubtypeRfxMeterCalib = "RFXMeter Calibration Mode Acknowledged";
            public const string SubtypeRfxMeterAddr = "RFXMeter Address Set Acknowledged";
            public const string SubtypeRfxMeterCounterReset = "RFXMeter Counter Reset Requested";
            public const string SubtypeRfxMeterCounterSet = "RFXMeter Counter Reset Acknowledged";
            public const string SubtypeRfxMeterSetInterval = "RFXMeter Set Interval Mode Requested";
            public const string SubtypeRfxMeterSetCalib = "RFXMeter Set Calibration Mode Requested";
            public const string SubtypeRfxMeterSetAddr = "RFXMeter Set Address Mode Requested";
            public const string SubtypeRfxMeterIdent = "RFXMeter Identification";
            /// <summary>
            /// SubtypeElec1 with the Subtype prefix gives Value "Elec1" and the text that lists its
            /// meters.
            /// </summary>
            public const string SubtypeElec1 = "ELEC1 - OWL CM113, Electrisave, cent-a-meter";
            public const string SubtypeElec2 = "ELEC2 - OWL CM119, CM160";
            #endregion

            #region Commands
            public const string CommandOn = "On";
            public const string CommandOff = "Off";
            public const string CommandAllOn = "All On";
            public const string CommandAllOff = "All Off";
            public const string CommandGroupOn = "Group On";
            public const string CommandGroupOff = "Group Off";
            public const string CommandChime = "Chime";
            public const string CommandDim = "Dim";
            public const string CommandBright = "Bright";
            public const string CommandUnknown = "Unknown";
            public const string CommandSetLevel = "Set Level";
            public const string CommandSetGroupLevel = "Set Group Level";
            public const string CommandProgram = "Program";
            public const string CommandToggle = "Toggle";
            /// <summary>
            /// The nine dim levels are separate constants; CommandDimLevel5 with the Command prefix
            /// gives Value "DimLevel5".
            /// </summary>
            public const string CommandDimLevel1 = "Dim Level 1";
            public const string CommandDimLevel2 = "Dim Level 2";
            public const string CommandDimLevel3 = "Dim Level 3";
            public const string CommandDimLevel4 = "Dim Level 4";
            public const string CommandDimLevel5 = "Dim Level 5";
            public const string CommandDimLevel6 = "Dim Level 6";
            public const string CommandDimLevel7 = "Dim Level 7";
            public const string CommandDimLevel8 = "Dim Level 8";
            public const string CommandDimLevel9 = "Dim Level 9";
            /// <summary>
            /// The Mood field names drop the word Group that the text keeps; for example,
            /// CommandMood1 shows "Group Mood 1".
            /// </summary>
            public const string CommandMood1 = "Group Mood 1";
            public const string CommandMood2 = "Group Mood 2";
            public const string CommandMood3 = "Group Mood 3";
            public const string CommandMood4 = "Group Mood 4";
            public const string CommandMood5 = "Group Mood 5";
            public const string CommandUnlock = "Unlock";
            public const string CommandLock = "Lock";
            public const string CommandAllLock = "All lock";
            /// <summary>
            /// The texts of Close, Stop and Open add "inline relay", which their field names do not
            /// carry.
            /// </summary>
            public const string CommandClose = "Close inline relay";
            public const string CommandStop = "Stop inline relay";
            public const string CommandOpen = "Open inline relay";
            #endregion

            #region Humidity status
            /// <summary>
            /// HumidityStatusDry with the HumidityStatus prefix gives Value "Dry". With a Status
            /// prefix nothing is stripped, because these names start with Humidity, so Value stays
            /// "HumidityStatusDry".
            /// </summary>
            public const string HumidityStatusDry = "Dry";
            public const string HumidityStatusComfortable = "Comfortable";
            public const string HumidityStatusNormal = "Normal";
            public const string HumidityStatusWet = "Wet";
            #endregion

            #region Temperature unit
            /// <summary>
            /// TemperatureUnitCelcius with the TemperatureUnit prefix gives Value "Celcius" and
            /// Text "°C"; the degree sign is part of the constant.
            /// </summary>
            public const string TemperatureUnitCelcius = "°C";
            public const string TemperatureUnitFahrenheit = "°F";
            #endregion

            #region UV level
            /// <summary>
            /// UVLevelVeryHigh with the UVLevel prefix gives Value "VeryHigh" and Text "Very High".
            /// </summary>
            public const string UVLevelLow = "Low";
            public const string UVLevelMedium = "Medium";
            public const string UVLevelHigh = "High";
            public const string UVLevelVeryHigh = "Very High";
            public const string UVLevelDangerous = "Dangerous";
            #endregion
        }
    }
}
