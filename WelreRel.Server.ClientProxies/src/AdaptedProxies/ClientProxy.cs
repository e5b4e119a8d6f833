/*
 * Groups five service proxies behind one object, all built at once from a single binding factory
 * and endpoint address, so callers reach every service area through one instance.
 */
namespace WelreRel.Server.ClientProxies.AdaptedProxies
{
    using WelreRel.Server.ClientProxies.Factories;
    using WelreRel.Server.ClientProxies.Proxies;

    public sealed class ClientProxy
    {
        public readonly DeviceProxy Device;
        public readonly ExternalDataProxy ExternalData;
        public readonly RuleProxy Rule;
        public readonly SchedulingProxy Scheduling;
        public readonly SystemProxy System;

        /// <summary>
        /// Each proxy receives the same factory and address; the fields are readonly, so none can
        /// be swapped after construction.
        /// </summary>
        public ClientProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
        {
            this.Device = new DeviceProxy(bindingFactory, endpointAddress);
            this.ExternalData = new ExternalDataProxy(bindingFactory, endpointAddress);
            this.Rule = new RuleProxy(bindingFactory, endpointAddress);
            this.Scheduling = new SchedulingProxy(bindingFactory, endpointAddress);
            this.System = new SystemProxy(bindingFactory, endpointAddress);
        }
    }
}
