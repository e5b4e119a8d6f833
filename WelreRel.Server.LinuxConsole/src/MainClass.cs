using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WelreRel.Server.WCFServices;
using WelreRel.Common.Contracts;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using System.Threading;
using WelreRel.Common.Enums;
using System.Globalization;
using System.Timers;
using WelreRel.Server.WinSvcServiceHost;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Security;
using System.IdentityModel.Selectors;
using WelreRel.Server.RESTServices;
using WelreRel.Common.Contracts.REST;
using System.Text;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Common;

namespace WelreRel.Server.LinuxConsole
{
    class MainClass
    {
        const string MODE__TERMINAL = "terminal";
        const string MODE__DAEMON = "daemon";
        const string MODE__INVALID = "invalid";

        const string FRAMEWORK_ADDRESS = "127.0.0.1";
        const string REST_ADDRESS = "127.0.0.1";

        const string LOG_CATEGORY__INVOCATION_SVC_STARTUP = "Invocation Service - Startup";
        const string LOG_CATEGORY__INVOCATION_SVC_EXECUTION = "Invocation Service - Execution";
        const string LOG_CATEGORY__INVOCATION_SVC_SHUTDOWN = "Invocation Service - Shutdown";

        const string LogCategoryCollectorSvcShutdown = "Collector Service - Shutdown";

        /// <summary>
        /// Thread running InvocationService.ProcessDeviceEvents; null until StartInvokerThread runs
        /// and null again after StopInvokerThread.
        /// </summary>
        static System.Threading.Thread invoker = null;

        /// <summary>
        /// Thread running CollectorActor; it finishes as soon as the collector timer has been
        /// started.
        /// </summary>
        static System.Threading.Thread collector = null;
        /// <summary>
        /// Created on the first StartCollectorTimer call and reused by later calls while the field
        /// is non-null; StopCollectorTimer closes it.
        /// </summary>
        static System.Timers.Timer collectorTimer;
        /// <summary>
        /// Replaced by a new instance on every StartCollectorTimer call and set to null by
        /// StopCollectorTimer.
        /// </summary>
        static DataCollectorService.DataCollectorServiceImplementation serviceImplementation = null;

        static void StartInvokerThread()
        {
            // A live invoker is aborted before being replaced, so this field tracks at most one
            // invoker thread; a thread that has already finished is simply replaced.
            if ((invoker != null) && (invoker.IsAlive))
            {
                invoker.Abort();
            }

            invoker = new Thread(InvocationService.ProcessDeviceEvents);
            invoker.Name = "Invoker";
            // With BelowNormal priority the scheduler favours normal-priority threads over this
            // one.
            invoker.Priority = ThreadPriority.BelowNormal;
            invoker.Start();
        }

        static void StopInvokerThread()
        {
            // Does nothing when no invoker was started; otherwise it aborts the thread and clears
            // the field so the next start creates a fresh one.
            if (invoker != null)
            {
                invoker.Abort();
                invoker = null;
            }
        }

        static void StartCollectorTimer()
        {
            serviceImplementation = new DataCollectorService.DataCollectorServiceImplementation();

            // The timer is built only once, bound to the implementation created on that first
            // call.
            if (collectorTimer == null)
            {
                collectorTimer = DataCollectorService.CreateCollectorTimer(serviceImplementation);
            }

            // Stopping an enabled timer before Start restarts its interval countdown instead of
            // leaving it mid-interval.
            if (collectorTimer.Enabled)
            {
                collectorTimer.Stop();
            }

            collectorTimer.Start();
        }

        static void StopCollectorTimer()
        {
            LogHelper.Logger.LogStatus(LogCategoryCollectorSvcShutdown, "Service shut down requested");

            if (collectorTimer == null)
            {
                // The service is not running
                return;
            }

            // Shut service down
            collectorTimer.Close();
            // Drops the implementation reference; the next StartCollectorTimer creates a new one.
            serviceImplementation = null;
        }

