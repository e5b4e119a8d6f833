/*
 * Names positions in a Lighting3 byte array, one subtype value and a set of command values.
 * Filler, Rssi and Size all equal 8.
 */
namespace WelreRel.Wrappers.RFXCom.PacketDefinitions
{
	internal class Lighting3Packet
	{
		public const byte PacketLength = 0;
		public const byte PacketType = 1;
		public const byte Subtype = 2;
		public const byte SeqNbr = 3;
		public const byte System = 4;
		public const byte Channel8_1 = 5;
		public const byte Channel10_9 = 6;
		public const byte Cmnd = 7;
		public const byte Filler = 8;
		public const byte Rssi = 8;
		public const byte Size = 8;
		public const byte PType = 18;
		public const byte SubtypeKoppla = 0;
		/// <summary>
		/// Command values overlap position and subtype values (CommandBright and SubtypeKoppla are
		/// both 0), so each constant means something only where it is used; dim levels run 17 to 25
		/// in steps of one.
		/// </summary>
		public const byte CommandBright = 0;
		public const byte CommandDim = 8;
		public const byte CommandOn = 16;
		public const byte CommandDimLevel1 = 17;
		public const byte CommandDimLevel2 = 18;
		public const byte CommandDimLevel3 = 19;
		public const byte CommandDimLevel4 = 20;
		public const byte CommandDimLevel5 = 21;
		public const byte CommandDimLevel6 = 22;
		public const byte CommandDimLevel7 = 23;
		public const byte CommandDimLevel8 = 24;
		public const byte CommandDimLevel9 = 25;
		public const byte CommandOff = 26;
		public const byte CommandProgram = 28;
	}
}
