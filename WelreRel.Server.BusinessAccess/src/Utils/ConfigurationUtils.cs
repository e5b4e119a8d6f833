using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Configuration;

namespace WelreRel.Server.BusinessAccess.Utils
{
    /// <summary>
    /// Reads and rewrites the service addresses in the host's system.serviceModel configuration.
    /// </summary>
    public static class ConfigurationUtils
    {
        /// <summary>
        /// The configured name of the REST service.
        /// </summary>
        private const string RESTServiceName = "WelreRel.Server.RESTServices.RESTData";

        /// <summary>
        /// Gets the port of the first absolute endpoint address, else of the first base address, of
        /// the named service. Returns -1 when the configuration holds neither.
        /// </summary>
        public static int GetEndpointPort(string serviceName)
        {
            ServiceElement service = GetService(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None), serviceName);
            if (service == null)
                return -1;

            var endpoint = service.Endpoints.Cast<ServiceEndpointElement>().FirstOrDefault(e => e.Address != null && e.Address.IsAbsoluteUri);
            if (endpoint != null)
                return endpoint.Address.Port;

            var baseAddress = service.Host.BaseAddresses.Cast<BaseAddressElement>().FirstOrDefault();
            return baseAddress == null ? -1 : new Uri(baseAddress.BaseAddress).Port;
        }

        /// <summary>
        /// Writes the port into every absolute endpoint address and base address of the REST
        /// service and saves the configuration; it takes effect when the service host is opened again.
        /// </summary>
        public static void ApplyRESTServicePort(int port)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            ServiceElement service = GetService(configuration, RESTServiceName);
            if (service == null)
                return;

            foreach (ServiceEndpointElement endpoint in service.Endpoints)
            {
                if (endpoint.Address != null && endpoint.Address.IsAbsoluteUri)
                    endpoint.Address = new UriBuilder(endpoint.Address) { Port = port }.Uri;
            }
            foreach (BaseAddressElement baseAddress in service.Host.BaseAddresses)
            {
                baseAddress.BaseAddress = new UriBuilder(baseAddress.BaseAddress) { Port = port }.Uri.ToString();
            }
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        private static ServiceElement GetService(Configuration configuration, string serviceName)
        {
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(configuration);
            if (serviceModel == null)
                return null;
            return serviceModel.Services.Services.Cast<ServiceElement>().FirstOrDefault(s => s.Name == serviceName);
        }
    }
}