        static void StartCollectorThread()
        {
            // Same replace-or-create pattern as StartInvokerThread, applied to the collector
            // thread.
            if ((collector != null) && (collector.IsAlive))
            {
                collector.Abort();
            }

            collector = new Thread(CollectorActor);
            collector.Name = "Collector";
            collector.Priority = ThreadPriority.BelowNormal;
            collector.Start();
        }

        static void StopCollectorThread()
        {
            if (collector != null)
            {
                collector.Abort();
                collector = null;
            }
        }

        public static void CollectorActor()
        {
            // Both formatting and UI culture are set to sv-SE for code running on this thread,
            // including the timer setup below.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("sv-se");

            // Once the timer is started this method returns and the collector thread exits, while
            // the timer keeps running.
            StartCollectorTimer();
        }

        private static Binding CreateFrameworkServiceBinding()
        {
            WSHttpBinding wsHttpBinding = new WSHttpBinding();
            // No transport or message security and no security context, so the endpoint takes
            // plain SOAP over HTTP; the MaxValue limits let messages of any size through.
            wsHttpBinding.Security.Mode = SecurityMode.None;
            wsHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            wsHttpBinding.Security.Message.EstablishSecurityContext = false;
            wsHttpBinding.MaxBufferPoolSize = long.MaxValue;
            wsHttpBinding.MaxReceivedMessageSize = long.MaxValue;
            wsHttpBinding.MessageEncoding = WSMessageEncoding.Text;

            return wsHttpBinding;
        }

        private static Binding CreateRestServiceBinding()
        {
            WebHttpBinding webHttpBinding = new WebHttpBinding();
            // TransportCredentialOnly carries HTTP Basic credentials without TLS; CreateRestHost
            // sets RESTUserPassValidator to check them.
            webHttpBinding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
            webHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
  
            return webHttpBinding;
        }            
        
        private static void PrepareStart()
        {
            string logCategory = "Framework Service - Startup";
            // This runs before ServerStarted is stamped and before the ports are parsed, so it
            // runs even when a port argument later turns out invalid.
            ServiceInitiator.PrepareStart(logCategory);
        }

        #region Argument methods

        /// <summary>
        /// Prints arguments info
        /// </summary>
        private static void PrintArgsInfo()
        {
            StringBuilder msg = new StringBuilder();
            msg.Append("WelreRel Console Services");
            msg.Append(Environment.NewLine);
            // The same version text is printed by Main, so keep the two in step.
            msg.Append(string.Format("Version {0}", "3.2.1.0"));
            msg.Append(Environment.NewLine);
            msg.Append(string.Format("Build date {0}", DateStamp.BuildTime));
            msg.Append(Environment.NewLine);
            msg.Append(Environment.NewLine);
            msg.Append("To run:" + Environment.NewLine);
            msg.Append("mono WelreRel.exe mode frameworkport restport" + Environment.NewLine);
            msg.Append(Environment.NewLine);
            msg.Append("Arguments:" + Environment.NewLine);

            msg.Append("mode\t\t\tUse \"terminal\" or \"daemon\"." + Environment.NewLine);
            msg.Append("\t\t\t\"terminal\" is used when running in terminal window." + Environment.NewLine);
            msg.Append("\t\t\t\"daemon\" is used when started as daemon." + Environment.NewLine);
            msg.Append("frameworkport\t\tThe port for the Framework Service. Recommended is 8080." + Environment.NewLine);
            msg.Append("restportport\t\tThe port for the REST Service (used by mobile clients). Recommended is 8800." + Environment.NewLine);



            msg.Append(Environment.NewLine);
            msg.Append("Example:" + Environment.NewLine);
            msg.Append("mono WelreRel.exe terminal 8080 8800" + Environment.NewLine);


            Console.WriteLine(msg.ToString());
        }

