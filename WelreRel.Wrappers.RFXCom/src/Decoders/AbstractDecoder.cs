using System;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    /// Defines base decoder that is supposed to be extended by all decoders.
    /// Provides handy features in the decoding process.
    /// </summary>
    public abstract class AbstractDecoder : IDecoder
    {
        /// <summary>
        /// Provides easy way to get text part of a constant.
        /// </summary>
        protected readonly ConstantResolver TextConstantResolver;

        /// <summary>
        /// Provides easy way to get a WordBitSize and a ByteIndex of a constant.
        /// </summary>
        protected readonly ConstantResolver PacketConstantResolver;

        /// <summary>
        /// Assembles message that contains data per subtype, can be for instance WindMessage, WindEOLMessage or WindCalibMessage.
        /// </summary>
        protected readonly RawObjectAssembler Assembler;

        /// <summary>
        /// Decodes the specified data, received by transceiver.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        public abstract Message Decode(byte[] dataToDecode);

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractDecoder"/> class.
        /// </summary>
        /// <param name="textConstantResolver">Provides easy way to get text part of a constant.</param>
        /// <param name="packetConstantResolver">Provides easy way to get a WordBitSize and a ByteIndex of a constant.</param>
        /// <param name="assembler">Assembles message that contains data per subtype, can be for instance WindMessage, WindEOLMessage or WindCalibMessage.</param>
        protected AbstractDecoder(ConstantResolver textConstantResolver, ConstantResolver packetConstantResolver, RawObjectAssembler assembler)
        {
            TextConstantResolver = textConstantResolver;
            PacketConstantResolver = packetConstantResolver;
            Assembler = assembler;
        }

 

        /// <summary>
        /// Populates decoded message with humidity status.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithHumidityStatus(Message msg, byte[] dataToDecode)
        {
            Data? humidityStatusRawDataObject = GetHumidityStatusRawDataObject(dataToDecode);
            msg.Raw.Add("HumidityStatus", humidityStatusRawDataObject);
        }

        /// <summary>
        /// Gets the humidity status.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        protected Data GetHumidityStatusRawDataObject(byte value)
        {
            return Assembler.AssembleByPrefixAndValue (PacketConstantResolver, "HumidityStatus", value, true);
        }

        /// <summary>
        /// Gets the humidity status.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        protected Data? GetHumidityStatusRawDataObject(byte[] dataToDecode)
        {
            var index = PacketConstantResolver.GetConstantByteValue("HumidityStatus");
            return Assembler.AssembleByPrefixAndValue(PacketConstantResolver, "HumidityStatus", dataToDecode[index.Value], true);
        }

 

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        protected Data GetStatusRawDataObject(byte value)
        {
            return Assembler.AssembleByPrefixAndValue(PacketConstantResolver, "Status", value, false);
        }

        /// <summary>
        /// Gets raw data object containing the specified subtype.
        /// </summary>
        /// <param name="value">The subtype value.</param>
        /// <returns></returns>
        public Data GetSubtypeRawDataObject(byte value)
        {
            return Assembler.AssembleByPrefixAndValue (PacketConstantResolver, "Subtype", value, true);
        }
        
        /// <summary>
        /// Populates decoded message with subtype.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithSubtype(Message msg, byte[] dataToDecode)
        {
            Data? subtypeRawDataObject = GetSubtypeRawDataObject(dataToDecode);
            msg.Raw.Add("Subtype", subtypeRawDataObject);
        }

        /// <summary>
        /// Gets the index of the subtype byte.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="DecodingException"></exception>
        protected byte GetSubtypeByteIndex()
        {
            byte? index = PacketConstantResolver.GetConstantByteValue("Subtype");
            // A packet definition without a Subtype constant cannot be decoded at all, so this
            // throws instead of returning null.
            if (!index.HasValue)
                throw new DecodingException("Missing or invalid subtype.");

            return index.Value;
        }

        /// <summary>
        /// Gets the subtype.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        protected byte GetSubtype(byte[] dataToDecode)
        {
            // Throws IndexOutOfRangeException when the packet is shorter than the subtype index;
            // decoders catch that as an invalid length.
            return dataToDecode[GetSubtypeByteIndex()];
        }

        /// <summary>
        /// Populates decoded message with signal level.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithSignalLevel(Message msg, byte[] dataToDecode)
        {
            Data? signalLevelRawDataObject = GetSignalLevelRawDataObject(dataToDecode);
            msg.Raw.Add("SignalLevel", signalLevelRawDataObject);
        }

        /// <summary>
        /// Gets the raw data object for signal level.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        /// <exception cref="DecodingException"></exception>
        protected Data? GetSignalLevelRawDataObject(byte[] dataToDecode)
        {            
            byte? index = PacketConstantResolver.GetConstantByteValue("Rssi");
            if (!index.HasValue)
                throw new DecodingException("Missing or invalid signal level.");
            // Only the high nibble holds the signal level, giving 0 to 15; e.g. byte 0x70 yields
            // 7.
            int b = dataToDecode[index.Value] >> 4;
            return new Data(){Text = null, Value=b};
        }

        /// <summary>
        /// Gets raw data object containing subtype.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        protected Data? GetSubtypeRawDataObject(byte[] dataToDecode)
        {
            byte value = GetSubtype (dataToDecode);
            return Assembler.AssembleByPrefixAndValue (PacketConstantResolver, "Subtype", value, true);
        }

        /// <summary>
        /// Populates decoded message with sequence number.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithSeqNbr(Message msg, byte[] dataToDecode)
        {
            Data? seqNbrRawDataObject = GetSeqNbrRawDataObject (dataToDecode);
            msg.Raw.Add("SeqNbr", seqNbrRawDataObject);
        }

        /// <summary>
        /// Populates decoded message with battery level.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithBatteryLevelPercentage(Message msg, byte[] dataToDecode)
        {
            byte? index = PacketConstantResolver.GetConstantByteValue("BatteryLevel");
            if (!index.HasValue)
                throw new DecodingException("Missing or invalid battery level.");

            // Raw byte scaled to percent: 0 gives 10, 9 gives 100.
            decimal value = (((dataToDecode[index.Value]) + 1) * 10);
            msg.Raw.Add("BatteryLevel", new Data(){Text = Convert.ToInt32(value) + "%", Value = value});
        }

        /// <summary>
        /// Populates decoded message with battery level.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="dataToDecode">The data to decode.</param>
        protected void PopulateWithBatteryLevelSimple(Message msg, byte[] dataToDecode)
        {
            byte? index = PacketConstantResolver.GetConstantByteValue("BatteryLevel");
            if (!index.HasValue)
                throw new DecodingException("Missing or invalid battery level.");

            // Only the low nibble is tested; zero means low battery, any other value OK.
            if ((dataToDecode[index.Value] & 0x0F) == 0)
            {
              msg.Raw.Add("BatteryLevel", new Data(){Text="Low", Value=0});
            }
            else
            {
                msg.Raw.Add("BatteryLevel", new Data(){Text="OK", Value=1});
            }
        }

        /// <summary>
        /// Gets sequence number.
        /// </summary>
        /// <param name="dataToDecode">The data to decode.</param>
        /// <returns></returns>
        protected Data? GetSeqNbrRawDataObject(byte[] dataToDecode)
        {
            var index = PacketConstantResolver.GetConstantByteValue("SeqNbr");
            // Packet definitions without SeqNbr produce a null entry, which the key-value output
            // skips.
            if (index == null) return null;

            return new Data() { Text = SingleByteToString(dataToDecode[index.Value]), Value = dataToDecode[index.Value] };
        }

        /// <summary>
        /// Determines whether the specified subtype is supported subtype.
        /// </summary>
        /// <param name="subtype">The subtype.</param>
        /// <returns></returns>
        protected bool IsSupportedSubType(byte subtype)
        {
            return PacketConstantResolver.HasConstantWithPrefixAndValue("Subtype", subtype);
        }

        /// <summary>
        /// Returns a single byte as a string, like "0C" or "8E"
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        protected string SingleByteToString(byte b)
        {
            // BitConverter gives two uppercase hex digits without a dash for one byte, e.g. 12
            // gives "0C".
            return BitConverter.ToString(new[] {b});
        }

        /// <summary>
        /// Returns the rightmost characters of the string, as Right does in VB6.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="maxLength"></param>
        /// <returns>The rightmost characters, at most maxLength of them.</returns>
        protected static string VBRight(string str, int maxLength)
        {
            // Shorter strings come back unchanged; callers prepend "0" so the result is always two
            // characters.
            if (str.Length > maxLength)
            {
                return str.Substring(str.Length - maxLength, maxLength);
            }

            return str;
        }
        ///<summary>
        ///Converts an int to a char type. 
        ///<param ID="p_intByte">Integer to convert to char type</param>
        ///</summary>
        protected static string Chr(int p_intByte)
        {
            const char zero = '\0';

            // The int's bytes are read as UTF-16 and zero characters trimmed, so 65 yields "A".
            byte[] binaryByte = BitConverter.GetBytes(p_intByte);
            string unicodeString = System.Text.Encoding.Unicode.GetString(binaryByte);
            return unicodeString.Trim(zero);
        }
    }
}
