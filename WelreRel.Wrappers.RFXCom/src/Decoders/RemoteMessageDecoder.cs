/*
 * Turns a received remote-control packet, given as a byte array, into a RemoteMessage whose Raw
 * collection holds named Data entries. Decode creates the message and tags the packet type. It
 * records an unsupported subtype without stopping, then runs the Populate steps in a fixed order,
 * each reading bytes at offsets named in RemotePacket. The command byte is mapped to a button
 * label through one of four tables chosen by the subtype byte, and one subtype also reports a
 * toggle bit. A packet too short for an offset is not rejected up front. Instead the resulting
 * IndexOutOfRangeException is recorded on the message, which is returned either way.
 */
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;
using System;
using System.Globalization;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
	/// <summary>
	/// Decodes remote messages.
	/// 
	/// Sent from: transmitter or receiver device,
	/// Protocol: X-10 like
	/// </summary>
	class RemoteMessageDecoder : AbstractDecoder
	{
		/// <summary>
		/// Passes the base a new ConstantResolver built over the RemotePacket type, alongside the
		/// caller's text resolver and assembler, so each decoder instance gets its own resolver for
		/// this packet's constants.
		/// </summary>
		public RemoteMessageDecoder(ConstantResolver textConstantResolver, Assemblers.RawObjectAssembler assembler)
			: base(textConstantResolver, new ConstantResolver(typeof(RemotePacket)), assembler)
		{
		}

		#region IDecoder Members

		/// <summary>
		/// A packet that is too short does not make this method throw: the failure is added to the
		/// message through AddException, so callers must inspect the returned message rather than
		/// wait for an exception. No length check is made before the first read.
		/// </summary>
		public override Message Decode(byte[] dataToDecode)
		{
			// Created before the try so the catch block can record errors on it and the same
			// instance is returned whether or not decoding finished.
			var message = new RemoteMessage();
			try
			{
				// This entry needs no packet bytes, so it is present even when a later read fails.
				message.Raw.Add("PacketType", new Data { Text = "Remote control & IR" });

				// [2] Sub type
				var subType = GetSubtype(dataToDecode);
				// An unsupported subtype is only recorded as an exception and decoding carries on,
				// so the message may still get Subtype, ID and other entries, while
				// PopulateWithCommandData adds no Command for any subtype other than 0 to 3.
				if (!IsSupportedSubType(subType))
					message.AddException(new DecodingException(String.Format("Subtype {0} is not supported.", subType)));

				// The steps run in this order and each adds entries straight to Raw. If a read
				// goes past the end of the array, the remaining steps are skipped but entries
				// already added stay on the message. For example, a packet long enough for every
				// read through PopulateWithId but not for the command byte keeps its subtype,
				// sequence number and ID entries and gets no Command.
				PopulateWithSubtype(message, dataToDecode);
				PopulateWithSeqNbr(message, dataToDecode);
				PopulateWithId(message, dataToDecode);
				PopulateWithCommandData(message, dataToDecode);
				// Runs last, so a failure in any earlier step leaves the message without a
				// signal-level entry.
				PopulateWithSignalLevel(message, dataToDecode);
			}
			catch (System.IndexOutOfRangeException err)
			{
				// Reached when any index named in RemotePacket is at or past the array length. The
				// original exception is kept as the inner exception of the DecodingException.
				message.AddException(new DecodingException("Attempted to decode a message with invalid packet length.", err));
			}

			// The message comes back in every case above, possibly partial, and it can carry more
			// than one DecodingException, since an unsupported subtype and a short packet are both
			// recorded.
			return message;
		}

		/// <summary>
		/// The ID is a single byte, so its decoded value ranges from "0" to "255".
		/// </summary>
		private void PopulateWithId(Message msg, byte[] dataToDecode)
		{
			// Formats the byte as a decimal string using the invariant culture, so 0x2A becomes
			// "42". The same string is stored as both Text and Value.
			var id = dataToDecode[RemotePacket.ID].ToString(CultureInfo.InvariantCulture);
			msg.Raw.Add("ID", new Data { Text = id, Value = id});
		}

		/// <summary>
		/// Picks a command table by the subtype byte, read directly from the array rather than
		/// through GetSubtype, and adds one Command entry holding the button label. Unlike
		/// PopulateWithId, only Value is set on these entries, so Text keeps whatever default Data
		/// gives it.
		/// </summary>
		private void PopulateWithCommandData(Message msg, byte[] dataToDecode)
		{
			// The outer switch has no default, so a subtype byte above 3 adds neither a Command
			// nor a Toggle entry.
			switch (dataToDecode[RemotePacket.Subtype])
			{
				// Subtype 0 table: codes run from 0 to 58 and from 112 to 125, with gaps. Any code
				// without a case, such as 42, 43, 59 to 111, 122 or 123, falls to the default
				// label "unknown".
				case 0:
					// ATI Remote Wonder (X10)
					switch (dataToDecode[RemotePacket.Cmnd])
					{
						case 0:
							msg.Raw.Add("Command", new Data { Value = "A" });
							break;

						case 1:
							msg.Raw.Add("Command", new Data { Value = "B" });
							break;

						case 2:
							msg.Raw.Add("Command", new Data { Value = "power" });
							break;

						case 3:
							msg.Raw.Add("Command", new Data { Value = "TV" });
							break;

						case 4:
							msg.Raw.Add("Command", new Data { Value = "DVD" });
							break;

						case 5:
							msg.Raw.Add("Command", new Data { Value = "?" });
							break;

						case 6:
							msg.Raw.Add("Command", new Data { Value = "Guide" });
							break;

						case 7:
							msg.Raw.Add("Command", new Data { Value = "Drag" });
							break;

						case 8:
							msg.Raw.Add("Command", new Data { Value = "VOL+" });
							break;

						case 9:
							msg.Raw.Add("Command", new Data { Value = "VOL-" });
							break;

						case 10:
							msg.Raw.Add("Command", new Data { Value = "MUTE" });
							break;

						case 11:
							msg.Raw.Add("Command", new Data { Value = "CHAN+" });
							break;

						case 12:
							msg.Raw.Add("Command", new Data { Value = "CHAN-" });
							break;

						case 13:
							msg.Raw.Add("Command", new Data { Value = "1" });
							break;

						case 14:
							msg.Raw.Add("Command", new Data { Value = "2" });
							break;

						case 15:
							msg.Raw.Add("Command", new Data { Value = "3" });
							break;

						case 16:
							msg.Raw.Add("Command", new Data { Value = "4" });
							break;

						case 17:
							msg.Raw.Add("Command", new Data { Value = "5" });
							break;

						case 18:
							msg.Raw.Add("Command", new Data { Value = "6" });
							break;

						case 19:
							msg.Raw.Add("Command", new Data { Value = "7" });
							break;

						case 20:
							msg.Raw.Add("Command", new Data { Value = "8" });
							break;

						case 21:
							msg.Raw.Add("Command", new Data { Value = "9" });
							break;

						case 22:
							msg.Raw.Add("Command", new Data { Value = "txt" });
							break;

						case 23:
							msg.Raw.Add("Command", new Data { Value = "0" });
							break;

						case 24:
							msg.Raw.Add("Command", new Data { Value = "snapshot ESC" });
							break;

						case 25:
							msg.Raw.Add("Command", new Data { Value = "C" });
							break;

						case 26:
							msg.Raw.Add("Command", new Data { Value = "^" });
							break;

						case 27:
							msg.Raw.Add("Command", new Data { Value = "D" });
							break;

						case 28:
							msg.Raw.Add("Command", new Data { Value = "TV/RADIO" });
							break;

						case 29:
							msg.Raw.Add("Command", new Data { Value = "<" });
							break;

						case 30:
							msg.Raw.Add("Command", new Data { Value = "OK" });
							break;

						case 31:
							msg.Raw.Add("Command", new Data { Value = ">" });
							break;

						case 32:
							msg.Raw.Add("Command", new Data { Value = "<-" });
							break;

						case 33:
							msg.Raw.Add("Command", new Data { Value = "E" });
							break;

						case 34:
							msg.Raw.Add("Command", new Data { Value = "v" });
							break;

						case 35:
							msg.Raw.Add("Command", new Data { Value = "F" });
							break;

						case 36:
							msg.Raw.Add("Command", new Data { Value = "Rewind" });
							break;

						case 37:
							msg.Raw.Add("Command", new Data { Value = "Play" });
							break;

						case 38:
							msg.Raw.Add("Command", new Data { Value = "Fast forward" });
							break;

						case 39:
							msg.Raw.Add("Command", new Data { Value = "Record" });
							break;

						case 40:
							msg.Raw.Add("Command", new Data { Value = "Stop" });
							break;

						case 41:
							msg.Raw.Add("Command", new Data { Value = "Pause" });
							break;

						// Code 44 reuses the label "TV" already given to code 3, so the Command
						// value alone does not tell these two codes apart.
						case 44:
							msg.Raw.Add("Command", new Data { Value = "TV" });
							break;

						case 45:
							msg.Raw.Add("Command", new Data { Value = "VCR" });
							break;

						case 46:
							msg.Raw.Add("Command", new Data { Value = "RADIO" });
							break;

						case 47:
							msg.Raw.Add("Command", new Data { Value = "TV Preview" });
							break;

						case 48:
							msg.Raw.Add("Command", new Data { Value = "Channel list" });
							break;

						case 49:
							msg.Raw.Add("Command", new Data { Value = "Video Desktop" });
							break;

						case 50:
							msg.Raw.Add("Command", new Data { Value = "red" });
							break;

						case 51:
							msg.Raw.Add("Command", new Data { Value = "green" });
							break;

						case 52:
							msg.Raw.Add("Command", new Data { Value = "yellow" });
							break;

						case 53:
							msg.Raw.Add("Command", new Data { Value = "blue" });
							break;

						case 54:
							msg.Raw.Add("Command", new Data { Value = "rename TAB" });
							break;

						case 55:
							msg.Raw.Add("Command", new Data { Value = "Acquire image" });
							break;

						case 56:
							msg.Raw.Add("Command", new Data { Value = "edit image" });
							break;

						case 57:
							msg.Raw.Add("Command", new Data { Value = "Full screen" });
							break;

						case 58:
							msg.Raw.Add("Command", new Data { Value = "DVD Audio" });
							break;

						// The eight cursor directions sit on codes 112 to 119 in the same order in
						// all three decimal tables (subtypes 0, 1 and 2).
						case 112:
							msg.Raw.Add("Command", new Data { Value = "Cursor-left" });
							break;

						case 113:
							msg.Raw.Add("Command", new Data { Value = "Cursor-right" });
							break;

						case 114:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up" });
							break;

						case 115:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down" });
							break;

						case 116:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-left" });
							break;

						case 117:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-right" });
							break;

						case 118:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-right" });
							break;

						case 119:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-left" });
							break;

						// Codes 120/121 and 124/125 each pair a label with its "-End" label, so
						// 120 gives "V" and 121 gives "V-End".
						case 120:
							msg.Raw.Add("Command", new Data { Value = "V" });
							break;

						case 121:
							msg.Raw.Add("Command", new Data { Value = "V-End" });
							break;

						case 124:
							msg.Raw.Add("Command", new Data { Value = "X" });
							break;

						case 125:
							msg.Raw.Add("Command", new Data { Value = "X-End" });
							break;

						// Every code not listed above ends here, so exactly one Command entry is
						// added for subtype 0 whichever branch runs.
						default:
							msg.Raw.Add("Command", new Data { Value = "unknown" });
							break;
					}

					break;
				// Subtype 1 table mostly mirrors subtype 0. It relabels codes 24, 28, 32, 44, 45,
				// 120 and 124 and also covers 42 and 43. It is the only subtype that adds a Toggle
				// entry after the Command.
				case 1:
					// NVR 1100 (AB400)
					switch (dataToDecode[RemotePacket.Cmnd])
					{
						case 0:
							msg.Raw.Add("Command", new Data { Value = "A" });
							break;

						case 1:
							msg.Raw.Add("Command", new Data { Value = "B" });
							break;

						case 2:
							msg.Raw.Add("Command", new Data { Value = "power" });
							break;

						case 3:
							msg.Raw.Add("Command", new Data { Value = "TV" });
							break;

						case 4:
							msg.Raw.Add("Command", new Data { Value = "DVD" });
							break;

						case 5:
							msg.Raw.Add("Command", new Data { Value = "?" });
							break;

						case 6:
							msg.Raw.Add("Command", new Data { Value = "Guide" });
							break;

						case 7:
							msg.Raw.Add("Command", new Data { Value = "Drag" });
							break;

						case 8:
							msg.Raw.Add("Command", new Data { Value = "VOL+" });
							break;

						case 9:
							msg.Raw.Add("Command", new Data { Value = "VOL-" });
							break;

						case 10:
							msg.Raw.Add("Command", new Data { Value = "MUTE" });
							break;

						case 11:
							msg.Raw.Add("Command", new Data { Value = "CHAN+" });
							break;

						case 12:
							msg.Raw.Add("Command", new Data { Value = "CHAN-" });
							break;

						case 13:
							msg.Raw.Add("Command", new Data { Value = "1" });
							break;

						case 14:
							msg.Raw.Add("Command", new Data { Value = "2" });
							break;

						case 15:
							msg.Raw.Add("Command", new Data { Value = "3" });
							break;

						case 16:
							msg.Raw.Add("Command", new Data { Value = "4" });
							break;

						case 17:
							msg.Raw.Add("Command", new Data { Value = "5" });
							break;

						case 18:
							msg.Raw.Add("Command", new Data { Value = "6" });
							break;

						case 19:
							msg.Raw.Add("Command", new Data { Value = "7" });
							break;

						case 20:
							msg.Raw.Add("Command", new Data { Value = "8" });
							break;

						case 21:
							msg.Raw.Add("Command", new Data { Value = "9" });
							break;

						case 22:
							msg.Raw.Add("Command", new Data { Value = "txt" });
							break;

						case 23:
							msg.Raw.Add("Command", new Data { Value = "0" });
							break;

						case 24:
							msg.Raw.Add("Command", new Data { Value = "Open Setup Menu" });
							break;

						case 25:
							msg.Raw.Add("Command", new Data { Value = "C" });
							break;

						case 26:
							msg.Raw.Add("Command", new Data { Value = "^" });
							break;

						case 27:
							msg.Raw.Add("Command", new Data { Value = "D" });
							break;

						case 28:
							msg.Raw.Add("Command", new Data { Value = "FM" });
							break;

						case 29:
							msg.Raw.Add("Command", new Data { Value = "<" });
							break;

						case 30:
							msg.Raw.Add("Command", new Data { Value = "OK" });
							break;

						case 31:
							msg.Raw.Add("Command", new Data { Value = ">" });
							break;

						case 32:
							msg.Raw.Add("Command", new Data { Value = "Max/Restore window" });
							break;

						case 33:
							msg.Raw.Add("Command", new Data { Value = "E" });
							break;

						case 34:
							msg.Raw.Add("Command", new Data { Value = "v" });
							break;

						case 35:
							msg.Raw.Add("Command", new Data { Value = "F" });
							break;

						case 36:
							msg.Raw.Add("Command", new Data { Value = "Rewind" });
							break;

						case 37:
							msg.Raw.Add("Command", new Data { Value = "Play" });
							break;

						case 38:
							msg.Raw.Add("Command", new Data { Value = "Fast forward" });
							break;

						case 39:
							msg.Raw.Add("Command", new Data { Value = "Record" });
							break;

						case 40:
							msg.Raw.Add("Command", new Data { Value = "Stop" });
							break;

						case 41:
							msg.Raw.Add("Command", new Data { Value = "Pause" });
							break;

						// Codes 42 and 43 have labels only in this table; subtypes 0 and 2 decode
						// them as "unknown".
						case 42:
							msg.Raw.Add("Command", new Data { Value = "TV2" });
							break;

						case 43:
							msg.Raw.Add("Command", new Data { Value = "Clock" });
							break;

						case 44:
							msg.Raw.Add("Command", new Data { Value = "i" });
							break;

						case 45:
							msg.Raw.Add("Command", new Data { Value = "ATI" });
							break;

						case 46:
							msg.Raw.Add("Command", new Data { Value = "RADIO" });
							break;

						case 47:
							msg.Raw.Add("Command", new Data { Value = "TV Preview" });
							break;

						case 48:
							msg.Raw.Add("Command", new Data { Value = "Channel list" });
							break;

						case 49:
							msg.Raw.Add("Command", new Data { Value = "Video Desktop" });
							break;

						case 50:
							msg.Raw.Add("Command", new Data { Value = "red" });
							break;

						case 51:
							msg.Raw.Add("Command", new Data { Value = "green" });
							break;

						case 52:
							msg.Raw.Add("Command", new Data { Value = "yellow" });
							break;

						case 53:
							msg.Raw.Add("Command", new Data { Value = "blue" });
							break;

						case 54:
							msg.Raw.Add("Command", new Data { Value = "rename TAB" });
							break;

						case 55:
							msg.Raw.Add("Command", new Data { Value = "Acquire image" });
							break;

						case 56:
							msg.Raw.Add("Command", new Data { Value = "edit image" });
							break;

						case 57:
							msg.Raw.Add("Command", new Data { Value = "Full screen" });
							break;

						case 58:
							msg.Raw.Add("Command", new Data { Value = "DVD Audio" });
							break;

						case 112:
							msg.Raw.Add("Command", new Data { Value = "Cursor-left" });
							break;

						case 113:
							msg.Raw.Add("Command", new Data { Value = "Cursor-right" });
							break;

						case 114:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up" });
							break;

						case 115:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down" });
							break;

						case 116:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-left" });
							break;

						case 117:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-right" });
							break;

						case 118:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-right" });
							break;

						case 119:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-left" });
							break;

						case 120:
							msg.Raw.Add("Command", new Data { Value = "Left Mouse Button" });
							break;

						case 121:
							msg.Raw.Add("Command", new Data { Value = "V-End" });
							break;

						case 124:
							msg.Raw.Add("Command", new Data { Value = "Right Mouse Button" });
							break;

						case 125:
							msg.Raw.Add("Command", new Data { Value = "X-End" });
							break;

						default:
							msg.Raw.Add("Command", new Data { Value = "unknown" });
							break;
					}

					// Only bit 0 of the toggle byte is tested and higher bits are ignored, so 0x03
					// gives "Odd" while 0x02 or 0x00 gives "Even". This byte is read after the
					// Command entry is added, so a packet whose toggle byte lies past the end
					// still keeps its Command.
					if ((dataToDecode[RemotePacket.Toggle] & 1) == 1)
					{
						msg.Raw.Add("Toggle", new Data { Value = "Odd" });
					}
					else
					{
						msg.Raw.Add("Toggle", new Data { Value = "Even" });
					}

					break;
				// Subtype 2 table follows subtype 0 except at codes 0, 5, 6, 8, 9, 25 and 27. Like
				// subtype 0, it has no cases for 42 and 43.
				case 2:
					// ATI Remote Wonder Plus
					switch (dataToDecode[RemotePacket.Cmnd])
					{
						// Code 0 gives "Mute" and code 10 gives "MUTE". The labels differ only in
						// letter case, so only a case-sensitive comparison of the Command value
						// tells them apart.
						case 0:
							msg.Raw.Add("Command", new Data { Value = "Mute" });
							break;

						case 1:
							msg.Raw.Add("Command", new Data { Value = "B" });
							break;

						case 2:
							msg.Raw.Add("Command", new Data { Value = "power" });
							break;

						case 3:
							msg.Raw.Add("Command", new Data { Value = "TV" });
							break;

						case 4:
							msg.Raw.Add("Command", new Data { Value = "DVD" });
							break;

						case 5:
							msg.Raw.Add("Command", new Data { Value = "Photo" });
							break;

						case 6:
							msg.Raw.Add("Command", new Data { Value = "Music" });
							break;

						case 7:
							msg.Raw.Add("Command", new Data { Value = "Drag" });
							break;

						// Here code 8 decodes as "VOL-" and code 9 as "VOL+", the reverse of the
						// subtype 0 and 1 tables.
						case 8:
							msg.Raw.Add("Command", new Data { Value = "VOL-" });
							break;

						case 9:
							msg.Raw.Add("Command", new Data { Value = "VOL+" });
							break;

						case 10:
							msg.Raw.Add("Command", new Data { Value = "MUTE" });
							break;

						case 11:
							msg.Raw.Add("Command", new Data { Value = "CHAN+" });
							break;

						case 12:
							msg.Raw.Add("Command", new Data { Value = "CHAN-" });
							break;

						case 13:
							msg.Raw.Add("Command", new Data { Value = "1" });
							break;

						case 14:
							msg.Raw.Add("Command", new Data { Value = "2" });
							break;

						case 15:
							msg.Raw.Add("Command", new Data { Value = "3" });
							break;

						case 16:
							msg.Raw.Add("Command", new Data { Value = "4" });
							break;

						case 17:
							msg.Raw.Add("Command", new Data { Value = "5" });
							break;

						case 18:
							msg.Raw.Add("Command", new Data { Value = "6" });
							break;

						case 19:
							msg.Raw.Add("Command", new Data { Value = "7" });
							break;

						case 20:
							msg.Raw.Add("Command", new Data { Value = "8" });
							break;

						case 21:
							msg.Raw.Add("Command", new Data { Value = "9" });
							break;

						case 22:
							msg.Raw.Add("Command", new Data { Value = "txt" });
							break;

						case 23:
							msg.Raw.Add("Command", new Data { Value = "0" });
							break;

						case 24:
							msg.Raw.Add("Command", new Data { Value = "snapshot ESC" });
							break;

						case 25:
							msg.Raw.Add("Command", new Data { Value = "DVD MENU" });
							break;

						case 26:
							msg.Raw.Add("Command", new Data { Value = "^" });
							break;

						case 27:
							msg.Raw.Add("Command", new Data { Value = "Setup" });
							break;

						case 28:
							msg.Raw.Add("Command", new Data { Value = "TV/RADIO" });
							break;

						case 29:
							msg.Raw.Add("Command", new Data { Value = "<" });
							break;

						case 30:
							msg.Raw.Add("Command", new Data { Value = "OK" });
							break;

						case 31:
							msg.Raw.Add("Command", new Data { Value = ">" });
							break;

						case 32:
							msg.Raw.Add("Command", new Data { Value = "<-" });
							break;

						case 33:
							msg.Raw.Add("Command", new Data { Value = "E" });
							break;

						case 34:
							msg.Raw.Add("Command", new Data { Value = "v" });
							break;

						case 35:
							msg.Raw.Add("Command", new Data { Value = "F" });
							break;

						case 36:
							msg.Raw.Add("Command", new Data { Value = "Rewind" });
							break;

						case 37:
							msg.Raw.Add("Command", new Data { Value = "Play" });
							break;

						case 38:
							msg.Raw.Add("Command", new Data { Value = "Fast forward" });
							break;

						case 39:
							msg.Raw.Add("Command", new Data { Value = "Record" });
							break;

						case 40:
							msg.Raw.Add("Command", new Data { Value = "Stop" });
							break;

						case 41:
							msg.Raw.Add("Command", new Data { Value = "Pause" });
							break;

						case 44:
							msg.Raw.Add("Command", new Data { Value = "TV" });
							break;

						case 45:
							msg.Raw.Add("Command", new Data { Value = "VCR" });
							break;

						case 46:
							msg.Raw.Add("Command", new Data { Value = "RADIO" });
							break;

						case 47:
							msg.Raw.Add("Command", new Data { Value = "TV Preview" });
							break;

						case 48:
							msg.Raw.Add("Command", new Data { Value = "Channel list" });
							break;

						case 49:
							msg.Raw.Add("Command", new Data { Value = "Video Desktop" });
							break;

						case 50:
							msg.Raw.Add("Command", new Data { Value = "red" });
							break;

						case 51:
							msg.Raw.Add("Command", new Data { Value = "green" });
							break;

						case 52:
							msg.Raw.Add("Command", new Data { Value = "yellow" });
							break;

						case 53:
							msg.Raw.Add("Command", new Data { Value = "blue" });
							break;

						case 54:
							msg.Raw.Add("Command", new Data { Value = "rename TAB" });
							break;

						case 55:
							msg.Raw.Add("Command", new Data { Value = "Acquire image" });
							break;

						case 56:
							msg.Raw.Add("Command", new Data { Value = "edit image" });
							break;

						case 57:
							msg.Raw.Add("Command", new Data { Value = "Full screen" });
							break;

						case 58:
							msg.Raw.Add("Command", new Data { Value = "DVD Audio" });
							break;

						case 112:
							msg.Raw.Add("Command", new Data { Value = "Cursor-left" });
							break;

						case 113:
							msg.Raw.Add("Command", new Data { Value = "Cursor-right" });
							break;

						case 114:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up" });
							break;

						case 115:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down" });
							break;

						case 116:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-left" });
							break;

						case 117:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-right" });
							break;

						case 118:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-right" });
							break;

						case 119:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-left" });
							break;

						case 120:
							msg.Raw.Add("Command", new Data { Value = "V" });
							break;

						case 121:
							msg.Raw.Add("Command", new Data { Value = "V-End" });
							break;

						case 124:
							msg.Raw.Add("Command", new Data { Value = "X" });
							break;

						case 125:
							msg.Raw.Add("Command", new Data { Value = "X-End" });
							break;

						default:
							msg.Raw.Add("Command", new Data { Value = "unknown" });
							break;
					}

					break;
				// Subtype 3 uses sparse codes written in hex instead of a running sequence. For
				// example, 0x82 (130) gives "1" and 0x42 (66) gives "2", so each label must be
				// looked up case by case. The cases are grouped by label, not sorted by code
				// value.
				case 3:
					// Medion Remote (X10)
					switch (dataToDecode[RemotePacket.Cmnd])
					{
						case 0x02:
							msg.Raw.Add("Command", new Data { Value = "0" });
							break;

						case 0x82:
							msg.Raw.Add("Command", new Data { Value = "1" });
							break;

						case 0xD1:
							msg.Raw.Add("Command", new Data { Value = "MP3" });
							break;

						case 0x42:
							msg.Raw.Add("Command", new Data { Value = "2" });
							break;

						case 0xD2:
							msg.Raw.Add("Command", new Data { Value = "DVD" });
							break;

						case 0xC2:
							msg.Raw.Add("Command", new Data { Value = "3" });
							break;

						case 0xD3:
							msg.Raw.Add("Command", new Data { Value = "CD" });
							break;

						case 0x22:
							msg.Raw.Add("Command", new Data { Value = "4" });
							break;

						case 0xD4:
							msg.Raw.Add("Command", new Data { Value = "PC or SHIFT-4" });
							break;

						case 0xA2:
							msg.Raw.Add("Command", new Data { Value = "5" });
							break;

						case 0xD5:
							msg.Raw.Add("Command", new Data { Value = "SHIFT-5" });
							break;

						case 0x62:
							msg.Raw.Add("Command", new Data { Value = "6" });
							break;

						case 0xE2:
							msg.Raw.Add("Command", new Data { Value = "7" });
							break;

						case 0x12:
							msg.Raw.Add("Command", new Data { Value = "8" });
							break;

						case 0x92:
							msg.Raw.Add("Command", new Data { Value = "9" });
							break;

						case 0xC0:
							msg.Raw.Add("Command", new Data { Value = "CH-" });
							break;

						case 0x40:
							msg.Raw.Add("Command", new Data { Value = "CH+" });
							break;

						case 0xE0:
							msg.Raw.Add("Command", new Data { Value = "VOL-" });
							break;

						case 0x60:
							msg.Raw.Add("Command", new Data { Value = "VOL+" });
							break;

						case 0xA0:
							msg.Raw.Add("Command", new Data { Value = "MUTE" });
							break;

						case 0x3A:
							msg.Raw.Add("Command", new Data { Value = "INFO" });
							break;

						case 0x38:
							msg.Raw.Add("Command", new Data { Value = "REW" });
							break;

						case 0xB8:
							msg.Raw.Add("Command", new Data { Value = "FF" });
							break;

						case 0xB0:
							msg.Raw.Add("Command", new Data { Value = "PLAY" });
							break;

						case 0x64:
							msg.Raw.Add("Command", new Data { Value = "PAUSE" });
							break;

						case 0x63:
							msg.Raw.Add("Command", new Data { Value = "STOP" });
							break;

						case 0xB6:
							msg.Raw.Add("Command", new Data { Value = "MENU" });
							break;

						// 0xFF, the largest byte value, maps to "REC"; none of the other three
						// tables gives it a label.
						case 0xFF:
							msg.Raw.Add("Command", new Data { Value = "REC" });
							break;

						case 0xC9:
							msg.Raw.Add("Command", new Data { Value = "EXIT" });
							break;

						case 0xD8:
							msg.Raw.Add("Command", new Data { Value = "TEXT" });
							break;

						case 0xD9:
							msg.Raw.Add("Command", new Data { Value = "SHIFT-TEXT" });
							break;

						case 0xF2:
							msg.Raw.Add("Command", new Data { Value = "TELETEXT" });
							break;

						case 0xD7:
							msg.Raw.Add("Command", new Data { Value = "SHIFT-TELETEXT" });
							break;

						case 0xBA:
							msg.Raw.Add("Command", new Data { Value = "A+B" });
							break;

						case 0x52:
							msg.Raw.Add("Command", new Data { Value = "ENT" });
							break;

						case 0xD6:
							msg.Raw.Add("Command", new Data { Value = "SHIFT-ENT" });
							break;

						// 0x70 to 0x77 are 112 to 119 in decimal, so the eight cursor labels sit
						// on the same codes and in the same order as in the other three tables.
						case 0x70:
							msg.Raw.Add("Command", new Data { Value = "Cursor-left" });
							break;

						case 0x71:
							msg.Raw.Add("Command", new Data { Value = "Cursor-right" });
							break;

						case 0x72:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up" });
							break;

						case 0x73:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down" });
							break;

						case 0x74:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-left" });
							break;

						case 0x75:
							msg.Raw.Add("Command", new Data { Value = "Cursor-up-right" });
							break;

						case 0x76:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-right" });
							break;

						case 0x77:
							msg.Raw.Add("Command", new Data { Value = "Cursor-down-left" });
							break;

						// 0x78/0x79 and 0x7C/0x7D are 120/121 and 124/125, the same positions as
						// the label and "-End" pairs in the decimal tables. 0x7B (123) gives
						// "Drag", which the other tables place at code 7.
						case 0x78:
							msg.Raw.Add("Command", new Data { Value = "Left mouse" });
							break;

						case 0x79:
							msg.Raw.Add("Command", new Data { Value = "Left mouse-End" });
							break;

						case 0x7B:
							msg.Raw.Add("Command", new Data { Value = "Drag" });
							break;

						case 0x7C:
							msg.Raw.Add("Command", new Data { Value = "Right mouse" });
							break;

						case 0x7D:
							msg.Raw.Add("Command", new Data { Value = "Right mouse-End" });
							break;

						// Small codes such as 0x00 and 0x01, which the other tables label, have no
						// case here, so the same command byte can decode differently depending on
						// the subtype.
						default:
							msg.Raw.Add("Command", new Data { Value = "unknown" });
							break;
					}

					// Subtype 3 adds no Toggle entry; only subtype 1 does.
					break;
			}
		}

		#endregion
	}
}
