/*
 * Groups device events under one device, keeping both the Device object and its id.
 */
using System.Collections.Generic;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Containers
{
	public struct EventsPerDevice
	{
		public Device Device;
		public int DeviceId;
		public List<DeviceEvent> Events;
	}
}
