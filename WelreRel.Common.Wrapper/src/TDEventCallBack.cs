/*
 * Callback signature taking the pointer-based device event struct by value.
 */
namespace WelreRel.Common.Wrapper
{
    public delegate void TDDeviceEventCallBack(DeviceEventUnsafe evt);
}
