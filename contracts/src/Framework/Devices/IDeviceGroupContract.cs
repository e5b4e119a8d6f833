/*
 * Declares the WCF contract for storing device groups and for sending an action to a whole group
 * by its id, with an optional switch to semi-automatic mode and an optional dim level. The action
 * and cancel operations take the same arguments as their device counterparts in IDeviceContract,
 * with a group id in place of a device id.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Device groups and the actions performed on a whole group.
    /// </summary>
    [ServiceContract]
    public interface IDeviceGroupContract
    {
        [OperationContract]
        DeviceGroup[] GetDeviceGroups();

        [OperationContract]
        DeviceGroup GetDeviceGroupById(int id);

        [OperationContract]
        int SaveDeviceGroup(DeviceGroup d);

        [OperationContract]
        bool DeleteDeviceGroupById(int id);

        [OperationContract]
        void PerformActionByDeviceGroupId(int deviceGroupId, bool switchToSemiAuto, int actionId, int? dimLvl);

        [OperationContract]
        void CancelSemiAutoModeByDeviceGroupId(int deviceGroupId);
    }
}
