/*
 * Whether a queue item is still enqueued or has been processed.
 */
namespace WelreRel.Server.BusinessAccess
{
	public enum ProcessingQueueStatus
	{
		Enqueued,
		Processed
	}
}
