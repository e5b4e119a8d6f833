/*
 * Gathers named byte constants for command messages, grouped by region; several names share a
 * value, so the enum acts as a constant table rather than a set of distinct states.
 */
using System;

namespace WelreRel.Wrappers.RFXCom
{   
    public enum ICMD : byte
    {
        #region configuration message - general

        /// <summary>
        /// Members below count up from 0, so Msg9 is 13.
        /// </summary>
        PacketLength = 0,
        PacketType,
        SubType,
        SeqNbr,
        Cmnd,
        Msg1,
        Msg2,
        Msg3,
        Msg4,
        Msg5,
        Msg6,
        Msg7,
        Msg8,
        Msg9,
        /// <summary>
        /// Size aliases Msg9 and so equals 13.
        /// </summary>
        Size = Msg9,
        #endregion

        #region get current setting message - general
        /// <summary>
        /// These three equal PacketLength; ToString on 0 may return any of the names, and a switch
        /// cannot list them as separate cases.
        /// </summary>
        PType = 0,
        SType = 0,
        Reset = 0,

        #endregion

        #region get status message - general
        /// <summary>
        /// Status and SetMode repeat the values of SubType and SeqNbr.
        /// </summary>
        Status = 2,
        SetMode = 3,
        #endregion

        #region RFXCOM Remote Control and IR Transceiver (Model Type: 0x12 or 0x13) 
        EnableAll = 4,
        Undecoded = 5,
        Save = 6,
        DisableX10 = 0x10,
        DisableArc = 0x11,
        DisableAC = 0x12,
        DisableHomeEasyEU = 0x13,
        DisableIkeaKoppla = 0x14,
        DisableOregonScientific = 0x15,
        DisableAtiRemoteWonder = 0x16,
        DISVISONIC = 0x17,
        DISMERTIK = 0x18,
        DISAD = 0x19,
        DISHID = 0x1A,
        DISLCROS = 0x1B,
        DISFS20 = 0x1C,
        #endregion

        #region status message - RFXCOM Transceiver   
        sel310 = 0x50,
        sel315 = 0x51,
        sel800 = 0x55,
        sel800F = 0x56,
        sel830 = 0x57,
        sel830F = 0x58,
        sel835 = 0x59,
        sel835F = 0x5A,
        sel895 = 0x5B
        #endregion
    }
}
