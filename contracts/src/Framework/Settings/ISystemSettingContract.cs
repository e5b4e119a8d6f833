/*
 * WCF service contract for system settings, addressed either by numeric id or by name. A setting
 * can be saved as a whole entity, or from a bare name and string value without first fetching it.
 * A separate call lists the names of the settings the system itself defines.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Settings
{
    /// <summary>
    /// System settings, read and written by id or by name.
    /// </summary>
    [ServiceContract]
    public interface ISystemSettingContract
    {
        [OperationContract]
        SystemSetting[] GetSystemSettings();

        [OperationContract]
        SystemSetting GetSystemSettingById(int id);

        [OperationContract]
        SystemSetting GetSystemSettingByName(string name);

        [OperationContract]
        int SaveSystemSetting(SystemSetting setting);

        /// <summary>
        /// Saves by name alone. The caller passes no id and no entity, only the name and its value
        /// as text.
        /// </summary>
        [OperationContract]
        int SaveSystemSettingByNameAndStringValue(string name, string value);

        [OperationContract]
        bool DeleteSystemSettingById(int id);

        [OperationContract]
        string[] GetSystemDefinedSystemSettingNames();
    }
}
