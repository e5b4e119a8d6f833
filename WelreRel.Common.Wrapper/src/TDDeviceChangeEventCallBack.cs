/*
 * Callback signature taking the pointer-based device change event by value.
 */
namespace WelreRel.Common.Wrapper
{
    public delegate void TDDeviceChangeEventCallBack(DeviceChangeEventUnsafe evt);
}
