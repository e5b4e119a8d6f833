/*
 * Exposes the entity rule set operations of a remote service as synchronous methods for
 * administrative callers. Every method follows one pattern. It builds a new ChannelFactory for
 * IEntityRuleSetContract from a fresh binding and the inherited endpoint, makes one service call
 * on a new channel, then closes the channel in a finally block and lets the using statement
 * dispose of the factory. No channel is kept between calls, so the methods share only the binding
 * factory and endpoint and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies.Admin
{
    /// <summary>
    /// The base type is written as Proxies.RuleProxy because inside this class the bare name
    /// RuleProxy would mean this class itself. That base adds nothing beyond forwarding its
    /// constructor to Proxy.
    /// </summary>
    public sealed class RuleProxy : Proxies.RuleProxy
    {
        #region Constructors

        public RuleProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {
        }

        #endregion Constructors

        #region Public Methods

        public List<EntityRuleSet> GetEntityRuleSets()
        {
            // CreateBinding runs on every call, so each call gets a new binding as well as a new
            // factory. The using block disposes the factory even when the service call throws.
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                // The channel returned by CreateChannel also implements IClientChannel, which is
                // what lets the finally block cast it and close it.
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // The return value is taken before the finally block runs, so closing the
                    // channel cannot change the list handed back.
                    return entityRuleSetContract.GetEntityRuleSets();
                }
                finally
                {
                    // A CommunicationException or TimeoutException while closing is dropped, so a
                    // close failure cannot replace the result already obtained or an exception
                    // already thrown by the service call. Any other exception type from Close
                    // still propagates.
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public EntityRuleSet GetEntityRuleSetById(int id)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // The id is passed unchanged; how an unknown id is answered is decided by the
                    // service.
                    return entityRuleSetContract.GetEntityRuleSetById(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public int SaveEntityRuleSet(EntityRuleSet ers)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // The rule set is sent as given, and the int returned comes straight from the
                    // service without being checked here.
                    return entityRuleSetContract.SaveEntityRuleSet(ers);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public bool DeleteEntityRuleSetById(int id)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // Exceptions from the service call itself are not caught here; they reach the
                    // caller after the close attempt in finally.
                    return entityRuleSetContract.DeleteEntityRuleSetById(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public List<EntityRuleSet> GetEntityRuleSetsByEntityIdAndEntityTypeName(int id, String typeName)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // Both filter values are forwarded unchanged, with no null or empty check on
                    // typeName on this side.
                    return entityRuleSetContract.GetEntityRuleSetsByEntityIdAndEntityTypeName(id, typeName);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public Boolean GetRuleSetEvaluationResult(EntityRuleSet ers)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // Evaluation happens in the service; this method only sends the rule set and
                    // returns the flag it gets back.
                    return entityRuleSetContract.GetRuleSetEvaluationResult(ers);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        public Boolean GetRuleEvaluationResult(EntityRule er)
        {
            using (var proxy = new ChannelFactory<IEntityRuleSetContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IEntityRuleSetContract entityRuleSetContract = proxy.CreateChannel();
                try
                {
                    // Same round trip as the rule set evaluation, but for a single EntityRule
                    // through the same contract.
                    return entityRuleSetContract.GetRuleEvaluationResult(er);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)entityRuleSetContract).Close();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
        }

        #endregion
    }
}
