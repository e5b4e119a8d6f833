/*
 * Lifecycle state of a pool: uninitialized, initializing, open for business, or disabled.
 */
namespace WelreRel.Server.BusinessAccess
{
	public enum PoolStatus
	{
		Uninitialized,
		OpenForBusiness,
		Initializing,
		Disabled
	}
}
