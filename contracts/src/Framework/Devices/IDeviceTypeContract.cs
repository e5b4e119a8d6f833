/*
 * Declares the WCF contract for device types: list them, look one up by id or by name, save one
 * and receive an int back, or delete one by id and receive a bool.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Device types.
    /// </summary>
    [ServiceContract]
    public interface IDeviceTypeContract
    {
        [OperationContract]
        DeviceType[] GetDeviceTypes();

        [OperationContract]
        DeviceType GetDeviceTypeById(int id);

        [OperationContract]
        DeviceType GetDeviceTypeByName(string name);

        [OperationContract]
        int SaveDeviceType(DeviceType deviceType);

        [OperationContract]
        bool DeleteDeviceTypeById(int id);
    }
}
