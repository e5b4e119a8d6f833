/*
 * Builds a WCF WebHttpBinding with security turned off, so it serves plain HTTP, and with a raised
 * limit on received message size.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace WelreRel.Server.LinuxConsole
{
	public sealed class NonSecureWebHttpBindingFactory 
	{
		public NonSecureWebHttpBindingFactory()
		{
		}

		public Binding CreateBinding()
		{
			var wb = new WebHttpBinding();			
			wb.Security.Mode = WebHttpSecurityMode.None;
			wb.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			// The limit is in bytes, about 60 MB, instead of the 65,536-byte default.
			wb.MaxReceivedMessageSize = 60000000;
			var x = wb.Scheme;
			return wb;
		}
	}
}
