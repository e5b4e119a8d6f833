/*
 * Decodes a wind packet into a TemperatureMessage tagged "Wind", reusing its base decoder's
 * temperature and battery helpers with WindPacket positions. Decode reads ID, sequence number and
 * signal level, then temperature, wind chill (Wind4 only), average speed (every subtype but
 * Wind5), gust, direction and battery level, in that order. Each speed is given in m/s, km/h and
 * mph. An unsupported subtype is recorded without stopping; resolver errors and short arrays end
 * the steps and are attached to the message, which is always returned.
 */
using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class WindMessageDecoder : TemperatureMessageDecoder
    {
        /// <summary>
        /// Hands a resolver built over WindPacket to the base decoder, so base subtype and constant
        /// lookups resolve against WindPacket.
        /// </summary>
        public WindMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, new ConstantResolver(typeof(WindPacket)), assembler)
        {
        }

        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // ID is ID1 * 256 + ID2 as invariant decimal text, e.g. 1, 2 gives "258".
            var value = ((dataToDecode[WindPacket.ID1] * 256) + dataToDecode[WindPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data{ Text = value, Value = value });
        }

        private void PopulateWithWindChillData(Message msg, byte[] dataToDecode)
        {
            // Only Wind4 reports wind chill; other subtypes add no WindChill entry.
            if(dataToDecode[WindPacket.Subtype] == WindPacket.SubtypeWind4)
            {
                decimal value;
                // Bit 7 of the sign byte marks a negative value; the magnitude is ChillH (masked
                // to 7 bits when negative) * 256 + ChillL, divided by 10. With the sign bit set,
                // ChillH 0x80 and ChillL 25 give -2.5 °C.
                if ((dataToDecode[WindPacket.ChillSign] & 128) == 0)
                {
                    value = Math.Round((decimal)(dataToDecode[WindPacket.ChillH] * 256 + dataToDecode[WindPacket.ChillL]) / 10, 2);
                    msg.Raw.Add("WindChill", new Data { Text = string.Format("{0} {1}", value, "°C"), Value = value });
                }
                else
                {
                    value = -Math.Round((decimal)((dataToDecode[WindPacket.ChillH] & 127) * 256 + dataToDecode[WindPacket.ChillL]) / 10, 2);
                    msg.Raw.Add("WindChill", new Data { Text = string.Format("{0} {1}", value, "°C"), Value = value });
                }
            }
        }

        private void PopulateWithWindSpeedData(Message msg, byte[] dataToDecode)
        {
            var value = (dataToDecode[WindPacket.AvSpeedH]*256 + dataToDecode[WindPacket.AvSpeedL]);
            // Wind5 gets no average speed entries. For the rest the raw value is in tenths of m/s:
            // 250 gives 25 m/s, 250 * 0.36 = 90 km/h and 250 * 0.223693629 / 10 = 5.59 mph.
            if (dataToDecode[WindPacket.Subtype] != WindPacket.SubtypeWind5)
            {
                // This is decimal division, so the m/s value keeps its fraction: 123 becomes 12.3.
                var mtrSec = value/10m;
                // km/h and mph are doubles rounded to two places, while m/s stays decimal.
                var kmHr = Math.Round(value*0.36, 2);
                var mph = Math.Round(value*0.223693629/10, 2);
                msg.Raw.Add("WindSpeedAvgMtrSec", new Data { Text = $"{mtrSec} mtr/sec", Value = mtrSec });
                msg.Raw.Add("WindSpeedAvgKmHr", new Data { Text = $"{kmHr} km/h", Value = kmHr });
                msg.Raw.Add("WindSpeedAvgMph", new Data { Text = $"{mph} mph", Value = mph });
            }

            // Gust is decoded for every subtype, reusing value with the same scaling as the
            // average.
            value = (dataToDecode[WindPacket.GustH]*256 + dataToDecode[WindPacket.GustL]);
            var mtrSecGust = value/10m;
            var kmHrGust = Math.Round(value*0.36, 2);
            var mphGust = Math.Round(value*0.223693629/10, 2);
            msg.Raw.Add("WindSpeedGustMtrSec", new Data { Text = $"{mtrSecGust} mtr/sec", Value = mtrSecGust });
            msg.Raw.Add("WindSpeedGustKmHr", new Data { Text = $"{kmHrGust} km/h", Value = kmHrGust });
            msg.Raw.Add("WindSpeedGustMph", new Data { Text = $"{mphGust} mph", Value = mphGust });
        }

        private void PopulateWithWindDirectionData(Message msg, byte[] dataToDecode)
        {
            var cardinalDirection = string.Empty;
            var windDirValue = (dataToDecode[WindPacket.DirectionH]*256 + dataToDecode[WindPacket.DirectionL]);
            // Each compass point spans 22.5 degrees around its heading; the value is an int, so 0
            // to 11 and 349 and above map to N, and 200 falls in 191.26 to 213.76, giving "200
            // degrees SSW".
            if(windDirValue > 348.75 | windDirValue < 11.26)
                cardinalDirection = "N";
            else if (windDirValue < 33.76)
                cardinalDirection = "NNE";
            else if (windDirValue < 56.26)
                cardinalDirection = "NE";
            else if (windDirValue < 78.76)
                cardinalDirection = "ENE";
            else if (windDirValue < 101.26)
                cardinalDirection = "E";
            else if (windDirValue < 123.76)
                cardinalDirection = "ESE";
            else if (windDirValue < 146.26)
                cardinalDirection = "SE";
            else if (windDirValue < 168.76)
                cardinalDirection = "SSE";
            else if (windDirValue < 191.26)
                cardinalDirection = "S";
            else if (windDirValue < 213.76)
                cardinalDirection = "SSW";
            else if (windDirValue < 236.26)
                cardinalDirection = "SW";
            else if (windDirValue < 258.76)
                cardinalDirection = "WSW";
            else if (windDirValue < 281.26)
                cardinalDirection = "W";
            else if (windDirValue < 303.76)
                cardinalDirection = "WNW";
            else if (windDirValue < 326.26)
                cardinalDirection = "NW";
            else if (windDirValue < 348.76)
                cardinalDirection = "NNW";
            else
                cardinalDirection = "---";
            // Value keeps the numeric degrees; Text pairs them with the compass label.
            msg.Raw.Add("WindDirection", new Data { Text = string.Format("{0} degrees {1}", windDirValue, cardinalDirection), Value = windDirValue });
        }

        private void PopulateWithBatteryLevel(Message msg, byte[] dataToDecode)
        {
            // Wind3 reports battery as a percentage through the base helper; every other subtype
            // uses the simple level.
            if(dataToDecode[WindPacket.Subtype] == WindPacket.SubtypeWind3)
            {
                PopulateWithBatteryLevelPercentage(msg, dataToDecode);
            }
            else
            {
                PopulateWithBatteryLevelSimple(msg, dataToDecode);
            }
        }

        /// <summary>
        /// Overrides the base Decode, so it also runs when called through the base type.
        /// </summary>
        public override Message Decode(byte[] dataToDecode)
        {
            // The result is a TemperatureMessage, so callers find temperature and wind entries in
            // one Raw collection.
            var msg = new TemperatureMessage();
            try
            {
                msg.Raw.Add("PacketType", new Data{ Text = "Wind" });
                byte subType = GetSubtype(dataToDecode);
                if (!IsSupportedSubType(subType))
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithId(msg, dataToDecode);
                PopulateWithSeqNbr(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);
                // Passes WindPacket positions so the shared temperature helper reads this packet's
                // temperature bytes.
                PopulateWithTemperatureData(msg, dataToDecode, WindPacket.TemperatureH, WindPacket.TemperatureL);
                PopulateWithWindChillData(msg, dataToDecode);
                PopulateWithWindSpeedData(msg, dataToDecode);
                PopulateWithWindDirectionData(msg, dataToDecode);
                PopulateWithBatteryLevel(msg, dataToDecode);
            }
            catch (ResolverException rEx)
            {
                // Catching here keeps entries already added; the partial message is returned with
                // the error attached.
                msg.AddException(new DecodingException("Failed to decode.", rEx));
            }
            catch (IndexOutOfRangeException indexEx)
            {
                msg.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", indexEx));
            }
            return msg;
        }
    }
}
