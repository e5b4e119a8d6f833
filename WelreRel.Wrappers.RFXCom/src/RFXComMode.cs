/*
 * Selects between two connection modes, named COM (0) and TCP (1).
 */
namespace WelreRel.Wrappers.RFXCom
{
    public enum RFXComMode
    {
        COM = 0,
        TCP = 1
    }
}
