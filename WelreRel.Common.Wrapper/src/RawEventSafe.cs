/*
 * Raw controller event with managed string data and no context pointer.
 */
namespace WelreRel.Common.Wrapper
{
    public struct RawEventSafe
    {
        public string Data;
        public int CallbackId;
        public int ControllerId;
    }
}