        /// <summary>
        /// Gets the app to run in
        /// </summary>
        /// <param name="args">Arguments</param>
        /// <returns></returns>
        private static string GetMode(string[] args)
        {
            // A missing or null first argument counts as invalid, so Main shows usage instead of
            // throwing.
            if (args == null || args.Length == 0 || args[0] == null)
            {
                return MODE__INVALID;
            }

            // The match ignores case through ToLower, so "Daemon" or "TERMINAL" are accepted; any
            // other word is invalid.
            if (args[0].ToLower().Equals(MODE__TERMINAL))
            {
                return MODE__TERMINAL;
            }
            else if (args[0].ToLower().Equals(MODE__DAEMON))
            {
                return MODE__DAEMON;
            }
            else
            {
                return MODE__INVALID;
            }
        }

        /// <summary>
        /// Gets the frameworkport
        /// </summary>
        /// <param name="args">Arguments</param>
        /// <returns>Returns <c>true</c> if port was found, <c>false</c> id not.</returns>
        private static bool GetFrameworkPort(string[] args, out int port)
        {
            bool found = false;
            try
            {
                // TryParse returns false and sets port to 0 for text such as "abc". With fewer
                // than two arguments, args[1] throws IndexOutOfRangeException, which the catch
                // turns into false with port -1. Any Int32, such as "8080", is accepted.
                found = Int32.TryParse(args[1], out port);
            }
            catch
            {
                port = -1;
                found = false;
            }

            return found;
        }

        /// <summary>
        /// Gets the restport
        /// </summary>
        /// <param name="args">Arguments</param>
        /// <returns>Returns <c>true</c> if port was found, <c>false</c> id not.</returns>
        private static bool GetRESTPort(string[] args, out int port)
        {
            bool found = false;
            try
            {
                // Same as GetFrameworkPort but reads the third argument, so "terminal 8080" alone
                // fails here with port -1.
                found = Int32.TryParse(args[2], out port);
            }
            catch
            {
                port = -1;
                found = false;
            }

            return found;
        }
        #endregion

        #region Service methods

        /// <summary>
        /// Creates the Framework Service host
        /// </summary>
        /// <param name="frameworkAddress"></param>
        /// <returns></returns>
        static ServiceHost CreateFrameworkHost(string frameworkAddress)
        {
            Binding serviceBinding = CreateFrameworkServiceBinding();
            ServiceHost host = new ServiceHost(typeof(FrameworkData));
            host.AddServiceEndpoint(typeof(IFrameworkService), serviceBinding, frameworkAddress);
            return host;
        }

        /// <summary>
        /// Creates the REST Service host
        /// </summary>
        /// <param name="restAddress"></param>
        /// <returns></returns>
        static WebServiceHost CreateRestHost(string restAddress)
        {
            Binding serviceBinding = CreateRestServiceBinding();

            WebServiceHost host = new WebServiceHost(typeof(RESTData), new Uri(restAddress));
            // RESTData's type initialiser registers the service for loopback data sources and hub
            // relays, which may come before the first REST request.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(RESTData).TypeHandle);
            ServiceEndpoint ep = host.AddServiceEndpoint(typeof(IRESTService), serviceBinding, "");
            ServiceDebugBehavior stp = host.Description.Behaviors.Find<ServiceDebugBehavior>();

            // Custom mode makes WCF pass Basic credentials to RESTUserPassValidator instead of
            // checking Windows accounts.
            host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new RESTUserPassValidator();
            host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
            host.Credentials.WindowsAuthentication.AllowAnonymousLogons = false;
            // Turns off the HTTP help page for this host.
            stp.HttpHelpPageEnabled = false;

            return host;
        }

        /// <summary>
        /// Gets the Mono version
        /// </summary>
        /// <returns></returns>
        private static string GetMonoVersion()
        {
            // Mono.Runtime exists only when running on Mono; on other runtimes GetType returns
            // null and "Not known" is returned.
            Type type = Type.GetType("Mono.Runtime");
            if (type != null)
            {
                // GetDisplayName is non-public and static, so it is reached by reflection; if it
                // is absent, the fallback text is returned.
                System.Reflection.MethodInfo displayName = type.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (displayName != null)
                {
                    return displayName.Invoke(null, null) as string;
                }
            }

            return "Not known";
        }
        #endregion

