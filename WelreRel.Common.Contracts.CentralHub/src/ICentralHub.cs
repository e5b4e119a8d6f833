/*
 * Duplex WCF service contract for a central hub: clients open a session, register a source id with
 * license details, stay alive through Heartbeat and send messages to other ids, while the hub
 * calls back through ICentralHubCallback.
 */
using System.Collections.Generic;
using System.ServiceModel;
using WelreRel.Common.CentralHub.Entities;

namespace WelreRel.Common.Contracts.CentralHub
{
    /// <summary>
    /// SessionMode.Required makes WCF refuse bindings without sessions, and CallbackContract
    /// requires the client to supply an ICentralHubCallback implementation, so only a
    /// duplex-capable binding works.
    /// </summary>
    [ServiceContract(Name = "CentralHubService", Namespace = "http://WelreRel.CentralHub.WCFServices/2011/02/CentralHubService", SessionMode = SessionMode.Required, CallbackContract = typeof(ICentralHubCallback))]
    public interface ICentralHub
    {
        [OperationContract]
        bool Heartbeat(long ticks);

        [OperationContract]
        RequestResult Register(string sourceId, string licenseKey, string licenseName, Dictionary<string, string> parameters);

        [OperationContract]
        void Unregister(string sourceId, Dictionary<string, string> parameters);

        [OperationContract]
        void SendMessage(string sourceId, string targetId, Dictionary<string, string> parameters, string msg);

        [OperationContract]
        RequestResult RequestServerId(string requestorIdentity, string licenseKey, string licenseName, Dictionary<string, string> parameters);

        [OperationContract]
        RegistrationStatus GetRegistrationStatus(Dictionary<string, string> parameters);

        [OperationContract]
        RequestResult RequestChangeOfLicenseKeyForExistingServerId(string requestorIdentity, string newLicenseKey, string existingLicenseName, string existingServerIdentity, Dictionary<string, string> parameters);
    }
}
