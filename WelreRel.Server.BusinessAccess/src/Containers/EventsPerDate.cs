/*
 * Pairs one date with the list of device events grouped under it.
 */
using System;
using System.Collections.Generic;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Containers
{
	public struct EventsPerDate
	{
		public DateTime Date;
		public List<DeviceEvent> Events;
	}
}
