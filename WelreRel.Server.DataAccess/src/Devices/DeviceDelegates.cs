/*
 * Declares a void callback type that receives DeviceStateChangedArgs.
 */
namespace WelreRel.Server.DataAccess.Devices
{
    public delegate void DeviceStateChangedDelegate(DeviceStateChangedArgs args);
}
