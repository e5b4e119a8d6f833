/*
 * Internal record of a Telldus raw event: its data, controller id, callback id, and an object.
 */
namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	internal struct TelldusRawEventEntry
	{
		public string Data;
		public int ControllerId;
		public int CallbackId;
		public object Obj;
	}
}
