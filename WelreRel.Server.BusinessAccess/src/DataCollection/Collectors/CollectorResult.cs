/*
 * Carries a collection outcome status together with the collected data as a string.
 */
namespace WelreRel.Server.BusinessAccess.DataCollection.Collectors
{
	public struct CollectorResult
	{
		public CollectorStatus Status;
		public string Data;
	}
}
