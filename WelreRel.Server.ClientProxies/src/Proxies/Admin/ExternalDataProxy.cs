/*
 * Exposes administrative operations as client-side calls to a remote WCF service at the inherited
 * endpoint, covering data sources, their collected values and queries against the TemperaturNu
 * data source. Every method follows one pattern: build a ChannelFactory for a single service
 * contract from a fresh binding made by the inherited binding factory, create a channel, forward
 * the arguments unchanged and return the service's result. The channel is closed in a finally
 * block and the factory is disposed when its using block ends. The class holds no fields of its
 * own, so no channel or factory outlives a call and the methods may be called in any order.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Common.Contracts.Framework.ExternalData;

namespace WelreRel.Server.ClientProxies.Proxies.Admin {
    /// <summary>
    /// Sealed subclass of the base proxy of the same name; it overrides the two value lookups the
    /// base declares overridable and adds the write and TemperaturNu query operations.
    /// </summary>
    public sealed class ExternalDataProxy : WelreRel.Server.ClientProxies.Proxies.ExternalDataProxy {

        // Constructor
        public ExternalDataProxy(IProxyBindingFactory bindingFactory, string endpointAddress)
            : base(bindingFactory, endpointAddress) {
        }

        // DataSource: Methods
        #region
        public int SaveDataSource(DataSource d) {
            // A new factory and binding are built on every call, so each request pays the setup
            // cost. The using block disposes the factory only after the finally block has closed
            // the channel.
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                // The channel is a typed proxy for IDataSourceContract; nothing goes over the wire
                // until an operation is invoked on it.
                var channel = proxy.CreateChannel();
                try {
                    // The id returned by the service is passed back as is; the proxy neither
                    // checks nor caches it.
                    var id = channel.SaveDataSource(d);
                    return id;
                } finally {
                    // Close runs whether the call succeeded or threw. CommunicationException and
                    // TimeoutException from Close are swallowed so that a failure while closing
                    // never replaces the call's result or its exception. For example, closing a
                    // channel faulted by the call throws a CommunicationException subtype, which
                    // is ignored, and the original fault reaches the caller. Other exceptions from
                    // Close still propagate.
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// Same per-call pattern as SaveDataSource; the bool comes straight from the service.
        /// </summary>
        public bool DeleteDataSourceById(int id) {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    // Returning inside try is sound: the value is computed first, then the finally
                    // block closes the channel before control leaves the method.
                    return channel.DeleteDataSourceById(id);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// typeName is forwarded unchanged, null or empty included; the proxy does no validation on
        /// it.
        /// </summary>
        public DataSource GetDataSourceTemplateByTypeName(string typeName) {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.GetDataSourceTemplateByTypeName(typeName);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// Takes no input; the array is whatever the service returns, with no copying or filtering
        /// here.
        /// </summary>
        public string[] GetDataSourceTypeNames() {
            using (var proxy = new ChannelFactory<IDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.GetDataSourceTypeNames();
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }
        #endregion

        // DataSourceValue: Methods
        #region
        public int SaveDataSourceValue(DataSourceValue d) {
            // Switches to IDataSourceValueContract at the same Endpoint. Every contract in this
            // class shares one address and one binding source, so the endpoint must serve each
            // contract used here.
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.SaveDataSourceValue(d);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors DeleteDataSourceById, but through the value contract.
        /// </summary>
        public bool DeleteDataSourceValueById(int id) {
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.DeleteDataSourceValueById(id);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// Overrides the base lookup; only the contract and operation differ from the other
        /// methods, and the close-and-swallow handling is the same.
        /// </summary>
        public override DataSourceValue GetDataSourceValueById(int id) {
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.GetDataSourceValueById(id);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// Both arguments go to the service unchanged; how skipInvalidValues changes the result is
        /// decided remotely.
        /// </summary>
        public override DataSourceValue GetDataSourceValueLastCollectedByDataSourceId(int dataSourceId, bool skipInvalidValues) { 
            using (var proxy = new ChannelFactory<IDataSourceValueContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.GetDataSourceValueLastCollectedByDataSourceId(dataSourceId, skipInvalidValues);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }
        #endregion

        // Methods: DataSource methods
        #region

        // TemperaturNu
        #region

        public Uri QueryDataSource_TemperaturNu_GetUrlToRSSFeedForStationClosestToMyLocation(bool skipInactiveStations) {
            // TemperaturNu queries use ITemperaturNuDataSourceContract on the same endpoint and
            // binding as the other methods.
            using (var proxy = new ChannelFactory<ITemperaturNuDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.QueryDataSource_TemperaturNu_GetUrlToRSSFeedForStationClosestToMyLocation(skipInactiveStations);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// skipInactiveStations is forwarded as is; the station list comes straight from the
        /// service.
        /// </summary>
        public string[] QueryDataSource_TemperaturNu_GetNamesOfAllStations(bool skipInactiveStations) {
            using (var proxy = new ChannelFactory<ITemperaturNuDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.QueryDataSource_TemperaturNu_GetNamesOfAllStations(skipInactiveStations);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// splitter is passed through untouched, null included; the proxy does not split or join
        /// any strings itself.
        /// </summary>
        public string[] QueryDataSource_TemperaturNu_GetDataForAllStations(bool skipInactiveStations, string splitter) {
            using (var proxy = new ChannelFactory<ITemperaturNuDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.QueryDataSource_TemperaturNu_GetDataForAllStations(skipInactiveStations, splitter);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }

        /// <summary>
        /// The int is returned exactly as the service sends it, with no mapping or range check.
        /// </summary>
        public int QueryDataSource_TemperaturNu_GetUniqueIdForStationClosestToMyLocation(bool skipInactiveStations) {
            using (var proxy = new ChannelFactory<ITemperaturNuDataSourceContract>(BindingFactory.CreateBinding(), Endpoint)) {
                var channel = proxy.CreateChannel();
                try {
                    return channel.QueryDataSource_TemperaturNu_GetUniqueIdForStationClosestToMyLocation(skipInactiveStations);
                } finally {
                    try {
                        (channel as ICommunicationObject).Close();
                    } catch (CommunicationException) {
                    } catch (TimeoutException) {
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
