/*
 * Outcome of a collection attempt: not run, full, partial, failed, or empty.
 */
namespace WelreRel.Server.BusinessAccess.DataCollection
{
	public enum CollectorStatus
	{
		NotExecuted,
		ExecutedFully,
		ExecutedPartial,
		ErrorCollecting,
		NoData
	}
}
