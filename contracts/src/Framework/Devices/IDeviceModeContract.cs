/*
 * Declares the WCF contract to list device modes, fetch one by id or by name, save one and delete
 * one by id. A saved DeviceMode is sent as a serialized copy, and only the int result comes back.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Device modes.
    /// </summary>
    [ServiceContract]
    public interface IDeviceModeContract
    {
        [OperationContract]
        DeviceMode[] GetDeviceModes();

        [OperationContract]
        DeviceMode GetDeviceModeById(int id);

        [OperationContract]
        DeviceMode GetDeviceModeByName(string name);

        [OperationContract]
        int SaveDeviceMode(DeviceMode d);

        [OperationContract]
        bool DeleteDeviceModeById(int id);
    }
}
