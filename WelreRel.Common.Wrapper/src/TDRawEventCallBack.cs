/*
 * Callback signature taking the pointer-based raw event struct by value.
 */
namespace WelreRel.Common.Wrapper
{
    public delegate void TDRawEventCallBack(RawEventUnsafe evt);
}
