/*
 * Declares the WCF contract for scenarios: listing them, looking one up by id, abbreviation or
 * name, and activating or deactivating one. It also stores the device state and dim level that
 * each connected device takes in a scenario. Those connections are keyed by a device id and a
 * scenario id and can be removed singly or in bulk from either side. Scheduled scenarios are read
 * with a cap on the count and deleted all at once.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Scenarios
{
    /// <summary>
    /// Scenarios, their device connections and the scheduled scenarios.
    /// </summary>
    [ServiceContract]
    public interface IScenarioContract
    {
        [OperationContract]
        void SetScenarioActive(int id);

        [OperationContract]
        void SetScenarioInactive(int id);

        [OperationContract]
        Scenario[] GetScenarios();

        [OperationContract]
        Scenario GetActiveScenario();

        [OperationContract]
        Scenario GetScenarioById(int id);

        [OperationContract]
        Scenario GetScenarioByAbbreviation(string abbrev);

        [OperationContract]
        Scenario GetScenarioByName(string name);

        [OperationContract]
        int SaveScenario(Scenario s);

        [OperationContract]
        bool DeleteScenarioById(int id);

        [OperationContract]
        bool SaveDeviceScenarioConnection(int deviceId, int scenarioId, int deviceStateId, int? dimLvl);

        [OperationContract]
        bool DeleteDeviceScenarioConnection(int deviceId, int scenarioId);

        [OperationContract]
        bool DeleteDeviceScenarioConnectionsByDeviceId(int deviceId);

        [OperationContract]
        bool DeleteDeviceScenarioConnectionsByScenarioId(int scenarioId);

        [OperationContract]
        Device[] GetDevicesByScenarioId(int scenarioId);

        [OperationContract]
        Scenario[] GetScenariosByDeviceId(int deviceId);

        /// <summary>
        /// The nullable return type shows that DeviceStateContainer is a value type, and a reply
        /// can carry no value at all.
        /// </summary>
        [OperationContract]
        DeviceStateContainer? GetDeviceStateContainerByDeviceIdAndScenarioId(int deviceId, int scenarioId);

        [OperationContract]
        ScheduledScenario[] GetScheduledScenarios(int maxCountReturned);

        [OperationContract]
        int DeleteScheduledScenarios();
    }
}
