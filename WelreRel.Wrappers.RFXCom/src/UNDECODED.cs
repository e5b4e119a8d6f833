/*
 * Lists byte constants for undecoded frames, mixing layout positions with subtype codes.
 */
namespace WelreRel.Wrappers.RFXCom
{
    /// <summary>
    /// Undecoded Radio Format
    /// </summary>
    public enum UNDECODED : byte
    {
        #region size packet

        packetlength = 0,
        packettype,
        subtype,
        seqnbr,
        msg1,
        /// <summary>
        /// size jumps to 36 although msg1 is only 4.
        /// </summary>
        size = 36,
        #endregion

        #region sous types de message
        
        pType = 0x03,

        /// <summary>
        /// Subtypes restart at 0 and reach 13 at sTypeUfs20, overlapping the layout values above.
        /// </summary>
        sTypeUac = 0,
        sTypeUarc,
        sTypeUati,
        sTypeUhideki,
        sTypeUlacrosse,
        sTypeUlwrf,
        sTypeUmertik,
        sTypeUoregon1,
        sTypeUoregon2,
        sTypeUoregon3,
        sTypeUproguard,
        sTypeUvisonic,
        sTypeUnec,
        sTypeUfs20

        #endregion
    }
}
