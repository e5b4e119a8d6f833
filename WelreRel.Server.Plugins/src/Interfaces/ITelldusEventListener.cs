/*
 * Four callbacks, for device, device-change, raw and sensor events. The device callbacks take an
 * integer id, the raw callback takes only a string, and a sensor reading carries its value as text
 * along with a timestamp.
 */
using System;

namespace WelreRel.Server.Plugins.Interfaces
{
    public interface ITelldusEventListener
    {
        void OnDeviceEventReceived(int deviceId, string method, string data);
        void OnDeviceChangeEventReceived(int deviceId, int changeEvent, int changeType);
        void OnRawEventReceived(string data);
        void OnSensorEventReceived(string protocol, string model, int id, string dataType, string val, DateTime timestamp);
    }
}
