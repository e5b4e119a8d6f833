/*
 * Groups five admin proxies built from the same binding factory and endpoint address, so a caller
 * reaches device, external data, rule, scheduling and system operations through one object. The
 * fields are readonly and set once in the constructor.
 */
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Server.ClientProxies.Proxies.Admin;

namespace WelreRel.Server.ClientProxies.AdaptedProxies
{
    public sealed class AdminProxy
    {
        public readonly DeviceProxy Device;
        public readonly ExternalDataProxy ExternalData;
        public readonly RuleProxy Rule;
        public readonly SchedulingProxy Scheduling;
        public readonly SystemProxy System;

        /// <summary>
        /// Every proxy gets the same bindingFactory and endpointAddress, so all five target one
        /// address with bindings from one factory.
        /// </summary>
        public AdminProxy(IProxyBindingFactory bindingFactory, string endpointAddress )
        {
            this.Device = new DeviceProxy(bindingFactory, endpointAddress);
            this.ExternalData = new ExternalDataProxy(bindingFactory, endpointAddress);
            this.Rule = new RuleProxy(bindingFactory, endpointAddress);
            this.Scheduling = new SchedulingProxy(bindingFactory, endpointAddress);
            this.System = new SystemProxy(bindingFactory, endpointAddress);
        }
    }
}
