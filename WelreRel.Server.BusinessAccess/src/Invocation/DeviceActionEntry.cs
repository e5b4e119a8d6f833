/*
 * Describes one device action: the target device, the action, loop source, event source, entry
 * type, state-lock flag and period, and an optional dim level.
 */
using WelreRel.Common.Entities;
using System;

namespace WelreRel.Server.BusinessAccess.Invocation
{
	public struct DeviceActionEntry
	{
		public Device Device;
		public DeviceAction Action;
		public LoopSourceType LoopSource;
		public string EventSource;
		public ActionType Type;
		public bool IsStateLocking;
		public TimeSpan StateLockPeriod;
		public int? DimLevel;
	}
}
