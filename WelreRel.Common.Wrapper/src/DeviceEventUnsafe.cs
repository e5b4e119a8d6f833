/*
 * Device event holding its payload as a raw pointer, plus a context pointer.
 */
namespace WelreRel.Common.Wrapper
{
    public struct DeviceEventUnsafe
    {
        public int DeviceId;
        public int Method;
        /// <summary>
        /// A C# char is a 16-bit UTF-16 code unit, so this points at 16-bit characters.
        /// </summary>
        public unsafe char* Data;
        public int CallbackId;
        public unsafe void* Context;
    }
}
