/*
 * Internal record of a Telldus device event: data, device id, method, callback id, and an object.
 */
namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	internal struct TelldusDeviceEventEntry
	{
		public string Data;
		public int DeviceId;
		public int Method;
		public int CallbackId;
		public object Obj;
	}
}
