/*
 * Abstracts how a WCF channel Binding is produced for proxy construction.
 */
namespace WelreRel.Server.ClientProxies.Factories
{
    using System.ServiceModel.Channels;

    public interface IProxyBindingFactory
    {
        Binding CreateBinding();
    }
}
