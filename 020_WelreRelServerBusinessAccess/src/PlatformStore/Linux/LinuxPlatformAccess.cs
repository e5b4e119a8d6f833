using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.PlatformStore.Linux
{
    /// <summary>
    /// The platform store on Linux (Mono): the device table of telldus-core, reached through the
    /// TellStick wrapper.
    /// </summary>
    public sealed class LinuxPlatformAccess : AbstractPlatformAccess
    {
        /// <summary>
        /// telldus-core tells no version of its own, so the version is not known here.
        /// </summary>
        public override string GetTelldusVersion()
        {
            return "Not known";
        }

        public override Device CreateDeviceFromPlatformStore(int nativeId)
        {
            return new TelldusCoreAccess().CreateDeviceFromPlatformStore(nativeId);
        }

        internal override void DeleteDeviceFromPlatformStore(int nativeId)
        {
            new TelldusCoreAccess().DeleteDeviceFromPlatformStore(nativeId);
        }

        internal override void ModifyDeviceInPlatformStore(string name, int nativeId, string deviceCode, DeviceType type)
        {
            new TelldusCoreAccess().ModifyDeviceInPlatformStore(name, nativeId, deviceCode, type);
        }

        internal override int[] GetNativeIdsFromPlatformStore()
        {
            return new TelldusCoreAccess().GetNativeIdsFromPlatformStore();
        }

        internal override int AddDeviceToPlatformStore(string name, string deviceCode, DeviceType type)
        {
            return new TelldusCoreAccess().AddDeviceToPlatformStore(name, deviceCode, type);
        }
    }
}
