/*
 * Declares the telldus-core C API for platform invoke: numeric constants for device methods,
 * sensor types, change events and result codes, the callback signatures the library invokes, and
 * the extern functions. The usual order is tdInit first, then device and event calls, then
 * tdClose. Command functions return an int that is TELLSTICK_SUCCESS or a negative error code,
 * which tdGetErrorString turns into text. Strings come back as IntPtr so the caller can copy the
 * text and then hand the same pointer to tdReleaseString.
 */
using System;
using System.Runtime.InteropServices;

namespace WelreRel.Wrappers.Telldus
{
    /// <summary>
    /// The telldus-core C API: its constants and the functions the wrapper calls. The library is
    /// named as on Windows (TelldusCore.dll); WelreRel.Common.Wrapper.dll.config maps that name
    /// to the shared library on Linux.
    /// </summary>
    public static class TelldusNativeClass
    {
        private const string LibraryName = "TelldusCore";

        #region Constants

        // Device methods
        public const int TELLSTICK_TURNON = 1;
        /// <summary>
        /// Method values are distinct powers of two, so they combine as bit flags; for example
        /// TURNON, TURNOFF and DIM together make 1 + 2 + 16 = 19, a mask of the kind tdMethods
        /// takes.
        /// </summary>
        public const int TELLSTICK_TURNOFF = 2;
        public const int TELLSTICK_BELL = 4;
        public const int TELLSTICK_TOGGLE = 8;
        public const int TELLSTICK_DIM = 16;
        public const int TELLSTICK_LEARN = 32;
        public const int TELLSTICK_EXECUTE = 64;
        public const int TELLSTICK_UP = 128;
        public const int TELLSTICK_DOWN = 256;
        public const int TELLSTICK_STOP = 512;

        // Sensor value types
        public const int TELLSTICK_TEMPERATURE = 1;
        public const int TELLSTICK_HUMIDITY = 2;

        // Device changes and what changed
        public const int TELLSTICK_DEVICE_ADDED = 1;
        /// <summary>
        /// Event and change codes are sequential, not flags, and reuse the values 1 to 4. The
        /// callback argument they arrive in, changeEvent or changeType, decides what they mean.
        /// </summary>
        public const int TELLSTICK_DEVICE_CHANGED = 2;
        public const int TELLSTICK_DEVICE_REMOVED = 3;
        public const int TELLSTICK_DEVICE_STATE_CHANGED = 4;
        public const int TELLSTICK_CHANGE_NAME = 1;
        public const int TELLSTICK_CHANGE_PROTOCOL = 2;
        public const int TELLSTICK_CHANGE_MODEL = 3;

        // Results
        public const int TELLSTICK_SUCCESS = 0;
        public const int TELLSTICK_ERROR_CONNECTING_SERVICE = -6;
        public const int TELLSTICK_ERROR_UNKNOWN_RESPONSE = -7;
        public const int TELLSTICK_ERROR_BROKEN_PIPE = -9;
        public const int TELLSTICK_ERROR_COMMUNICATING_SERVICE = -10;

        #endregion

        #region Callbacks

        /// <summary>
        /// Native code keeps only a function pointer, so a delegate passed to a register call must
        /// stay referenced from managed code until tdUnregisterCallback, or the garbage collector
        /// can free it while events still arrive.
        /// </summary>
        internal delegate void DeviceEventCallback(int deviceId, int method, IntPtr data, int callbackId, IntPtr context);
        internal delegate void DeviceChangeEventCallback(int deviceId, int changeEvent, int changeType, int callbackId, IntPtr context);
        internal delegate void RawDeviceEventCallback(IntPtr data, int controllerId, int callbackId, IntPtr context);
        /// <summary>
        /// Pointer arguments refer to library-owned 8-bit strings and must be copied before the
        /// callback returns.
        /// </summary>
        internal delegate void SensorEventCallback(IntPtr protocol, IntPtr model, int id, int dataType, IntPtr value, int timestamp, int callbackId, IntPtr context);

        #endregion

        #region Functions

        [DllImport(LibraryName)] internal static extern void tdInit();
        [DllImport(LibraryName)] internal static extern void tdClose();
        [DllImport(LibraryName)] internal static extern void tdReleaseString(IntPtr value);
        [DllImport(LibraryName)] internal static extern IntPtr tdGetErrorString(int errorNo);

        [DllImport(LibraryName)] internal static extern int tdTurnOn(int deviceId);
        [DllImport(LibraryName)] internal static extern int tdTurnOff(int deviceId);
        [DllImport(LibraryName)] internal static extern int tdBell(int deviceId);
        [DllImport(LibraryName)] internal static extern int tdDim(int deviceId, byte level);
        [DllImport(LibraryName)] internal static extern int tdLearn(int deviceId);
        [DllImport(LibraryName)] internal static extern int tdMethods(int deviceId, int methodsSupported);

        [DllImport(LibraryName)] internal static extern int tdGetNumberOfDevices();
        /// <summary>
        /// Devices are enumerated by index from 0 to tdGetNumberOfDevices() - 1. Each index maps to
        /// the device ID that every other device call takes.
        /// </summary>
        [DllImport(LibraryName)] internal static extern int tdGetDeviceId(int deviceIndex);
        [DllImport(LibraryName)] internal static extern IntPtr tdGetName(int deviceId);
        [DllImport(LibraryName)] internal static extern IntPtr tdGetProtocol(int deviceId);
        [DllImport(LibraryName)] internal static extern IntPtr tdGetModel(int deviceId);
        /// <summary>
        /// The one-byte bool matches C bool, because the default four-byte marshalling would read
        /// bytes the function never set. The string arguments use the default ANSI marshalling.
        /// </summary>
        [DllImport(LibraryName)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool tdSetName(int deviceId, string name);
        [DllImport(LibraryName)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool tdSetProtocol(int deviceId, string protocol);
        [DllImport(LibraryName)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool tdSetModel(int deviceId, string model);
        [DllImport(LibraryName)] internal static extern IntPtr tdGetDeviceParameter(int deviceId, string name, string defaultValue);
        [DllImport(LibraryName)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool tdSetDeviceParameter(int deviceId, string name, string value);
        [DllImport(LibraryName)] internal static extern int tdAddDevice();
        [DllImport(LibraryName)] [return: MarshalAs(UnmanagedType.I1)] internal static extern bool tdRemoveDevice(int deviceId);

        /// <summary>
        /// Each register call returns an ID that is passed back in every callback and is the handle
        /// tdUnregisterCallback takes.
        /// </summary>
        [DllImport(LibraryName)] internal static extern int tdRegisterDeviceEvent(DeviceEventCallback eventFunction, IntPtr context);
        [DllImport(LibraryName)] internal static extern int tdRegisterDeviceChangeEvent(DeviceChangeEventCallback eventFunction, IntPtr context);
        [DllImport(LibraryName)] internal static extern int tdRegisterRawDeviceEvent(RawDeviceEventCallback eventFunction, IntPtr context);
        [DllImport(LibraryName)] internal static extern int tdRegisterSensorEvent(SensorEventCallback eventFunction, IntPtr context);
        [DllImport(LibraryName)] internal static extern int tdUnregisterCallback(int callbackId);

        #endregion
    }
}
