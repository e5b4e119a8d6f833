/*
 * Forwards its binding factory and endpoint to Proxy and adds no members of its own. The admin
 * RuleProxy derives from it and supplies the rule set calls.
 */
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Abstract;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies
{
    public class RuleProxy : Proxy
    {
        #region Constructors

        public RuleProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {
        }

        #endregion Constructors
    }
}
