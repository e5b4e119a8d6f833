/*
 * Gives callers synchronous access to the data source and data source value operations of a remote
 * service. Each method builds a new ChannelFactory over either IDataSourceContract or
 * IDataSourceValueContract from a fresh binding and the inherited endpoint. It makes one call on a
 * new channel and closes that channel in a finally block, ignoring communication and timeout
 * errors raised by the close, before the using block disposes the factory. Both contracts are
 * reached at the same Endpoint, and every method is virtual, so a subclass can replace any single
 * call.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Contracts.Framework.ExternalData;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Abstract;
using WelreRel.Server.ClientProxies.Factories;

namespace WelreRel.Server.ClientProxies.Proxies
{
    public class ExternalDataProxy : Proxy
    {
        /// <summary>
        /// Both arguments are forwarded unchanged to Proxy; this class declares no fields of its
        /// own.
        /// </summary>
        public ExternalDataProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress)
        {
        }

        public virtual DataSource[] GetDataSources(bool includeLastValueData)
        {
            // The first four methods use IDataSourceContract. The factory lives only for this
            // call, so no connection state carries over to the next one.
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceContract dataSourceContract = proxy.CreateChannel();
                try
                {
                    // includeLastValueData is forwarded as given; what it adds to each DataSource
                    // is decided by the service.
                    return dataSourceContract.GetDataSources(includeLastValueData);
                }
                finally
                {
                    // Only these two exception types from Close are swallowed, so they cannot hide
                    // the returned array or an exception from GetDataSources. Any other exception
                    // from Close still escapes.
                    try
                    {
                        ((IClientChannel)dataSourceContract).Close();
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

        public virtual DataSource GetDataSourceById(int id, bool includeLastValueData)
        {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceContract dataSourceContract = proxy.CreateChannel();
                try
                {
                    // An exception from the service call itself propagates; the finally block only
                    // tries to close the channel on the way out.
                    return dataSourceContract.GetDataSourceById(id, includeLastValueData);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)dataSourceContract).Close();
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

        public virtual DataSource GetDataSourceByName(string name, bool includeLastValueData)
        {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceContract dataSourceContract = proxy.CreateChannel();
                try
                {
                    // The name is passed as is, with no null or empty check on this side.
                    return dataSourceContract.GetDataSourceByName(name, includeLastValueData);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)dataSourceContract).Close();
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

        public virtual DataSourceValue[] GetDataSourceValuesByDataSourceId(int id, int maxNumberOfValues)
        {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceContract dataSourceContract = proxy.CreateChannel();
                try
                {
                    // maxNumberOfValues is not range-checked here, so zero or a negative count
                    // goes to the service unchanged.
                    return dataSourceContract.GetDataSourceValuesByDataSourceId(id, maxNumberOfValues);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)dataSourceContract).Close();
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

        public virtual DataSourceValue[] GetDataSourceValues()
        {
            // From here on the factory is typed to IDataSourceValueContract, yet it targets the
            // same Endpoint as the data source methods above.
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceValueContract dataSourceValueContract = proxy.CreateChannel();
                try
                {
                    // Takes no filter; the array returned is exactly what the service sends back.
                    return dataSourceValueContract.GetDataSourceValues();
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)dataSourceValueContract).Close();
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

        public virtual DataSourceValue GetDataSourceValueById(int id)
        {
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceValueContract dataSourceValueContract = proxy.CreateChannel();
                try
                {
                    // The single value comes back from the service and is returned without any
                    // local check.
                    return dataSourceValueContract.GetDataSourceValueById(id);
                }
                finally
                {
                    try
                    {
                        ((IClientChannel)dataSourceValueContract).Close();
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

        public virtual DataSourceValue GetDataSourceValueLastCollectedByDataSourceId(
            int dataSourceId,
            bool skipInvalidValues)
        {
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint))
            {
                IDataSourceValueContract dataSourceValueContract = proxy.CreateChannel();
                try
                {
                    // skipInvalidValues is forwarded to the service, which decides which values
                    // count as invalid; this method only relays the answer.
                    return dataSourceValueContract.GetDataSourceValueLastCollectedByDataSourceId(
                        dataSourceId,
                        skipInvalidValues);
                }
                finally
                {
                    // As in every method here, the cast works because the channel made by
                    // ChannelFactory.CreateChannel implements IClientChannel.
                    try
                    {
                        ((IClientChannel)dataSourceValueContract).Close();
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
    }
}
