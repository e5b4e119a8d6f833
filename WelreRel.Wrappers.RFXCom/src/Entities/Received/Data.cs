/*
 * Holds one received value as an untyped object together with a string.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    public struct Data
    {
        public object Value;
        public string Text;
    }
}
