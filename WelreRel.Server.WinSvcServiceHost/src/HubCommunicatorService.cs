/*
 * Runs the central hub communicator as a Windows service by creating and disposing the static
 * CentralHubData.Instance. Start asks for 60 extra seconds before building the instance; stop sets
 * ShuttingDown before CloseCommunication so the instance knows it is closing, then clears the
 * static instance so a later start can build a new one.
 */
using System.ServiceProcess;
using WelreRel.Common.Helpers;
using WelreRel.Server.CentralHubServices;

namespace WelreRel.Server.WinSvcServiceHost
{
    public class HubCommunicatorService : ServiceBase
    {
        internal const string LogCategoryHubCommunicatorSvcStartup = "Hub Communicator Service - Startup";
        internal const string LogCategoryHubCommunicatorSvcExecution = "Hub Communicator Service - Execution";
        internal const string LogCategoryHubCommunicatorSvcShutdown = "Hub Communicator Service - Shutdown";

        private const string DefinedServiceName = "WelreRelHubCommunicatorService";

        public HubCommunicatorService()
        {
            ServiceName = DefinedServiceName;
        }

        protected override void OnStart(string[] args)
        {
            ServiceInitiator.RequestAdditionalTime(this, 60000);
            CentralHubData.Instance = new CentralHubData(true);
        }

        protected override void OnStop()
        {
            LogHelper.Logger.LogStatus(LogCategoryHubCommunicatorSvcShutdown, "Service shut down requested");
            if (CentralHubData.Instance != null)
            {
                CentralHubData.Instance.ShuttingDown = true;
                CentralHubData.Instance.CloseCommunication();
                CentralHubData.Instance = null;
            }
            LogHelper.Logger.LogStatus(LogCategoryHubCommunicatorSvcShutdown, "Service shut down gracefully");
        }
    }
}
