/*
 * Managed form of a device change event, with no context pointer.
 */
namespace WelreRel.Common.Wrapper
{
    public struct DeviceChangeEventSafe
    {
        public int DeviceId;
        public int ChangeEvent;
        public int ChangeType;
        public int CallbackId;
    }
}
