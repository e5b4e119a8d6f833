/*
 * Declares the WCF service contract through which clients read, save and delete devices, switch
 * them, put them into learning and read or reset their consumption totals. Each operation is one
 * request to the service. Device and summary objects cross the channel as serialized copies, so a
 * client sees later changes on the service only by asking again.
 */
using System.Collections.Generic;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Devices
{
    /// <summary>
    /// Devices: reading, saving, deleting, switching and learning them, and their consumption.
    /// </summary>
    [ServiceContract]
    public interface IDeviceContract
    {
        [OperationContract]
        Device[] GetDevices();

        [OperationContract]
        Device GetDeviceById(int id);

        [OperationContract]
        int SaveDevice(Device d, bool modifyRegistryAccordingly);

        [OperationContract]
        bool DeleteDeviceById(int id, bool removeFromRegistry);

        /// <summary>
        /// WCF requires every operation name in a contract to be unique, so the variants that take
        /// a DeletionOption carry their own names instead of overloading DeleteDeviceById.
        /// </summary>
        [OperationContract]
        bool DeleteDeviceByIdWithOptions(int deviceId, DeletionOption option);

        [OperationContract]
        bool DeleteDevicesByIdWithOptions(int[] deviceIds, DeletionOption option);

        /// <summary>
        /// dimLvl is nullable, so a caller can send a state with no dim level at all, both here and
        /// in the manual target variant below.
        /// </summary>
        [OperationContract]
        bool SetDeviceStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl);

        [OperationContract]
        bool SetDeviceManualTargetStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl);

        [OperationContract]
        bool Learn(int deviceId);

        [OperationContract]
        void PerformActionByDeviceId(int deviceId, bool switchToSemiAuto, int actionId, int? dimLvl);

        [OperationContract]
        void CancelSemiAutoModeByDeviceId(int deviceId);

        [OperationContract]
        DeviceConsumptionSummary GetDeviceConsumptionSummaryByDeviceId(int deviceId);

        [OperationContract]
        List<DeviceConsumptionSummary> GetDeviceConsumptionSummaries();

        [OperationContract]
        void ResetDeviceConsumptionSummaryByDeviceId(int deviceId);

        [OperationContract]
        void ResetDeviceConsumptionSummaries();
    }
}
