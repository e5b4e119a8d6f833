/*
 * Installs the five host services to run as LocalSystem with automatic start, chained by start
 * dependencies. On install, the Install override first runs InstallUtil -u on an existing service
 * executable, rejects an install that has the framework service but no data collector service, and
 * backs up the database and config. It then calls base.Install, which runs OnBeforeInstall (the
 * same check again, then it stops two services) and registers the services. At commit,
 * OnCommitting can start all services and adds an HTTPFilter dependency to the framework service.
 * The uninstall, backup, registry and event log steps swallow their own errors, while the version
 * check throws InstallException and aborts.
 */
using WelreRel.Server.WinSvcServiceHost;

namespace WelreRel.Server.WinSvcServiceHost
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Configuration.Install;
    using System.ServiceProcess;
    using WelreRel.Common.Helpers;
    using WelreRel.Common.Server;
    using Microsoft.Win32;

    /// <summary>
    /// RunInstaller(true) lets InstallUtil and setup custom actions find this installer when they
    /// reflect over the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class WelreRelServiceInstaller : Installer
    {
        private const string ServiceNameFrameworkService = "WelreRelFrameworkService";

        private const string ServiceNameInvocationService = "WelreRelInvocationService";

        private const string ServiceNameDatacollectorService = "WelreRelDataCollectorService";

        private const string ServiceNameRESTService = "WelreRelRESTService";

        private const string ServiceNameHubcommunicatorService = "WelreRelHubCommunicatorService";

        /// <summary>
        /// This service is never installed by this class; it is only started, first, when
        /// STARTSERVICES is 1 at commit.
        /// </summary>
        private const string ServiceNameTelldusService = "TelldusService";

        /// <summary>
        /// The source is created under the System log on the first write if it does not exist yet.
        /// </summary>
        private const string EventLogSource = "WelreRel Installation";

        private readonly ServiceProcessInstaller _process;

        private readonly ServiceInstaller _frameworkService;

        private readonly ServiceInstaller _invocationService;

        private readonly ServiceInstaller _collectorService;

        private readonly ServiceInstaller _restService;

        private readonly ServiceInstaller _hubService;

        public WelreRelServiceInstaller()
        {
            // Instantiate installer for process and services.
            _process = new ServiceProcessInstaller();
            // There is one process installer, so this account applies to all five services.
            _process.Account = ServiceAccount.LocalSystem;

            _frameworkService = new ServiceInstaller();
            _frameworkService.ServiceName = ServiceNameFrameworkService;
            _frameworkService.DisplayName = "WelreRel Framework Service";
            _frameworkService.Description = "Enables access to the WelreRel framework that provides access to devices and scheduling services as well as storage of settings for WelreRel client applications. If this service is disabled, WelreRel clients will not be able to access this machine and may therefore not initialize.";
            _frameworkService.StartType = ServiceStartMode.Automatic;

            _invocationService = new ServiceInstaller();
            _invocationService.ServiceName = ServiceNameInvocationService;
            _invocationService.DisplayName = "WelreRel Invocation Service";
            _invocationService.Description = "Sends requests to devices through the TellStick hardware installed on this machine. If this service is disabled, no scheduled TellStick events will be executed and other WelreRel services may fail to start.";
            _invocationService.StartType = ServiceStartMode.Automatic;

            _collectorService = new ServiceInstaller();
            _collectorService.ServiceName = ServiceNameDatacollectorService;
            _collectorService.DisplayName = "WelreRel Data Collector Service";
            _collectorService.Description = "Collects data from external sources and publishs the collected data in the WelreRel database. If this service is disabled, WelreRel will not be able to access data provided by external sources (for example weather data).";
            _collectorService.StartType = ServiceStartMode.Automatic;

            _restService = new ServiceInstaller();
            _restService.ServiceName = ServiceNameRESTService;
            _restService.DisplayName = "WelreRel REST Service";
            _restService.Description = "Supplies a simple RESTful interface to WelreRel services. If this service is disabled, clients using REST (such as the Android client) will not be able to connect.";
            _restService.StartType = ServiceStartMode.Automatic;

            _hubService = new ServiceInstaller();
            _hubService.ServiceName = ServiceNameHubcommunicatorService;
            _hubService.DisplayName = "WelreRel Hub Communicator Service";
            _hubService.Description = "Communicates with WelreRel's central hub enabling easy access for REST clients by connecting this server to a central hub or gateway. If this service is disabled, REST clients that are using Switch Kings central hub won't be able to connect to this server.";
            _hubService.StartType = ServiceStartMode.Automatic;

            // Resulting chain: Invocation and DataCollector need Framework, REST needs Invocation,
            // and Hub needs REST. The service control manager therefore starts dependencies first,
            // and stopping Framework also stops everything that depends on it.
            _invocationService.ServicesDependedOn = new string[] { _frameworkService.ServiceName };
            _collectorService.ServicesDependedOn = new string[] { _frameworkService.ServiceName };
            _restService.ServicesDependedOn = new string[] { _invocationService.ServiceName };
            _hubService.ServicesDependedOn = new string[] { _restService.ServiceName };

            // Child installers run in the order added, so the process installer comes before the
            // services it hosts.
            this.Installers.Add(_process);
            this.Installers.Add(_frameworkService);
            this.Installers.Add(_invocationService);
            this.Installers.Add(_collectorService);
            this.Installers.Add(_restService);
            this.Installers.Add(_hubService);
        }

        /// <summary>
        /// Any failure is swallowed, for example lacking the rights to create the event source, so
        /// writing to the log never fails the install.
        /// </summary>
        public void WriteToEventLog(EventLogEntryType type, string msg)
        {
            try
            {
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, "System");
                EventLog.WriteEntry(EventLogSource, msg, type);
            }
            catch
            {
                /* Ignored */
            }
        }

        /// <summary>
        /// Looks for the service executable next to the assembly being installed and, if it exists,
        /// unregisters its services with InstallUtil -u before they are registered again.
        /// </summary>
        private void UninstallExisting()
        {
            Process process = new Process();
            try
            {
                // "assemblypath" is the full path of the assembly being installed, taken from the
                // install context; the backup paths in Install are built from it the same way.
                string strAssemblyPath = Context.Parameters["assemblypath"];
                string directory = Path.GetDirectoryName(strAssemblyPath);
                // For example, an assemblypath of dir\Host.dll gives dir\WelreRel Service
                // Host.exe; the executable name is fixed.
                string serviceExe = string.Concat(directory, Path.DirectorySeparatorChar, "WelreRel Service Host.exe");
                if (File.Exists(serviceExe))
                {
                    // The %Windir% variable is not expanded by ProcessStartInfo itself, so it is
                    // expanded here first; any failure is swallowed below.
                    ProcessStartInfo startInfo = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(@"%Windir%\Microsoft.NET\Framework\v2.0.50727\InstallUtil.exe"), "-u \"" + serviceExe + "\"")
                    {
                        UseShellExecute = true,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                    // Waiting for exit ensures the old services are removed before base.Install
                    // registers them again.
                    process.WaitForExit();
                }
            }
            catch
            {
                /* Ignored */
            }
        }

        public override void Install(IDictionary savedState)
        {
            UninstallExisting();

            // This check runs after the uninstall attempt, and OnBeforeInstall repeats it inside
            // base.Install. Both ServiceExists properties let enumeration errors propagate here.
            if(FrameworkServiceExists && !DataCollectorServiceExists)
            {
                throw new InstallException("The version of WelreRel that you have installed does not support automatic upgrading. Please uninstall the currently installed version (no data should be lost) and run this installation again.");
            }

            /* Perform backup of DB and config-file */
            try
            {
                string strAssemblyPath = Context.Parameters["assemblypath"];
                // The paths use hard-coded backslashes, so the database is expected at
                // Db\welreRel.server.db3 below the install directory.
                string strDBLocation = string.Concat(Path.GetDirectoryName(strAssemblyPath), Path.DirectorySeparatorChar, "Db\\welreRel.server.db3");
                // Timestamped names, for example 20240101120000_welreRel.server.db3, keep earlier
                // backups; DateTime.Now is read twice, so the DB and config stamps can differ by a
                // second.
                string strDBCopyLocation = Path.GetDirectoryName(strAssemblyPath) + Path.DirectorySeparatorChar + "Backup\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_welreRel.server.db3";
                string strConfigLocation = string.Concat(Path.GetDirectoryName(strAssemblyPath), Path.DirectorySeparatorChar, "WelreRel Service Host.exe.config");
                string strConfigCopyLocation = Path.GetDirectoryName(strAssemblyPath) + Path.DirectorySeparatorChar + "Backup\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_WelreRel Service Host.exe.config";

                if (!Directory.Exists(string.Concat(Path.GetDirectoryName(strAssemblyPath), Path.DirectorySeparatorChar, "Backup")))
                {
                    Directory.CreateDirectory(string.Concat(Path.GetDirectoryName(strAssemblyPath), Path.DirectorySeparatorChar, "Backup"));
                }
                // A copy is made only when no backup with the same timestamp exists, so a repeat
                // run in the same second keeps the first backup instead of making File.Copy throw.
                if (File.Exists(strDBLocation) && !File.Exists(strDBCopyLocation))
                {
                    File.Copy(strDBLocation, strDBCopyLocation);
                }
                if (File.Exists(strConfigLocation) && !File.Exists(strConfigCopyLocation))
                {
                    File.Copy(strConfigLocation, strConfigCopyLocation);
                }
            }
            catch
            {
                /* Ignored */
            }
            
            // base.Install raises OnBeforeInstall, then runs the child installers, which register
            // the services.
            base.Install(savedState);
        }

        protected override void OnCommitting(IDictionary savedState)
        {
            // Services are started before the HTTPFilter dependency is written. The new dependency
            // therefore applies to later starts of the framework service, not to this one.
            base.OnCommitting(savedState);

            // attempt to register dependency to service that currently 
            // exists on the computer
            HandleStartServiceRequest();
            HandleRegistrationOfDependencies();
        }

        private void HandleRegistrationOfDependencies()
        {
            try
            {
                // The dependency is only added when an HTTPFilter service exists on this machine.
                if (HttpFilterServiceExists)
                    RegisterHttpFilterServiceDependencyIfNotExists();
            }
            catch
            {
                /* Ignored */
            }
        }

        /// <summary>
        /// Returns defaultValue when the key is missing, empty, or cannot be read; for example, no
        /// STARTSERVICES parameter gives "0".
        /// </summary>
        private string GetParamValue(string key, string defaultValue)
        {
            try
            {
                return string.IsNullOrEmpty(Context.Parameters[key]) ? defaultValue : Context.Parameters[key];
            }
            catch
            {
                return defaultValue;
            }
        }

        private void HandleStartServiceRequest()
        {
            string activeServiceName = "No name";
            bool failedToStartService = false;
            try
            {
                string strStartService = GetParamValue("STARTSERVICES", "0");
                WriteToEventLog(EventLogEntryType.Information, string.Format("Start Services value is {0}.", strStartService));
                // Only the exact string "1" starts services; values such as "true" or " 1" fall
                // through to the else branch.
                if (strStartService.Equals("1"))
                {
                    // The order starts the non-host service first and each service after the ones
                    // it depends on. Each start has its own try, so one failure does not stop the
                    // later attempts.
                    string[] serviceNames = new string[] { ServiceNameTelldusService, ServiceNameFrameworkService, ServiceNameInvocationService, ServiceNameDatacollectorService, ServiceNameRESTService, ServiceNameHubcommunicatorService };
                    for (int i = 0;i < serviceNames.Length; i++)
                    {
                        try
                        {
                            // Set before the call so that the catch and the warning name the
                            // service that failed.
                            activeServiceName = serviceNames[i];
                            StartService(activeServiceName);
                        }
                        catch(Exception e)
                        {
                            WriteToEventLog(EventLogEntryType.Warning, string.Format("Failed to start service {0}. Error: {1}", activeServiceName, e));
                            failedToStartService = true;
                        }
                    }
                    // A service that was already running counts as success, because StartService
                    // silently skips anything not in the Stopped state.
                    if(!failedToStartService)
                    {
                        WriteToEventLog(EventLogEntryType.Information, "All services started.");
                    }
                }
                else
                {
                    WriteToEventLog(EventLogEntryType.Information, "No request for start of services.");
                }
            }
            catch (Exception e)
            {
                WriteToEventLog(EventLogEntryType.Warning, string.Format("Failed to identify start service request. Error: {0}", e));
            }
        }

        private void StartService(string serviceName)
        {
            using(ServiceController sc = new ServiceController(serviceName, Environment.MachineName))
            {
                // Services in Running or any pending state are left alone. Start returns without
                // waiting for the service to reach Running.
                if (sc.Status == ServiceControllerStatus.Stopped)
                    sc.Start();
            }
        }

        private void StopService(string serviceName)
        {
            using (ServiceController sc = new ServiceController(serviceName, Environment.MachineName))
            {
                // There is no status check, so stopping a service that is not running throws. The
                // callers in OnBeforeInstall catch this and log it as a warning. Stop also stops
                // dependent services first and does not wait for Stopped.
                sc.Stop();
            }
        }

        private void RegisterHttpFilterServiceDependencyIfNotExists()
        {
            try
            {
                // DependOnService under this HKLM path is the value the service control manager
                // reads for start dependencies.
                string registryPath = @"System\CurrentControlSet\Services\" + ServiceNameFrameworkService;
                var regKey = Registry.LocalMachine.OpenSubKey(registryPath, true);
                var dependsOnService = regKey.GetValue("DependOnService", null) as string[];
                // The value is written only when no dependency is set or its first entry is empty;
                // any existing dependency list is kept unchanged. A missing key makes regKey null,
                // and the resulting exception is swallowed below.
                if(dependsOnService == null || dependsOnService.Length == 0 || dependsOnService[0] == null || dependsOnService[0].Length == 0)
                {
                    // MultiString stores the list as REG_MULTI_SZ, the value type the service
                    // control manager expects for DependOnService.
                    regKey.SetValue("DependOnService", new string[]{"HTTPFilter"}, RegistryValueKind.MultiString);
                    regKey.Close();
                }
            }
            catch
            {
                /* Ignored */
            }
        }

        /// <summary>
        /// Any failure to enumerate services reads as "not installed". The string comparison is
        /// ordinal and case-sensitive, so a name that differs only in case is not found.
        /// </summary>
        private bool ServiceExists(string svcName)
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                var service = scServices.FirstOrDefault(s => svcName.Equals(s.ServiceName));
                return service != null;
            }
            catch
            {
                return false;
            }
        }

        private bool HttpFilterServiceExists
        {
            get { return ServiceExists("HTTPFilter"); }
        }

        public bool DataCollectorServiceExists
        {
            // Unlike ServiceExists, these two properties let enumeration errors propagate, which
            // aborts Install or OnBeforeInstall.
            get { return ServiceController.GetServices(Environment.MachineName).Select(sc => sc).FirstOrDefault(sc => ServiceNameDatacollectorService.Equals(sc.ServiceName)) != null; }
        }

        public bool FrameworkServiceExists
        {
            get { return ServiceController.GetServices(Environment.MachineName).Select(sc => sc).FirstOrDefault(sc => ServiceNameFrameworkService.Equals(sc.ServiceName)) != null; }
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // Rejects an install where the framework service exists without the data collector
            // service, before base.OnBeforeInstall runs.
            if (FrameworkServiceExists && !DataCollectorServiceExists)
            {
                throw new InstallException("The version of WelreRel that you have installed does not support automatic upgrading. Please uninstall the currently installed version (no data should be lost) and run this installation again.");
            }

            base.OnBeforeInstall(savedState);

            // stop any active service
            try
            {
                // Stopping Framework also stops its dependents along the chain. Each stop has its
                // own try, so a failure to stop Framework still lets the Invocation stop run.
                if (ServiceExists(ServiceNameFrameworkService))
                    StopService(ServiceNameFrameworkService);
            }
            catch (Exception e)
            {
                WriteToEventLog(EventLogEntryType.Warning, string.Format("Failed to stop service {0}. Error: {1}", ServiceNameFrameworkService, e));
            }
            try
            {
                if (ServiceExists(ServiceNameInvocationService))
                    StopService(ServiceNameInvocationService);
            }
            catch (Exception e)
            {
                WriteToEventLog(EventLogEntryType.Warning, string.Format("Failed to stop service {0}. Error: {1}", ServiceNameInvocationService, e));
            }
        }
    }
}
