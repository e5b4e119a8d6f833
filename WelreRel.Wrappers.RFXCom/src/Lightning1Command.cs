/*
 * Maps lighting command names to integer codes; values 2 to 4 are unassigned.
 */
namespace WelreRel.Wrappers.RFXCom
{
    public enum Lightning1Command
    {
        Off = 0,
        On = 1,
        AllOff = 5,
        AllOn = 6,
        Chime = 7
    }


}
