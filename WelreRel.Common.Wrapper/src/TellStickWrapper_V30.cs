/*
 * Wraps the telldus-core native functions for a TellStick behind one lazily created instance.
 * Instance creates the object and calls Init under a lock. Command and device-store methods then
 * forward to TelldusNativeClass, copying any returned native strings into managed strings and
 * releasing them. Each register method wraps the caller's callback in a native delegate that reads
 * the native strings before calling it, and KeepRegistered stores that delegate by callback ID in
 * _callbacks until CleanUp clears it. Instance does not call Init again after CleanUp, because
 * _instance stays set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WelreRel.Wrappers.Telldus
{
    /// <summary>
    /// Managed access to the TellStick through telldus-core: device commands, the device store and
    /// the event callbacks. One instance a process; it opens the library when first used.
    /// </summary>
    public sealed class TellStickWrapper_V30
    {
        #region Inner types

        /// <summary>
        /// Each callback receives the callback ID the library assigned and the obj given at
        /// registration. ex is null unless reading a native string failed, in which case the string
        /// arguments that were not read are null.
        /// </summary>
        public delegate int RawListeningCallbackFunction(string data, int controllerId, int callbackId, object obj, UnmanagedException ex);
        public delegate int EventCallbackFunction(int deviceId, int method, string data, int callbackId, object obj, UnmanagedException ex);
        public delegate int DeviceChangeEventCallbackFunction(int deviceId, int changeEvent, int changeType, int callbackId, object obj, UnmanagedException ex);
        public delegate int SensorCallbackFunction(string protocol, string model, int id, int dataType, string val, int timestamp, int callbackId, object obj, UnmanagedException ex);

        /// <summary>
        /// Handed to a callback in place of its data when the native strings could not be read;
        /// the inner exception holds the cause.
        /// </summary>
        public sealed class UnmanagedException : Exception
        {
            public UnmanagedException(string message, Exception innerException) : base(message, innerException) { }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Guards the lazy creation in Instance only; _callbacks is locked separately, on the
        /// dictionary itself.
        /// </summary>
        private static readonly object InstancePadlock = new object();
        private static TellStickWrapper_V30 _instance;
        /// <summary>
        /// The native callbacks by callback ID, kept referenced while registered so the garbage
        /// collector cannot free them under the library.
        /// </summary>
        private readonly Dictionary<int, Delegate> _callbacks = new Dictionary<int, Delegate>();

        #endregion

        #region Properties

        public static TellStickWrapper_V30 Instance
        {
            get
            {
                // Creation and Init both happen inside the lock, so a thread waiting here gets an
                // instance that is already initialized, and Init runs once through this path.
                lock (InstancePadlock)
                {
                    if (_instance == null)
                    {
                        _instance = new TellStickWrapper_V30();
                        _instance.Init();
                    }
                    return _instance;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        private TellStickWrapper_V30() { }

        public void Init()
        {
            TelldusNativeClass.tdInit();
        }

        /// <summary>
        /// Closes the library, after unregistering the callbacks when asked to; Init opens it again.
        /// </summary>
        public void CleanUp(bool unregisterCallbacks)
        {
            lock (_callbacks)
            {
                if (unregisterCallbacks)
                {
                    // Each stored ID is unregistered with the library before the dictionary is
                    // cleared, so the delegates stay referenced until the library has stopped
                    // using them.
                    foreach (int callbackId in _callbacks.Keys)
                        TelldusNativeClass.tdUnregisterCallback(callbackId);
                    _callbacks.Clear();
                }
            }
            // tdClose runs outside the lock whether or not callbacks were unregistered; with
            // unregisterCallbacks false the delegates stay in _callbacks.
            TelldusNativeClass.tdClose();
        }

        public int tdTurnOn(int deviceId) { return TelldusNativeClass.tdTurnOn(deviceId); }
        public int tdTurnOff(int deviceId) { return TelldusNativeClass.tdTurnOff(deviceId); }
        public int tdBell(int deviceId) { return TelldusNativeClass.tdBell(deviceId); }
        public int tdLearn(int deviceId) { return TelldusNativeClass.tdLearn(deviceId); }

        /// <summary>
        /// Dims to a level of 0..100, sent as telldus-core's 0..255 (received levels are scaled
        /// back by TelldusEntityMapper); e.g. 50 is sent as 127.
        /// </summary>
        public int tdDim(int deviceId, int level)
        {
            // Integer division truncates, so 100 gives 255, 1 gives 2 and 0 gives 0.
            return TelldusNativeClass.tdDim(deviceId, (byte)(level * 255 / 100));
        }

        public int tdMethods(int deviceId, int methodsSupported) { return TelldusNativeClass.tdMethods(deviceId, methodsSupported); }
        public int tdGetNumberOfDevices() { return TelldusNativeClass.tdGetNumberOfDevices(); }
        public int tdGetDeviceId(int deviceIndex) { return TelldusNativeClass.tdGetDeviceId(deviceIndex); }
        /// <summary>
        /// Name, protocol, model and parameter strings go through ToManagedString, so the native
        /// buffer is released after the copy is made.
        /// </summary>
        public string tdGetName(int deviceId) { return ToManagedString(TelldusNativeClass.tdGetName(deviceId)); }
        public string tdGetProtocol(int deviceId) { return ToManagedString(TelldusNativeClass.tdGetProtocol(deviceId)); }
        public string tdGetModel(int deviceId) { return ToManagedString(TelldusNativeClass.tdGetModel(deviceId)); }
        public bool tdSetName(int deviceId, string name) { return TelldusNativeClass.tdSetName(deviceId, name); }
        public bool tdSetProtocol(int deviceId, string protocol) { return TelldusNativeClass.tdSetProtocol(deviceId, protocol); }
        public bool tdSetModel(int deviceId, string model) { return TelldusNativeClass.tdSetModel(deviceId, model); }

        public string tdGetDeviceParameter(int deviceId, string name, string defaultValue)
        {
            return ToManagedString(TelldusNativeClass.tdGetDeviceParameter(deviceId, name, defaultValue));
        }

        public bool tdSetDeviceParameter(int deviceId, string name, string value) { return TelldusNativeClass.tdSetDeviceParameter(deviceId, name, value); }
        public int tdAddDevice() { return TelldusNativeClass.tdAddDevice(); }
        public bool tdRemoveDevice(int deviceId) { return TelldusNativeClass.tdRemoveDevice(deviceId); }

        public int tdRegisterRawDeviceEvent(RawListeningCallbackFunction callback, object obj)
        {
            // obj is captured in the closure and IntPtr.Zero is passed as the native context, so
            // the caller's object is never handed to native code.
            TelldusNativeClass.RawDeviceEventCallback native = (data, controllerId, callbackId, context) =>
            {
                string text = null;
                UnmanagedException error = null;
                // A failure reading the pointer reaches the callback as ex instead of being thrown
                // back into native code, and text then stays null.
                try { text = Marshal.PtrToStringAnsi(data); }
                catch (Exception e) { error = new UnmanagedException("Failed to read the raw event data.", e); }
                callback(text, controllerId, callbackId, obj, error);
            };
            // The library holds the native delegate, not the caller's callback, so the native
            // delegate is the one kept in _callbacks.
            return KeepRegistered(TelldusNativeClass.tdRegisterRawDeviceEvent(native, IntPtr.Zero), native);
        }

        public int tdRegisterDeviceEvent(EventCallbackFunction callback, object obj)
        {
            TelldusNativeClass.DeviceEventCallback native = (deviceId, method, data, callbackId, context) =>
            {
                string text = null;
                UnmanagedException error = null;
                try { text = Marshal.PtrToStringAnsi(data); }
                catch (Exception e) { error = new UnmanagedException("Failed to read the device event data.", e); }
                callback(deviceId, method, text, callbackId, obj, error);
            };
            return KeepRegistered(TelldusNativeClass.tdRegisterDeviceEvent(native, IntPtr.Zero), native);
        }

        public int tdRegisterDeviceChangeEvent(DeviceChangeEventCallbackFunction callback, object obj)
        {
            // No native strings are read for this event, so ex is always null.
            TelldusNativeClass.DeviceChangeEventCallback native = (deviceId, changeEvent, changeType, callbackId, context) =>
                callback(deviceId, changeEvent, changeType, callbackId, obj, null);
            return KeepRegistered(TelldusNativeClass.tdRegisterDeviceChangeEvent(native, IntPtr.Zero), native);
        }

        public int tdRegisterSensorEvent(SensorCallbackFunction callback, object obj)
        {
            TelldusNativeClass.SensorEventCallback native = (protocol, model, id, dataType, value, timestamp, callbackId, context) =>
            {
                string protocolText = null, modelText = null, valueText = null;
                UnmanagedException error = null;
                // The three strings are read in order. If one read throws, the strings already
                // read keep their values and the rest stay null.
                try
                {
                    protocolText = Marshal.PtrToStringAnsi(protocol);
                    modelText = Marshal.PtrToStringAnsi(model);
                    valueText = Marshal.PtrToStringAnsi(value);
                }
                catch (Exception e) { error = new UnmanagedException("Failed to read the sensor event data.", e); }
                callback(protocolText, modelText, id, dataType, valueText, timestamp, callbackId, obj, error);
            };
            return KeepRegistered(TelldusNativeClass.tdRegisterSensorEvent(native, IntPtr.Zero), native);
        }

        private int KeepRegistered(int callbackId, Delegate native)
        {
            lock (_callbacks)
            {
                // The indexer overwrites an entry with the same ID instead of throwing as Add
                // would, so the newest delegate for an ID is the one kept.
                _callbacks[callbackId] = native;
            }
            // The caller gets back the same ID the library assigned, which is also the key CleanUp
            // later unregisters.
            return callbackId;
        }

        /// <summary>
        /// Reads a string returned by telldus-core and hands it back to the library.
        /// </summary>
        private static string ToManagedString(IntPtr value)
        {
            // PtrToStringAnsi returns null for IntPtr.Zero, so a null pointer yields null and the
            // release is skipped.
            string text = Marshal.PtrToStringAnsi(value);
            if (value != IntPtr.Zero)
                TelldusNativeClass.tdReleaseString(value);
            return text;
        }

        public static string GetErrorMsg(int errorNo)
        {
            // Static and independent of Instance, so calling it does not create the instance or
            // run Init.
            return ToManagedString(TelldusNativeClass.tdGetErrorString(errorNo));
        }

        /// <summary>
        /// True for the codes saying that the Telldus Service could not be reached or answered
        /// wrongly; other negative values, such as -1 for a device index not found, are left to
        /// the caller.
        /// </summary>
        public static bool IsErrorCodeIndicatingTelldusServiceError(int code)
        {
            // Only these four constants return true. Every other code, success included, returns
            // false.
            switch (code)
            {
                case TelldusNativeClass.TELLSTICK_ERROR_CONNECTING_SERVICE:
                case TelldusNativeClass.TELLSTICK_ERROR_UNKNOWN_RESPONSE:
                case TelldusNativeClass.TELLSTICK_ERROR_BROKEN_PIPE:
                case TelldusNativeClass.TELLSTICK_ERROR_COMMUNICATING_SERVICE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for any result of a command other than success.
        /// </summary>
        public static bool IsIndicatingErrorDuringSend(int code)
        {
            return code != TelldusNativeClass.TELLSTICK_SUCCESS;
        }

        #endregion
    }
}