        public static void Main(string[] args)
        {
            // Read arguments
            string mode = GetMode(args);
            // On an invalid mode the method prints usage and returns before PrepareStart, so no
            // startup work runs.
            if (mode.CompareTo(MODE__INVALID) == 0)
            {
                PrintArgsInfo();
                Console.WriteLine("Error: Mode is invalid");
                return;
            }

            // Perform On Startup form methods...
            PrepareStart();

            // Service started
            StaticStore.ServerStarted = DateTime.Now;

            // Set default address
            string frameworkAddress = "http://127.0.0.1:8080/WelreRelFrameworkServiceHost";
            string restAddress = "http://127.0.0.1:8800";

            int framePort;
            // The framework port is checked before the REST port, so only the first bad port is
            // reported.
            if (!GetFrameworkPort(args, out framePort))
            {
                PrintArgsInfo();
                Console.WriteLine("Error: Invalid Framework Port");
                return;
            }

            int restPort;
            if (!GetRESTPort(args, out restPort))
            {
                PrintArgsInfo();
                Console.WriteLine("Error: Invalid REST Port");
                return;
            }

            if (args.Length > 0)
            {
                frameworkAddress = "http://127.0.0.1:" + framePort.ToString() + "/WelreRelFrameworkServiceHost";
                restAddress = "http://127.0.0.1:" + restPort.ToString();
            }

            Console.WriteLine(string.Format("Framework address is: {0}", frameworkAddress));
            Console.WriteLine(string.Format("REST address is: {0}", restAddress));

            Console.WriteLine(string.Empty);
            Console.WriteLine(string.Format("Mono version: {0}", GetMonoVersion()));
            Console.WriteLine(string.Format("WelreRel version: {0} (Build date {1})", "3.2.1.0", DateStamp.BuildTime));
            Console.WriteLine(string.Empty);

            // Start services
            Console.WriteLine("Framework Service Starting");
            // The nested using blocks dispose the REST host before the framework host when Main
            // leaves, including when Open throws.
            using (ServiceHost frameworkHost = CreateFrameworkHost(frameworkAddress))
            {
                // Open
                frameworkHost.Open();
                Console.WriteLine("Framework Service Running");

                Console.WriteLine("Invocation Service Starting");
                // The background threads start only after the framework host has opened; if Open
                // throws, they are never started.
                StartInvokerThread();
                Console.WriteLine("Invocation Service Running");

                Console.WriteLine("Collector Service Starting");
                StartCollectorThread();
                Console.WriteLine("Collector Service Running");

                Console.WriteLine("REST Service Starting");
                // The REST host is created and opened last, after both background threads are
                // running.
                using (WebServiceHost restHost = CreateRestHost(restAddress))
                {
                    // Open
                    restHost.Open();
                    Console.WriteLine("REST Service Running");

                    if (mode.Equals(MODE__DAEMON))
                    {
                        // Daemon mode blocks the main thread indefinitely, so the shutdown steps
                        // below run only in terminal mode.
                        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    }
                    else
                    {
                        Console.WriteLine(string.Empty);
                        Console.WriteLine("Press [Enter] to stop running services");

                        // Blocks until Enter is pressed or input ends, which returns null and also
                        // continues to shutdown.
                        Console.ReadLine();

                        // Close
                        frameworkHost.Close();
                        // Both hosts are closed before the collector timer and invoker are
                        // stopped; the collector thread itself ended once it had started the
                        // timer.
                        restHost.Close();

                        // Stop data collector's internal timer
                        StopCollectorTimer();

                        // Kill invocation thread
                        StopInvokerThread();
                    }
                }
            }
        }
    }
}
