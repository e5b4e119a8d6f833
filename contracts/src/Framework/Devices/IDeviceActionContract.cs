/*
 * Declares the WCF service contract for listing, reading by id or name, saving and deleting device
 * actions; each operation is a separate request, and DeviceAction objects cross the channel as
 * serialized copies rather than shared references.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Device actions.
    /// </summary>
    [ServiceContract]
    public interface IDeviceActionContract
    {
        [OperationContract]
        DeviceAction[] GetDeviceActions();

        [OperationContract]
        int SaveDeviceAction(DeviceAction d);

        [OperationContract]
        bool DeleteDeviceActionById(int id);

        [OperationContract]
        DeviceAction GetDeviceActionById(int id);

        [OperationContract]
        DeviceAction GetDeviceActionByName(string name);
    }
}
