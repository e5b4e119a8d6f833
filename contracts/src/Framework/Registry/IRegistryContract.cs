/*
 * Declares the WCF contract for comparing stored devices with the TellStick registry and
 * synchronizing them, reading the Telldus version, and getting or setting the RegistryMode. The
 * two synchronize operations differ in their result: one returns an int, the other returns
 * nothing.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Registry
{
    /// <summary>
    /// The TellStick registry: devices found there and the registry mode.
    /// </summary>
    [ServiceContract]
    public interface IRegistryContract
    {
        [OperationContract]
        Device[] GetDevicesNotFoundInRegistry();

        [OperationContract]
        Device[] GetDevicesFromRegistry();

        [OperationContract]
        int SynchronizeStoredDevicesWithRegistry();

        [OperationContract]
        void SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithRegistry();

        [OperationContract]
        string GetTelldusVersion();

        [OperationContract]
        RegistryMode GetRegistryMode();

        [OperationContract]
        void SetRegistryMode(RegistryMode newMode);
    }
}
