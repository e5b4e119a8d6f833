/*
 * Callbacks the hub invokes on a connected client, passing a GET or POST request's origin, auth
 * header, parameters and URLs, and getting raw response bytes back.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace WelreRel.Common.Contracts.CentralHub
{
    public interface ICentralHubCallback
    {
        [OperationContract]
        byte[] GetRequestReceived(string originIp, string authHeaderValue, Dictionary<string, string> parameters, string originalUrl, string adaptedUrl);

        [OperationContract]
        byte[] PostRequestReceived(string originIp, string authHeaderValue, Dictionary<string, string> parameters, string originalUrl, string adaptedUrl, byte[] postData);
    }
}
