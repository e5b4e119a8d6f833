/*
 * Where a value stands against a limit, or why that cannot be determined.
 */
namespace WelreRel.Server.BusinessAccess.DataCollection
{
	public enum LimitType
	{
		AboveLimit,
		UnderLimit,
		NotEnoughData,
		Unknown
	}
}
