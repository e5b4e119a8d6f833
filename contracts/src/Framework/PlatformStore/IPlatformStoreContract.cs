/*
 * Declares the WCF contract for reading devices from a platform store and reconciling the stored
 * devices with it. Every operation takes the same pair of arguments, a PlatformStoreProvider and
 * an array of KeyValuePair parameters. The caller therefore names the store and passes its
 * settings again on each call.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.PlatformStore
{
    /// <summary>
    /// Devices kept in a platform store, and their synchronization with the stored devices.
    /// </summary>
    [ServiceContract]
    public interface IPlatformStoreContract
    {
        [OperationContract]
        Device[] GetDevicesFromPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams);

        [OperationContract]
        Device[] GetDevicesNotFoundInPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams);

        [OperationContract]
        int SynchronizeStoredDevicesWithPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams);

        [OperationContract]
        void SynchronizeDevicePropertiesWithPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams);
    }
}
