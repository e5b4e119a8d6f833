using System.ServiceModel;

namespace WelreRel.Common.Contracts
{
    /// <summary>
    /// The framework service as one endpoint: it declares no operation of its own and inherits
    /// every framework contract, so a client may open a channel of any of them on the one address
    /// the server hosts. Operation names are unique across all of them.
    /// </summary>
    [ServiceContract]
    public interface IFrameworkService :
        Framework.Settings.ICalendarDateDefinitionContract,
        Framework.Settings.ISystemSettingContract,
        Framework.States.ISystemStateContract,
        Framework.Devices.IDeviceContract,
        Framework.Devices.IDeviceGroupContract,
        Framework.Devices.IDeviceModeContract,
        Framework.Devices.IDeviceStateContract,
        Framework.Devices.IDeviceTypeContract,
        Framework.Devices.IDeviceActionContract,
        Framework.Registry.IRegistryContract,
        Framework.PlatformStore.IPlatformStoreContract,
        Framework.Schedules.IScheduleContract,
        Framework.Schedules.IScheduleEntryContract,
        Framework.States.ISystemTimeContract,
        Framework.SunCalc.ISunCalcContract,
        Framework.Pools.IEntityPoolContract,
        Framework.Version.IVersionContract,
        Framework.Logs.IEntityLogContract,
        Framework.Scenarios.IScenarioContract,
        Framework.Synchronization.IStateSyncContract,
        Framework.ExternalData.IDataSourceContract,
        Framework.ExternalData.IDataSourceValueContract,
        Framework.Rules.IEntityRuleSetContract,
        Framework.ExternalData.ITemperaturNuDataSourceContract,
        Framework.Postpone.IPostponeContract,
        Framework.Licensing.ILicensingContract,
        Framework.Environment.IEnvironmentContract,
        Framework.CentralHub.ICentralHubContract,
        Framework.Monitoring.IEventMonitoringContract,
        Framework.Devices.IPeripheralDeviceContract,
        Framework.Modes.IScheduleModeContract
    {
    }
}
