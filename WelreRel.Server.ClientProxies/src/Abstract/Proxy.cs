using System.ServiceModel;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Abstract
{
	/// <summary>
	/// Base proxy class. Interacts with the services running on the server
	/// </summary>
	public abstract class Proxy
	{
		protected readonly IProxyBindingFactory BindingFactory;
		protected readonly EndpointAddress Endpoint;

		/// <summary>
		/// Initializes a new instance of the <see cref="Proxy"/> class.
		/// </summary>
		/// <param name="bindingFactory">The binding factory.</param>
		/// <param name="endpointAddress">The endpoint address.</param>
		public Proxy(IProxyBindingFactory bindingFactory, string endpointAddress)
		{
			BindingFactory = bindingFactory;
			Endpoint = new EndpointAddress(endpointAddress);
		}
	}
}
