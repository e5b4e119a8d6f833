/*
 * Log categories for invocation, for monitoring and enqueuing, and for Telldus heartbeat, plus the
 * source name used for the sync device-event queue.
 */
namespace WelreRel.Server.BusinessAccess.Invocation
{
	public static class Constants
	{
		// LOG_CATEGORY

		public const string LOG_CATEGORY__INVOCATION = "BusinessAccess - Invocation";
		public const string LOG_CATEGORY__MONITORING_AND_ENQUEUING = "BusinessAccess - Monitoring/Enqueueing";
		public const string LOG_CATEGORY__TELLDUS_HEARTBEAT = "BusinessAccess - Telldus Heartbeat";

		public const string DEVICE_EVENT_QUEUE_SOURCE_NAME__SYNC_QUEUE = "SyncQueue";
	}
}
