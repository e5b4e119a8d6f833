/*
 * Four device notifications. Each carries the integer id, a native id string, the name and an open
 * dictionary of extra data. The saved callback adds whether the device is new, and the enqueued
 * callback adds the action name and a nullable dim level.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces
{
    public interface IDeviceEventListener
    {
        void OnDeviceSignalSent(int deviceId, string deviceNativeId, string deviceName, Dictionary<string, object> data);
        void OnDeviceSaved(int deviceId, string deviceNativeId, string deviceName, bool deviceIsNew, Dictionary<string, object> data);
        void OnDeviceDeleted(int deviceId, string deviceNativeId, string deviceName, Dictionary<string, object> data);
        void OnDeviceEventEnqueued(int deviceId, string deviceNativeId, string deviceName, string deviceActionName, int? deviceActionDimLevel, Dictionary<string, object> data);
    }
}
