/*
 * Declares an internal class with no members beyond an empty parameterless constructor.
 */
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Server.DataAccess;

namespace WelreRel.Server.BusinessAccess.Utils
{
    internal class DeviceEventUtils
    {
        public DeviceEventUtils()
        {
        }
    }
}
