/*
 * Runs the host process. It first hooks an AppDomain-wide handler that writes any unhandled
 * exception to the critical log. It then passes all five service instances to ServiceBase.Run,
 * which blocks while the service control manager drives them inside this one process.
 */
namespace WelreRel.Server.WinSvcServiceHost
{
	using System;
    using WelreRel.Common.Helpers;

	public class MainClass
	{
		public static void Main()
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += CurrentDomain_UnhandledException;

            System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[] { new FrameworkService(), new InvocationService(), new DataCollectorService(), new RESTService(), new HubCommunicatorService() });
		}

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            CurrentDomain_UnhandledException(e);
        }

        private static void CurrentDomain_UnhandledException(UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            LogHelper.Logger.LogCritical("UnhandledExceptionController_Framework", string.Format("Exception: {0}", LogHelper.BuildExceptionString(ex)));
        }
	}
}
