/*
 * Internal record of a Telldus device change: device id, change event and change type, callback
 * id, and an object.
 */
namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	internal struct TelldusDeviceChangeEventEntry
	{
		public int DeviceId;
		public int ChangeEvent;
		public int ChangeType;
		public int CallbackId;
		public object Obj;
	}
}
