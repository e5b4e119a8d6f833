/*
 * Hosts the WCF Framework service (FrameworkData) as a Windows service. On start it optionally
 * waits for a configured delay, makes sure the service registry entry depends on an installed
 * HTTPFilter service, and opens a ServiceHost; on stop it closes that host. The constructor also
 * fixes the thread culture, records the server start time and logs any unhandled exception in the
 * app domain as critical.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.WCFServices;

namespace WelreRel.Server.WinSvcServiceHost
{
    public class FrameworkService : ServiceBase
    {
        public ServiceHost ServiceHost;

        private const string LogCategoryFrameworkSvcStartup = "Framework Service - Startup";
        private const string LogCategoryFrameworkSvcShutdown = "Framework Service - Shutdown";

        public FrameworkService()
        {
            ServiceName = "WelreRelFrameworkService";

            // Use web server culture
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");

            // Written once per constructed service object; other code reads
            // StaticStore.ServerStarted as the start time.
            StaticStore.ServerStarted = DateTime.Now;			
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

		/// <summary>
		/// Only logs; the handler does nothing to keep the process running.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
			var ex = (Exception)e.ExceptionObject;			
			LogHelper.Logger.LogCritical("UnhandledExceptionController_Framework", string.Format("Exception: {0}", LogHelper.BuildExceptionString(ex)));
        }

        /// <summary>
        /// Reads "waitTimeBeforeOpeningServiceHostsMs" from the service-layer config section:
        /// "5000" gives 5000, while a missing section, a missing or non-numeric value, or any
        /// exception gives 0 (no wait).
        /// </summary>
        private int SleepTimeBeforeOpeningHosts
        {
            get
            {
                try
                {
                    var section = ConfigHelper.GetSection("welreRel.server/welreRel.server.serviceLayer");
                    int sleepTimeMs = 0;
                    if (section != null)
                    {
                        var sleepTimeMsString = section.GetValue("waitTimeBeforeOpeningServiceHostsMs");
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
            // On Linux the service control is asked for 10 extra minutes (600000 ms) so upgrade
            // work during startup does not count as a failed start.
            if (PlatformHelper.GetPlatform() == Common.OSPlatform.Linux)
            {
                // add time for upgrade if we are running on linux
                ServiceInitiator.RequestAdditionalTime(this, 600000);
            }

            // A host left over from an earlier start in the same process is closed before a new
            // one is built.
            if (ServiceHost != null)
                ServiceHost.Close();

            // sleep from app.config if specified
            if (SleepTimeBeforeOpeningHosts > 0)
                Thread.Sleep(SleepTimeBeforeOpeningHosts);

            ServiceHost = new ServiceHost(typeof(FrameworkData));

            // Runs before the host is opened.
            ServiceInitiator.PrepareStart(LogCategoryFrameworkSvcStartup);

            try
            {
                // The dependency is only written when HTTPFilter is installed, so the service
                // control manager does not refuse to start this service over a missing dependency.
                if (HttpFilterServiceExists)
                {
                    RegisterHttpFilterServiceDependencyIfNotExists();
                    
                }
                LogHelper.Logger.LogStatus(LogCategoryFrameworkSvcStartup, string.Format("Opening service channel for Framework."));
                ServiceHost.Open();
                LogHelper.Logger.LogStatus(LogCategoryFrameworkSvcStartup, string.Format("Service channel for Framework opened."));
            }
            catch (Exception x)
            {
                LogHelper.Logger.LogError(LogCategoryFrameworkSvcStartup, LogHelper.BuildExceptionString(x));
                ServiceHost.Abort();
                ServiceHost = null;
                throw;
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
                    LogHelper.Logger.LogError(LogCategoryFrameworkSvcStartup, LogHelper.BuildExceptionString(x));
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes DependOnService = ["HTTPFilter"] only when no dependency is set (null, empty, or
        /// an empty first entry), so existing dependencies are kept; the service control manager
        /// then starts HTTPFilter before this service. A missing key is raised as an exception and,
        /// like every other error here, only logged.
        /// </summary>
        private void RegisterHttpFilterServiceDependencyIfNotExists()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\WelreRelFrameworkService", true);
                if (key == null)
                    throw new NullReferenceException("Registry key for Framework Service is null");

                string[] dependsOnService = key.GetValue("DependOnService", null) as string[];                

                if (dependsOnService == null || dependsOnService.Length == 0 || dependsOnService[0] == null || dependsOnService[0].Length == 0)
                {
                    key.SetValue("DependOnService", new[] { "HTTPFilter" }, RegistryValueKind.MultiString);
                    LogHelper.Logger.LogStatus(LogCategoryFrameworkSvcStartup, string.Format("Dependency registered."));
                    key.Close();
                }
            }
            catch (Exception x)
            {
                LogHelper.Logger.LogError(LogCategoryFrameworkSvcStartup, LogHelper.BuildExceptionString(x));
            }
        }

        /// <summary>
        /// Closing before clearing the field lets a later OnStart in the same process open a new
        /// host.
        /// </summary>
        protected override void OnStop()
        {
            LogHelper.Logger.LogStatus(LogCategoryFrameworkSvcShutdown, "Service shut down requested");
            if (ServiceHost != null)
            {
                ServiceHost.Close();
                ServiceHost = null;
            }
            LogHelper.Logger.LogStatus(LogCategoryFrameworkSvcShutdown, "Service shut down gracefully");
        }
    }
}
