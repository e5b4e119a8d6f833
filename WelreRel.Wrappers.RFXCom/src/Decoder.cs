/*
 * Turns one received byte buffer into a decoded Message by choosing a decoder from the packet type
 * byte. Decode stores the buffer in _recbuf and clears _decoded before calling decode_messages,
 * which reads that shared field. decode_messages builds a fresh ConstantResolver over
 * Constants.Text and a fresh RawObjectAssembler, passes both to the chosen decoder, and returns
 * that decoder's result. Lighting4 and any unrecognised type byte give null, with no decoder run.
 * Calling decode_messages before any Decode leaves _recbuf null, so its first index throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelreRel.Wrappers.RFXCom.Decoders;
using WelreRel.Wrappers.RFXCom.Resolvers;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;

namespace WelreRel.Wrappers.RFXCom
{
    /// <summary>
    ///   Main decode class, used to decode all incoming bytes.
    /// </summary>
    public sealed class Decoder
    {
        // raw data array
        private byte[] _recbuf;
        /// <summary>
        ///   Transceiver type.
        /// </summary>
        public byte? TrxType { get; set; }

        /// <summary>
        ///   FW version.
        /// </summary>
        public byte? FWversion { get; set; }
        /// <summary>
        /// The capacity of 20 only presizes the list; it grows past that if needed.
        /// </summary>
        private readonly List<KeyValuePair<string,string>> _decoded = new List<KeyValuePair<string, string>>(20);

        public Message Decode(byte[] recBuf)
        {
            // Kept in a field because decode_messages takes no argument and reads the buffer from
            // here.
            _recbuf = recBuf;
            _decoded.Clear();
            return decode_messages();
        }

        public void WriteMessage(string msg)
        {
            // Forwards with newLine set to true.
            WriteMessage(msg, true);
        }

        public void WriteMessage(string msg, bool newLine)
        {
            Console.WriteLine(msg);
        }

        public Message decode_messages()
        {
            AbstractDecoder msgDecoder;
            // Both objects are created again on every call, so no resolver or assembler state
            // carries over from one buffer to the next.
            var constantResolver = new ConstantResolver(typeof(Constants.Text));
            var rawObjectAssembler = new RawObjectAssembler();
            // A null buffer throws NullReferenceException and an empty one throws
            // IndexOutOfRangeException here, before any decoder's own catch can turn the error
            // into a DecodingException.
            switch (_recbuf[Packet.PacketType])
            {
                // Every PType must differ, since C# rejects duplicate case labels, so two packet
                // definitions sharing a type byte would not compile.
                case CurrentPacket.PType: // current message 
                    msgDecoder = new CurrentMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case EnergyPacket.PType: // energy message
                    msgDecoder = new EnergyMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case HumidityPacket.PType: // humidity message
                    msgDecoder = new HumidityMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case Lighting1Packet.PType: // Lighting1 message
                    msgDecoder = new Lighting1MessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case Lighting2Packet.PType: // Lighting2 message
                    msgDecoder = new Lighting2MessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case Lighting3Packet.PType: // Lighting3 message
                    msgDecoder = new Lighting3MessageDecoder(constantResolver, rawObjectAssembler);
                    break;           
                // Returns null just like an unknown type, so a caller cannot tell a Lighting4
                // packet from an unrecognised one.
                case Lighting4Packet.PType: // not decoded
                    return null;
                case Lighting5Packet.PType: // Lighting5 message
                    msgDecoder = new Lighting5MessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case RFXMeterPacket.PType: // RFXMeter message
                    msgDecoder = new RFXMeterMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case RainPacket.PType: // Rain gauge message
                    msgDecoder = new RainMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case RemotePacket.PType: // remote control message
                    msgDecoder = new RemoteMessageDecoder(constantResolver, rawObjectAssembler);
                    break;  
                case Security1Packet.PType:
                    msgDecoder = new Security1MessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                // The barometer packet type goes to the decoder that extends the temperature and
                // humidity decoder.
                case TemperatureHumidityBarometerPacket.PType: // Temp + Hum + Baro message
                    msgDecoder = new TemperatureHumidityBarometricMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case TemperatureHumidityPacket.PType: // Temp + Hum message
                    msgDecoder = new TemperatureHumidityMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case TemperaturePacket.PType: // temperature message
                    msgDecoder = new TemperatureMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case UVPacket.PType: // UV sensor
                    msgDecoder = new UVMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case WeightPacket.PType: // Weight scale
                    msgDecoder = new WeightMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                case WindPacket.PType: // Wind sensor
                    msgDecoder = new WindMessageDecoder(constantResolver, rawObjectAssembler);
                    break;
                // Any other type byte yields null instead of a Message.
                default:
                    return null;
            }

            // Passes the whole buffer, length and type bytes included, so each decoder's offsets
            // count from index 0.
            return msgDecoder.Decode(_recbuf);
        }
    }
}
