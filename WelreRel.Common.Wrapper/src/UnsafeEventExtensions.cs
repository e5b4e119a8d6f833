using System;
using System.Runtime.InteropServices;

namespace WelreRel.Common.Wrapper
{
    /// <summary>
    /// Copies the events handed over by telldus-core into managed structs that can be kept after
    /// the callback returns; Data points to the library's 8-bit string.
    /// </summary>
    public static class UnsafeEventExtensions
    {
        public static unsafe DeviceEventSafe ToSafe(this DeviceEventUnsafe evt)
        {
            return new DeviceEventSafe { DeviceId = evt.DeviceId, Method = evt.Method, Data = Marshal.PtrToStringAnsi((IntPtr)evt.Data), CallbackId = evt.CallbackId };
        }

        public static DeviceChangeEventSafe ToSafe(this DeviceChangeEventUnsafe evt)
        {
            return new DeviceChangeEventSafe { DeviceId = evt.DeviceId, ChangeEvent = evt.ChangeEvent, ChangeType = evt.ChangeType, CallbackId = evt.CallbackId };
        }

        public static unsafe RawEventSafe ToSafe(this RawEventUnsafe evt)
        {
            return new RawEventSafe { Data = Marshal.PtrToStringAnsi((IntPtr)evt.Data), CallbackId = evt.CallbackId, ControllerId = evt.ControllerId };
        }
    }
}
