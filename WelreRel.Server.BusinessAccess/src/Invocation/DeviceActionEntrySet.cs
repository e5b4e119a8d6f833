/*
 * A main device action entry together with its list of retry entries.
 */
using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Invocation
{
	public struct DeviceActionEntrySet
	{
		public DeviceActionEntry Main;
		public List<DeviceActionEntry> Retries;
	}
}
