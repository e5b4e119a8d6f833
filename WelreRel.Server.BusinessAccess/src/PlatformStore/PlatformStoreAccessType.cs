/*
 * Ways of reaching the platform device store: Telldus core, registry, config file, or unknown.
 */
namespace WelreRel.Server.BusinessAccess.PlatformStore
{
	public enum PlatformStoreAccessType
	{
		Unknown,
		TelldusCore,
		Registry,
		ConfigFile
	}
}
