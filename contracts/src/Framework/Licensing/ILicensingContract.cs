/*
 * Declares the WCF contract for licensing. Two operations take a name and a key and both answer
 * with a LicenseStatus, one to check the data and one to save it. The others read back the stored
 * name, key and status, and the maximum number of free devices.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Licensing
{
    /// <summary>
    /// Licence name, key and status.
    /// </summary>
    [ServiceContract]
    public interface ILicensingContract
    {
        [OperationContract]
        LicenseStatus CheckLicenseData(string name, string key);

        [OperationContract]
        string GetLicenseKey();

        [OperationContract]
        string GetLicenseName();

        [OperationContract]
        LicenseStatus GetLicenseStatus();

        [OperationContract]
        int GetMaxFreeDevices();

        [OperationContract]
        LicenseStatus SaveLicenseData(string name, string key);
    }
}
