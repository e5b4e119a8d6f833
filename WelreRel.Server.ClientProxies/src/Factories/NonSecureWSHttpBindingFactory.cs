using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WelreRel.Server.ClientProxies.Factories
{
	/// <summary>
	/// Creates a non-secure (no encryption and validation) WSHTTPBinding for use with the Proxy component. It should only be used over trusted networks.
	/// </summary>
	public sealed class NonSecureWSHttpBindingFactory : IProxyBindingFactory
	{
		/// <summary>
		/// Creates a WSHTTPBinding without security and without client credentials.
		/// </summary>
		/// <returns></returns>
		public Binding CreateBinding()
		{
			return new WSHttpBinding
			{
				Security =
				{
					Mode = SecurityMode.None,
					Transport = {ClientCredentialType = HttpClientCredentialType.None},
					Message = {EstablishSecurityContext = false}
				},
				MaxReceivedMessageSize = 60000000 //60 mb
			};
		}
	}
}
