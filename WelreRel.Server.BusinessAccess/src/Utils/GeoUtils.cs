using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Utils
{
    public static class GeoUtils
    {

        /// <summary>
        /// Returns the stored position of the server.
        /// </summary>
        /// <returns>A valid CoordinateSet, when available. Null when no position information is present.</returns>
        public static CoordinateSet GetCoordinates()
        {
            SettingsAccess.SystemSettingEntity settings = BusinessInstances.SystemSetting;
            return GetCoordinates(ref settings);
        }

        /// <summary>
        /// The ref parameter lets a caller pass null and get back the instance that was actually
        /// used, so it can be reused on later calls.
        /// </summary>
        public static CoordinateSet GetCoordinates(ref SettingsAccess.SystemSettingEntity access)
        {
            if(access == null)
                access = BusinessInstances.SystemSetting;

            Common.Entities.SystemSetting setting = access.GetSystemSettingByName("CurrentLocationCoord");

            // Returns null rather than throwing when the setting is absent or has no value.
            if(setting == null || setting.Value == null)
                return null;

            // A value that is not a string reaches the constructor as null.
            return new CoordinateSet(setting.Value as string);
        }
    }
}
