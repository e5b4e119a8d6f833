namespace WelreRel.Server.BusinessAccess.PlatformStore.Linux
{
    /// <summary>
    /// The platform store on Linux (Mono): the device table of telldus-core, reached through the
    /// TellStick wrapper as the base class does.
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
    }
}
