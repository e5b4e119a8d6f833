// Stand-in for the central hub, the maker's relay server, which cannot be had here. A console
// program hosting 015's ICentralHub on the net.tcp address given on its command line; it answers
// the members the server's hub client (021 CentralHubData) calls and prints each call with its
// parameters: Register registers, Heartbeat answers true, Unregister is noted, and a change of
// licence key is always refused, as a licence service stand-in refuses. It relays no requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using WelreRel.Common.CentralHub.Entities;
using WelreRel.Common.Contracts.CentralHub;

namespace WelreRel.Stubs.CentralHub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class CentralHub : ICentralHub
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono CentralHub.exe net.tcp://127.0.0.1:12100/CentralHub/");
                return;
            }

            var host = new ServiceHost(typeof(CentralHub));
            host.AddServiceEndpoint(typeof(ICentralHub), new NetTcpBinding(), args[0]);
            host.Open();
            Console.WriteLine("Central hub stand-in at {0}; it runs until it is killed.", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Print(string call, params object[] parameters)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}({2})", DateTime.Now, call, string.Join(", ", parameters.Select(p =>
                p is Dictionary<string, string> d ? "{" + string.Join(", ", d.Select(e => e.Key + "=" + e.Value)) + "}" : p ?? "null")));
            Console.Out.Flush();
        }

        public bool Heartbeat(long ticks)
        {
            Print("Heartbeat", ticks);
            return true;
        }

        public RequestResult Register(string sourceId, string licenseKey, string licenseName, Dictionary<string, string> parameters)
        {
            Print("Register", sourceId, licenseKey, licenseName, parameters);
            return new RequestResult { Registration = RegistrationStatus.Registered, Result = ResultStatus.Success, Value = sourceId };
        }

        public void Unregister(string sourceId, Dictionary<string, string> parameters)
        {
            Print("Unregister", sourceId, parameters);
        }

        public RequestResult RequestChangeOfLicenseKeyForExistingServerId(string requestorIdentity, string newLicenseKey, string existingLicenseName, string existingServerIdentity, Dictionary<string, string> parameters)
        {
            Print("RequestChangeOfLicenseKeyForExistingServerId", requestorIdentity, newLicenseKey, existingLicenseName, existingServerIdentity, parameters);
            return new RequestResult { Registration = RegistrationStatus.LicenseInvalid, Result = ResultStatus.Failure, Message = "The licence service refuses the change of licence key." };
        }

        // The server's hub client does not call these.

        public void SendMessage(string sourceId, string targetId, Dictionary<string, string> parameters, string msg)
        {
            throw new NotSupportedException();
        }

        public RequestResult RequestServerId(string requestorIdentity, string licenseKey, string licenseName, Dictionary<string, string> parameters)
        {
            throw new NotSupportedException();
        }

        public RegistrationStatus GetRegistrationStatus(Dictionary<string, string> parameters)
        {
            throw new NotSupportedException();
        }
    }
}
