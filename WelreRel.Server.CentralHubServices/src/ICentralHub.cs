/*
 * Connects this server to a central hub over a WCF duplex channel, and answers GET requests that
 * the hub relays back through the callback contract. CentralHubClient sends each hub operation
 * straight to the generated channel and returns its result unchanged. CentralHubCallback checks
 * the relayed Basic authentication header, then maps the original URL onto an IRESTService
 * operation through its URI templates. The static Service field is the object those calls run on,
 * and every callback instance shares it, so it must be set before the hub relays any request.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using WelreRel.Common.CentralHub.Entities;
using WelreRel.Common.Contracts.CentralHub;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Reflection;
using WelreRel.Server.BusinessAccess.Security;

namespace WelreRel.Server.CentralHubServices
{
    public sealed class CentralHubCallback : ICentralHubCallback
    {
        /// <summary>
        /// Static, so one REST implementation serves every callback instance WCF creates.
        /// </summary>
        public static IRESTService Service;

        public byte[] GetRequestReceived(string originIp, string authHeaderValue, Dictionary<string, string> parameters, string originalUrl, string adaptedUrl)
        {
            if (!AuthenticationValidator.ValidateByBasicAuthenticationHeaderValue(authHeaderValue))
            {
                // A failed credential check returns a zero-length response instead of throwing, so
                // the hub gets an empty body back rather than a fault.
                return new byte[0];
            }

            // Dispatch uses originalUrl, not adaptedUrl, and matches it against the templates
            // declared on IRESTService.
            return UriTemplateInvoker.InvokeRESTCallByUriTemplate(originalUrl, typeof(IRESTService), Service);
        }

        public byte[] PostRequestReceived(string originIp, string authHeaderValue, Dictionary<string, string> parameters, string originalUrl, string adaptedUrl, byte[] postData)
        {
            // Relayed POST requests always end in NotSupportedException.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The InstanceContext given to each constructor wraps the callback object that the hub's
    /// relayed requests reach.
    /// </summary>
    public sealed class CentralHubClient : DuplexClientBase<ICentralHub>
    {
        #region Constructors

        public CentralHubClient(InstanceContext callbackInstance)
            : base(callbackInstance)
        {

        }

        public CentralHubClient(InstanceContext callbackInstance, string endpointConfigurationName)
            : base(callbackInstance, endpointConfigurationName)
        {

        }

        public CentralHubClient(InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress)
            : base(callbackInstance, endpointConfigurationName, remoteAddress)
        {

        }

        public CentralHubClient(InstanceContext callbackInstance, string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public CentralHubClient(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
        }

        #endregion Constructors

        #region Operations

        public RequestResult Register(string serverIdentity, string licenseKey, string licenseName, Dictionary<string, string> parameters)
        {
            return Channel.Register(serverIdentity, licenseKey, licenseName, parameters);
        }

        public void Unregister(string sourceId, Dictionary<string, string> parameters)
        {
            Channel.Unregister(sourceId, parameters);
        }

        /// <summary>
        /// Returns whatever the hub replies for the given tick count.
        /// </summary>
        public bool Heartbeat(long ticks)
        {
            return Channel.Heartbeat(ticks);
        }

        public RequestResult RequestServerId(string requestorIdentity, string licenseKey, string licenseName, Dictionary<string, string> parameters)
        {
            return Channel.RequestServerId(requestorIdentity, licenseKey, licenseName, parameters);
        }

        public RegistrationStatus GetRegistrationStatus(Dictionary<string, string> parameters)
        {
            return Channel.GetRegistrationStatus(parameters);
        }

        public RequestResult RequestChangeOfLicenseKeyForExistingServerId(string requestorIdentity, string newLicenseKey, string existingLicenseName,
            string existingServerIdentity, Dictionary<string, string> parameters)
        {
            return Channel.RequestChangeOfLicenseKeyForExistingServerId(requestorIdentity, newLicenseKey, existingLicenseName,
                existingServerIdentity, parameters);
        }

        #endregion Operations
    }
}
