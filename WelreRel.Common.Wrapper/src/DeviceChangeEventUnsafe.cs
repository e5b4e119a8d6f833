/*
 * Device change event fields plus an untyped context pointer, needing unsafe code.
 */
namespace WelreRel.Common.Wrapper
{
    public struct DeviceChangeEventUnsafe
    {
        public int DeviceId;
        public int ChangeEvent;
        public int ChangeType;
        public int CallbackId;
        public unsafe void* Context;
    }
}
