/*
 * WCF service contract that asks the server to synchronize device states now. It covers all
 * devices, one device by id, or one device group by id. No operation returns a result.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Synchronization
{
    /// <summary>
    /// Synchronization of the devices' states.
    /// </summary>
    [ServiceContract]
    public interface IStateSyncContract
    {
        [OperationContract]
        void SyncAllDevicesNow();

        [OperationContract]
        void SyncDeviceByDeviceId(int id);

        [OperationContract]
        void SyncDeviceGroupByDeviceGroupId(int id);
    }
}
