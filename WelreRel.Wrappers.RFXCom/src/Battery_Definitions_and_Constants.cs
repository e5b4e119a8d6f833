/*
 * Declares byte-backed enums that each mix packet positions, a pType code and, for CAMERA1 and
 * CURTAIN1, subtype and command values in one type. Because many members share values, a byte cast
 * to one of these enums cannot tell which meaning was intended.
 */
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom
{
	public enum BARO : byte
	{
		pType = 0x53,
	}

	public enum CAMERA1 : byte
    {
        /// <summary>
        /// packetlength through size count up as positions; filler, rssi and size all equal 0x06,
        /// so they name the same byte.
        /// </summary>
        packetlength = 0x00,
        packettype = 0x01,
        subtype = 0x02,
        seqnbr = 0x03,
        housecode = 0x04,
        cmnd = 0x05,
        filler = 0x06,
        rssi = 0x06,
        size = 0x06,
        pType = 0x28,

        /// <summary>
        /// Ninja, sLeft and packetlength all equal 0x00, so Enum.ToString on a zero value may
        /// return any of those names.
        /// </summary>
        Ninja = 0x00,

        sLeft = 0x00,
        sRight = 0x01,
        sUp = 0x02,
        sDown = 0x03,
        sPosition1 = 0x04,
        sProgramPosition1 = 0x05,
        sPosition2 = 0x06,
        sProgramPosition2 = 0x07,
        sPosition3 = 0x08,
        sProgramPosition3 = 0x09,
        sPosition4 = 0x0A,
        sProgramPosition4 = 0x0B,
        sCenter = 0x0C,
        sProgramCenterPosition = 0x0D,
        sSweep = 0x0E,
        sProgramSweep = 0x0F,
    }

    public enum CURTAIN1 : byte
    {
        packetlength = 0x00,
        packettype = 0x01,
        subtype = 0x02,
        seqnbr = 0x03,
        housecode = 0x04,
        unitcode = 0x05,
        cmnd = 0x06,
        filler = 0x07,
        size = 0x07,
        pType = 0x18,

        Harrison = 0x00,

        sOpen = 0x00,
        sClose = 0x01,
        sStop = 0x02,
        sProgram = 0x03,
    }
    public enum DT : byte
    {
        packetlength = 0x00,
        packettype = 0x01,
        subtype = 0x02,
        seqnbr = 0x03,
        id1 = 0x04,
        id2 = 0x05,
        yy = 0x06,
        mm = 0x07,
        dd = 0x08,
        dow = 0x09,
        hr = 0x0A,
        min = 0x0B,
        sec = 0x0C,
        battery_level = 0x0D,
        rssi = 0x0D,
        size = 0x0D,
        pType = 0x58,

        DT1 = 0x01,
    }
}
