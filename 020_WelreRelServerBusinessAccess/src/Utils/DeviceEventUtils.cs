using WelreRel.Common.Entities.Database;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Utility;
using WelreRel.Common.Wrapper.Telldus;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.DataManagers.DatabaseManager;

namespace WelreRel.Server.BusinessAccess.Utils
{
    /// <summary>
    /// Has only an empty constructor and holds no state.
    /// </summary>
    internal class DeviceEventUtils
    {
        public DeviceEventUtils()
        {
        }
    }
}
