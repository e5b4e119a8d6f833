/*
 * Device event whose payload is held as a managed string.
 */
namespace WelreRel.Common.Wrapper
{
    public struct DeviceEventSafe
    {
        public int DeviceId;
        public int Method;
        public string Data;
        public int CallbackId;
    }
}
