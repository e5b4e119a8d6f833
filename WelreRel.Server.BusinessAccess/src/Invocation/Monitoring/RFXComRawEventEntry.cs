/*
 * Holds raw RFXCom data with its decoded key-value pairs, and is internal to this assembly.
 */
using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
	internal struct RFXComRawEventEntry
	{
		public string Data;
		public ICollection<KeyValuePair<string, string>> DecodedData;
	}
}
