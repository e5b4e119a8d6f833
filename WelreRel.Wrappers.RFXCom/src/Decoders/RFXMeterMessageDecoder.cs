/*
 * Turns a received RFXMeter packet, given as a byte array, into an RFXMeterMessage whose Raw
 * collection holds named Data entries. Decode first adds the entries every subtype shares, then
 * branches on the subtype byte to read counters, intervals, calibration timings, channel messages
 * and the device ID from fixed offsets. Constants from RFXMeterPacket pick the subtype and counter
 * and ID offsets; a few offsets are plain literals. Decoding errors are recorded on the message
 * instead of thrown, so the caller always gets a message back and must check its exceptions.
 */
#region

using System;
using System.Globalization;
using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

#endregion

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    internal class RFXMeterMessageDecoder : AbstractDecoder
    {
        /// <summary>
        /// The base receives a second ConstantResolver built over RFXMeterPacket, next to the
        /// shared text resolver and the assembler passed in.
        /// </summary>
        public RFXMeterMessageDecoder(ConstantResolver textConstantResolver, RawObjectAssembler assembler)
            : base(textConstantResolver, new ConstantResolver(typeof (RFXMeterPacket)), assembler)
        {
        }

        /// <summary>
        /// Never returns null; a packet that is too short or cannot be resolved still yields a
        /// partially filled message with a DecodingException attached. Exceptions other than the
        /// two caught below propagate to the caller.
        /// </summary>
        public override Message Decode(byte[] dataToDecode)
        {
            var msg = new RFXMeterMessage();

            try
            {
                // Added before any byte is read, so even a message that fails at once still names
                // its packet type.
                msg.Raw.Add("PacketType", new Data {Text = "RFXMeter"});

                var subType = GetSubtype(dataToDecode);
                // An unsupported subtype is recorded but does not stop decoding; the shared fields
                // are still filled and the switch below adds nothing more when no case matches.
                if(!IsSupportedSubType(subType))
                {
                    msg.AddException(new DecodingException(string.Format("Subtype {0} is not supported.", subType)));
                }

                PopulateWithSubtype(msg, dataToDecode);
                PopulateWithSignalLevel(msg, dataToDecode);

                switch(subType)
                {
                    case RFXMeterPacket.SubtypeRfxMeterCount:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        // Big-endian 32-bit counter built from four bytes. Each byte is widened to
                        // long before shifting, so a top byte of 0x80 or more stays positive
                        // instead of overflowing int. Example: 0x00, 0x01, 0x86, 0xA0 gives 65536
                        // + 34304 + 160 = 100000.
                        var value = (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count1]) << 24) + (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count2]) << 16) +
                                    (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count3]) << 8) + dataToDecode[RFXMeterPacket.Count4];

                        // Integer division on a long, so the fraction is dropped: 100000 gives
                        // 100, and 1999 gives 1.
                        var kwh = value/1000;

                        msg.Raw.Add("Counter", new Data {Value = value});
                        msg.Raw.Add("PowerKwh",
                                    new Data
                                        {
                                            Text = kwh.ToString(CultureInfo.InvariantCulture) + "kWh",
                                            Value = kwh
                                        });
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterInterval:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        // The interval code is a single set bit at offset 8; any other value,
                        // including 0 or a combination of bits, adds no interval entries. Each
                        // case stores the same interval in minutes and in seconds.
                        switch(dataToDecode[8])
                        {
                            case 1:
                                // The text uses a comma as decimal separator while Value holds 0.5
                                // as a number.
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "0,5 minutes", Value = 0.5});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "30 seconds", Value = 30});
                                break;
                            case 2:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "1 minute", Value = 1});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "60 seconds", Value = 60});
                                break;
                            case 4:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "6 minutes", Value = 6});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "360 seconds", Value = 360});
                                break;
                            case 8:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "12 minutes", Value = 12});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "720 seconds", Value = 720});
                                break;
                            case 16:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "15 minutes", Value = 15});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "900 seconds", Value = 900});
                                break;
                            case 32:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "30 minutes", Value = 30});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "1800 seconds", Value = 1800});
                                break;
                            case 64:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "45 minutes", Value = 45});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "2700 seconds", Value = 2700});
                                break;
                            case 128:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "60 minutes", Value = 60});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "3600 seconds", Value = 3600});
                                break;
                        }

                        break;
                    // This subtype adds no sequence number, unlike the other subtypes handled
                    // here.
                    case RFXMeterPacket.SubtypeRfxMeterCalib:
                        PopulateWithId(msg, dataToDecode);

                        // The top two bits of byte 7 select the channel; 0xC0 matches no case and
                        // leaves CalibrationMode unset.
                        switch(dataToDecode[7] & 0xC0)
                        {
                            case 0x00:
                                msg.Raw.Add("CalibrationMode", new Data {Text = "Channel 1"});
                                break;
                            case 0x40:
                                msg.Raw.Add("CalibrationMode", new Data {Text = "Channel 2"});
                                break;
                            case 0x80:
                                msg.Raw.Add("CalibrationMode", new Data {Text = "Channel 3"});
                                break;
                        }

                        // The low six bits of byte 7 and bytes 8 and 9 form a 22-bit big-endian
                        // count, divided by 1000 with integer division. Example: a raw count of
                        // 3600000 gives 3600.
                        var milliseconds = ((Convert.ToInt64(dataToDecode[7] & 0x3F) << 16) + (Convert.ToInt64(dataToDecode[8]) << 8) + dataToDecode[9])/1000;
                        // Computes 57600 / (16 × milliseconds), rounded to three places. With 3600
                        // this is 57600 / 57600 = 1 kW. The d suffix makes the division double, so
                        // a count under 1000 (milliseconds 0) yields positive infinity rather than
                        // throwing.
                        var kW = Math.Round(1/(16*milliseconds/57600d), 3);

                        msg.Raw.Add("CalibrateCnt", new Data {Text = milliseconds.ToString(CultureInfo.InvariantCulture) + " msec", Value = milliseconds});
                        msg.Raw.Add("PowerKw", new Data {Text = kW.ToString(CultureInfo.InvariantCulture) + " kW", Value = kW});

                        break;
                    case RFXMeterPacket.SubtypeRfxMeterAddr:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterCounterReset:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        // Same channel selection as calibration: top two bits of byte 7, with 0xC0
                        // adding no message.
                        switch(dataToDecode[7] & 0xC0)
                        {
                            case 0x00:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else RESET COUNTER channel 1 will be executed"});
                                break;
                            case 0x40:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else RESET COUNTER channel 2 will be executed"});
                                break;
                            case 0x80:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else RESET COUNTER channel 3 will be executed"});
                                break;
                        }
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterCounterSet:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        switch(dataToDecode[7] & 0xC0)
                        {
                            case 0x00:
                                msg.Raw.Add("Message", new Data {Text = "Counter channel 1 is reset to zero"});
                                break;
                            case 0x40:
                                msg.Raw.Add("Message", new Data {Text = "Counter channel 2 is reset to zero"});
                                break;
                            case 0x80:
                                msg.Raw.Add("Message", new Data {Text = "Counter channel 3 is reset to zero"});
                                break;
                        }

                        // Reuses the value variable declared in the counter case, which is allowed
                        // because every switch section shares one scope. Same four-byte big-endian
                        // layout as above.
                        value = (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count1]) << 24) + (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count2]) << 16) +
                                (Convert.ToInt64(dataToDecode[RFXMeterPacket.Count3]) << 8) + dataToDecode[RFXMeterPacket.Count4];

                        // Stored with Value only and no Text, unlike the counter subtype, which
                        // also adds a kWh entry.
                        msg.Raw.Add("Counter", new Data {Value = value});

                        break;
                    // Only the sequence number and ID are decoded for this subtype; no payload
                    // bytes are read.
                    case RFXMeterPacket.SubtypeRfxMeterSetInterval:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterSetCalib:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        // Channel again comes from the top two bits of byte 7; 0xC0 adds no
                        // message.
                        switch(dataToDecode[7] & 0xC0)
                        {
                            case 0x00:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else CALIBRATION mode for channel 1 will be executed"});
                                break;
                            case 0x40:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else CALIBRATION mode for channel 2 will be executed"});
                                break;
                            case 0x80:
                                msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else CALIBRATION mode for channel 3 will be executed"});
                                break;
                        }
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterSetAddr:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);
                        msg.Raw.Add("Message", new Data {Text = "Push the button for next mode within 5 seconds or else SET ADDRESS MODE will be entered"});
                        break;
                    case RFXMeterPacket.SubtypeRfxMeterIdent:
                        PopulateWithSeqNbr(msg, dataToDecode);
                        PopulateWithId(msg, dataToDecode);

                        // Byte 8 is rendered through the base helper SingleByteToString.
                        msg.Raw.Add("FWVersion", new Data { Text = SingleByteToString(dataToDecode[8]) });

                        // Same interval table as the interval subtype, but read from offset 9
                        // instead of 8, since offset 8 holds the firmware byte here.
                        switch(dataToDecode[9])
                        {
                            case 1:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "0,5 minutes", Value = 0.5});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "30 seconds", Value = 30});
                                break;
                            case 2:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "1 minute", Value = 1});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "60 seconds", Value = 60});
                                break;
                            case 4:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "6 minutes", Value = 6});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "360 seconds", Value = 360});
                                break;
                            case 8:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "12 minutes", Value = 12});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "720 seconds", Value = 720});
                                break;
                            case 16:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "15 minutes", Value = 15});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "900 seconds", Value = 900});
                                break;
                            case 32:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "30 minutes", Value = 30});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "1800 seconds", Value = 1800});
                                break;
                            case 64:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "45 minutes", Value = 45});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "2700 seconds", Value = 2700});
                                break;
                            case 128:
                                msg.Raw.Add("IntervalMinutes", new Data {Text = "60 minutes", Value = 60});
                                msg.Raw.Add("IntervalSeconds", new Data {Text = "3600 seconds", Value = 3600});
                                break;
                        }
                        break;
                }
            }
            catch(ResolverException e)
            {
                // Wraps resolver failures in a DecodingException that keeps the original as inner
                // exception.
                msg.AddException(new DecodingException("Failed to decode.", e));
            }
            catch(IndexOutOfRangeException e)
            {
                // Any read past the end of a short array lands here, including reads inside the
                // base helpers. Entries added before the failing read stay in the message.
                msg.AddException(
                    new DecodingException("Attempted to decode a message with invalid packet length.", e));
            }

            return msg;
        }

        /// <summary>
        /// Builds a 16-bit big-endian ID from two bytes and stores it as a decimal string in both
        /// Text and Value. Example: 0x12 and 0x34 give 18 × 256 + 52 = 4660, stored as "4660".
        /// </summary>
        private void PopulateWithId(Message msg, byte[] dataToDecode)
        {
            // Invariant culture keeps the digits free of locale-specific formatting; the largest
            // possible ID is 255 × 256 + 255 = 65535.
            string id = (dataToDecode[RFXMeterPacket.ID1]*256 + dataToDecode[RFXMeterPacket.ID2]).ToString(CultureInfo.InvariantCulture);
            msg.Raw.Add("ID", new Data {Text = id, Value = id});
        }
    }
}
