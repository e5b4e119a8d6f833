/*
 * Reports whether an event queue operation succeeded and which devices had semi-automatic mode
 * cancelled.
 */
using System.Collections.Generic;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Invocation
{
	public struct EventQueueOperationResult
	{
		public bool Success;
		public IEnumerable<Device> DevicesWithSemiAutoModeCancelled;
	}
}
