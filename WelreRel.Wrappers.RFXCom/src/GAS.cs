/*
 * Defines a single byte-backed packet type constant with value 0x5B.
 */
namespace WelreRel.Wrappers.RFXCom
{
    public enum GAS : byte
    {
        pType = 0x5B
    }
}
