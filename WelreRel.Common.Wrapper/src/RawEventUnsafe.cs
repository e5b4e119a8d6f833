/*
 * Raw controller event with pointer data and an untyped context pointer.
 */
namespace WelreRel.Common.Wrapper
{
    public struct RawEventUnsafe
    {
        public unsafe char* Data;
        public int CallbackId;
        public int ControllerId;
        public unsafe void* Context;
    }
}
