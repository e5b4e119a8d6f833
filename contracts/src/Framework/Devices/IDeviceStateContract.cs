/*
 * Declares the WCF contract for device states, with the same five operations as the mode and type
 * contracts: list, fetch by id or by name, save with an int result and delete with a bool result.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Device states.
    /// </summary>
    [ServiceContract]
    public interface IDeviceStateContract
    {
        [OperationContract]
        DeviceState[] GetDeviceStates();

        [OperationContract]
        DeviceState GetDeviceStateById(int id);

        [OperationContract]
        DeviceState GetDeviceStateByName(string name);

        [OperationContract]
        int SaveDeviceState(DeviceState d);

        [OperationContract]
        bool DeleteDeviceStateById(int id);
    }
}
