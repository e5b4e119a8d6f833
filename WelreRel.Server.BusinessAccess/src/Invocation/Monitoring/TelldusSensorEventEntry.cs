/*
 * Internal record of a Telldus sensor event: protocol, model, id, data type, value as a string, an
 * integer timestamp, callback id, and an object.
 */
namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	internal struct TelldusSensorEventEntry
	{
		public string Protocol;
		public string Model;
		public int Id;
		public int DataType;
		public string Value;
		public int TimeStamp;
		public int CallbackId;
		public object Obj;
	}
}
