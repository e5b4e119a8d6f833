/*
 * Hosts the REST endpoints (RESTData) as a Windows service with a WCF WebServiceHost. Start asks
 * for 60 extra seconds, waits for an optional configured delay, compares the "RESTServicePort"
 * system setting with the endpoint port from the configuration file, runs RESTData's type
 * initialiser, makes the registry entry depend on HTTPFilter when that service is installed and
 * opens the host; stop closes it. A failed open aborts the host and rethrows so the start fails.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Utils;
using WelreRel.Server.RESTServices;

namespace WelreRel.Server.WinSvcServiceHost
{
    public class RESTService : ServiceBase
    {
        private WebServiceHost _sh;

        private const string LogCategoryRESTSvcStartup = "REST Service - Startup";
        private const string LogCategoryRESTSvcShutdown = "REST Service - Shutdown";

        public RESTService()
        {
            ServiceName = "WelreRelRESTService";

            // Use web server culture
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");
        }

        /// <summary>
        /// Reads the same "waitTimeBeforeOpeningServiceHostsMs" setting through
        /// ConfigurationManager as a NameValueCollection; a missing or non-numeric value, or any
        /// exception, gives 0.
        /// </summary>
        private int SleepTimeBeforeOpeningHosts
        {
            get
            {
                try
                {
                    var section = ConfigurationManager.GetSection("welreRel.server/welreRel.server.serviceLayer") as NameValueCollection;
                    int sleepTimeMs = 0;
                    if (section != null)
                    {
                        var sleepTimeMsString = section["waitTimeBeforeOpeningServiceHostsMs"];
                        bool sleepTimeMsDefined = false;
                        if (sleepTimeMsString != null)
                            sleepTimeMsDefined = int.TryParse(sleepTimeMsString,
                                                              out sleepTimeMs);
                        if (sleepTimeMsString == null || !sleepTimeMsDefined)
                        {
                            // use default - do not wait at start
                            sleepTimeMs = 0;
                        }
                    }
                    return sleepTimeMs;

                }
                catch
                {
                    return 0;
                }
            }
        }


        protected override void OnStart(string[] args)
        {
            // Requested before the optional delay and the port check so they count toward the
            // extended start time.
            ServiceInitiator.RequestAdditionalTime(this, 60000);
            if (_sh != null)
                _sh.Close();
            // The property reads the configuration again on each access.
            if (SleepTimeBeforeOpeningHosts > 0)
                Thread.Sleep(SleepTimeBeforeOpeningHosts);
            VerifyServicePort();

            _sh = new WebServiceHost(typeof(RESTData));
            // RESTData's type initialiser registers the service for loopback data sources and hub
            // relays, which may come before the first REST request.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(RESTData).TypeHandle);

            try
            {
                var httpFilterServiceExists = HttpFilterServiceExists;
                if (httpFilterServiceExists)
                {
                    RegisterHttpFilterServiceDependencyIfNotExists();                    

                }
                LogHelper.Logger.LogStatus(LogCategoryRESTSvcStartup, string.Format("Opening service channel for REST."));
                _sh.Open();
                LogHelper.Logger.LogStatus(LogCategoryRESTSvcStartup, string.Format("Service channel for REST opened."));
            }
            catch (Exception x)
            {
                LogHelper.Logger.LogError(LogCategoryRESTSvcStartup, LogHelper.BuildExceptionString(x));
                _sh.Abort();
                _sh = null;
                throw;
            }
        }

        

        /// <summary>
        /// The configuration file's endpoint port wins: with a setting of 8080 and a configured
        /// port of 8090, the setting object's Value is replaced with 8090. A missing setting, a
        /// value that is not an integer or a failed port lookup are logged as warnings and the
        /// configured port is used unchanged.
        /// </summary>
        private void VerifyServicePort()
        {

            var port = BusinessInstances.SystemSetting.GetSystemSettingByName("RESTServicePort");
            if (port == null)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - System Settings", "Could not find setting for REST Service Port. Using configuration file settings.");
                return;
            }

            try
            {
                var portAsString = port.Value.ToString();
                var portValue = int.Parse(portAsString);

                var configuredPort = ConfigurationUtils.GetEndpointPort("WelreRel.Server.RESTServices.RESTData");
                if (configuredPort != portValue)
                {
                    port.Value = configuredPort;
                }

            }
            catch (Exception x)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - System Settings", string.Format("Failed to get port value for REST Service Port from system setting. Error: {0}", LogHelper.BuildExceptionString(x)));
            }
        }

        /// <summary>
        /// Any error while listing services counts as "not installed" and is logged rather than
        /// stopping startup.
        /// </summary>
        private bool HttpFilterServiceExists
        {

            get
            {
                try
                {
                    var ss = ServiceController.GetServices();
                    var service = ss.FirstOrDefault(s => s.ServiceName == "HTTPFilter");

                    if (service != null)
                        return true;
                    

                    return false;
                }
                catch (Exception x)
                {
                    LogHelper.Logger.LogError(LogCategoryRESTSvcStartup, LogHelper.BuildExceptionString(x));
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes DependOnService = ["HTTPFilter"] only when no dependency is set (null, empty, or
        /// an empty first entry), so existing entries are kept. Any error, including a missing
        /// registry key, is only logged and the host is still opened.
        /// </summary>
        private void RegisterHttpFilterServiceDependencyIfNotExists()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\WelreRelRESTService", true);
                string[] dependsOnService = key.GetValue("DependOnService", null) as string[];                

                if (dependsOnService == null || dependsOnService.Length == 0 || dependsOnService[0] == null || dependsOnService[0].Length == 0)
                {
                    key.SetValue("DependOnService", new[] { "HTTPFilter" }, RegistryValueKind.MultiString);
                    LogHelper.Logger.LogStatus(LogCategoryRESTSvcStartup, string.Format("Dependency registered."));
                    key.Close();
                }
            }
            catch (Exception x)
            {
                LogHelper.Logger.LogError(LogCategoryRESTSvcStartup, LogHelper.BuildExceptionString(x));
            }
        }

        /// <summary>
        /// Clearing the field after closing lets a later OnStart open a new host.
        /// </summary>
        protected override void OnStop()
        {
            LogHelper.Logger.LogStatus(LogCategoryRESTSvcShutdown, "Service shut down requested");
            if (_sh != null)
            {
                _sh.Close();
                _sh = null;
            }
            LogHelper.Logger.LogStatus(LogCategoryRESTSvcShutdown, "Service shut down gracefully");
        }
    }
}
