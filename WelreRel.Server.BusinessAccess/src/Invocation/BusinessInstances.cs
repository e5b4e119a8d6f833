using System.Diagnostics.CodeAnalysis;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.PowerConsumption;

namespace WelreRel.Server.BusinessAccess.Invocation
{
    /// <summary>
    /// Exposes access methods for singleton instances of business access objects.
    /// </summary>
    public sealed class BusinessInstances
    {
        #region Static

        /// <summary>
        /// Gets the static instance for the class ConsumptionAccess.
        /// </summary>
        public static ConsumptionAccess ConsumptionAccess
        {
            // Created lazily on first access. Two threads reading at the same time can each create
            // an instance, and the last assignment wins.
            get { return _powerConsumption ?? (_powerConsumption = new ConsumptionAccess()); }
        }

        /// <summary>
        /// Gets the static instance for the class ConsumptionTracker.
        /// </summary>
        public static ConsumptionTracker ConsumptionTracker
        {
            // Same lazy pattern as above, so early callers can briefly hold different instances.
            get { return _trackerSingleton ?? (_trackerSingleton = new ConsumptionTracker()); }
        }

		/// <summary>
		/// Gets the static instance for the class ExecutionQueueAccess.
		/// </summary>
        public static ExecutionQueueAccess ExecutionQueue
        {
            // Lazily created shared queue access object.
            get { return _execQueueSingleton ?? (_execQueueSingleton = new ExecutionQueueAccess()); }
        }

		/// <summary>
		/// Gets the static instance for the class EventQueueAccess.
		/// </summary>
		public static EventQueueAccess EventQueue
		{
			// Lazily created shared event queue access object.
			get { return _eventQueueSingleton ?? (_eventQueueSingleton = new EventQueueAccess()); }
		}

		/// <summary>
		/// Gets the static instance for the class EventQueueAccess.DeviceEventEntity.
		/// </summary>
		public static EventQueueAccess.DeviceEventEntity DeviceEvent
		{
			// Lazily created, and separate from the EventQueue instance.
			get { return _deviceEventSingleton ?? (_deviceEventSingleton = new EventQueueAccess.DeviceEventEntity()); }
		}

        #endregion

        #region Private data members

		private static EventQueueAccess _eventQueueSingleton;
        private static ExecutionQueueAccess _execQueueSingleton;
		private static EventQueueAccess.DeviceEventEntity _deviceEventSingleton;
	    private static ConsumptionTracker _trackerSingleton;
        private static ConsumptionAccess _powerConsumption;

        #endregion
    }
}
