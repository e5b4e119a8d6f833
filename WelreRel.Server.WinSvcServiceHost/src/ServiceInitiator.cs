/*
 * Startup helpers for the hosted services. PrepareStart first logs the server and database
 * versions. Then, under the global padlock, it runs any pending database upgrade scripts, makes
 * sure at least one scenario is active, and logs the license status. WriteSystemVersionDataToLog
 * takes and releases the same padlock itself before PrepareStart takes it, so the two locked
 * sections run one after the other. Failures in the two logging steps go to the error log instead
 * of propagating, but upgrade and scenario errors reach the caller.
 */
namespace WelreRel.Server.WinSvcServiceHost
{
    using WelreRel.Common;
    using WelreRel.Common.Entities;
    using WelreRel.Common.Helpers;
    using System;
    using System.Linq;
    using System.Reflection;
    using WelreRel.Server.BusinessAccess.Cache;
    using WelreRel.Server.BusinessAccess.Helpers;

    public static class ServiceInitiator
    {
        /// <summary>
        /// Asks the service control manager for more start time. Mono's ServiceBase does not
        /// implement this, and mono-service sets no start time limit, so there it is left out.
        /// </summary>
        public static void RequestAdditionalTime(System.ServiceProcess.ServiceBase service, int milliseconds)
        {
            // Only NotImplementedException is swallowed; any other exception from the call
            // propagates to the caller.
            try
            {
                service.RequestAdditionalTime(milliseconds);
            }
            catch (NotImplementedException)
            {
            }
        }

        /// <summary>
        /// logCategory only labels the log lines written during start-up.
        /// </summary>
        public static void PrepareStart(string logCategory)
        {
            WriteSystemVersionDataToLog(logCategory); 

            /* This code should be protected by a static lock! */
            LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            // Every upgrade, scenario and license step below runs inside this lock. If an upgrade
            // throws, the lock statement still releases the padlock, but the LogLockReleased call
            // after the block is skipped.
            lock (LockHelper.GlobalPadlock)
            {

                /* Perform upgrades if needed */
                if (UpgradeHelper.UpgradeScriptsExists)
                {
                    LogHelper.Logger.LogStatus(logCategory, "Validating database version and executing upgrade scripts.");
                    // The result is -1 when no script ran, otherwise the number of the last script
                    // executed, which the next line logs (for example 42).
                    long lastExecuted = UpgradeHelper.ExecuteUpgradeScripts();
                    if (lastExecuted != -1L)
                    {
                        LogHelper.Logger.LogStatus(logCategory, string.Format("Upgrade scripts executed. Last script to execute was {0}.", lastExecuted));
                    }
                    else
                    {
                        LogHelper.Logger.LogStatus(logCategory, string.Format("No upgrade performed. Database version is already up to date."));
                    }
                    // Scenario state is checked only when upgrade scripts exist, right after they
                    // ran.
                    ValidateEntityStates();
                }

                WriteLicenseDataToLog(logCategory);
            }
            LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        }

        private static void ValidateEntityStates()
        {
            ValidateScenarioStates();
        }

        private static void ValidateScenarioStates()
        {
            Scenario[] scenarios = WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.GetScenarios();
            // The check also fails on an empty array, so a database with no scenarios at all also
            // gets AllAuto activated.
            if(!scenarios.Any(scenario => scenario.Active == true))
            {
                LogHelper.Logger.LogStatus("BusinessAccess - Scenarios", "Did not contain any active scenarios when starting up. Compensating by setting AllAuto to active.");
                WelreRel.Server.BusinessAccess.BusinessInstances.Scenario.SetScenarioActive(WelreRel.Common.Server.IdConstants.ScenarioAllAutoId);
            }
        }

        private static void WriteLicenseDataToLog(string logCategory)
        {
            try
            {
                WelreRel.Server.BusinessAccess.SettingsAccess.SystemSettingEntity systemSetting = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting;
                WelreRel.Server.BusinessAccess.DeviceAccess.DeviceEntity device = WelreRel.Server.BusinessAccess.BusinessInstances.Device;
                // The inner catch logs license interpretation failures as plain status. The outer
                // catch only receives failures from reading the two business instances.
                try
                {
                    // Both locals are passed by ref, so the helper may replace them; they are not
                    // read again here.
                    LicenseHelper licenseHelper = new LicenseHelper(ref systemSetting, ref device);
                    WelreRel.Common.Licensing.LicenseDataContainer licenseData = SettingsPool.LicenseData;
                    WelreRel.Common.Entities.LicenseStatus licenseStatus = licenseHelper.GetLicenseStatus(licenseData, true);
                    LogHelper.Logger.LogStatus(logCategory, string.Format("Status of license is {0}.", licenseStatus));
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogStatus(logCategory, string.Format("Failed to interpret license data. Error: {0}", LogHelper.BuildExceptionString(ex)));
                }
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogError(logCategory, LogHelper.BuildExceptionString(e));
            }
        }

        private static void WriteSystemVersionDataToLog(string logCategory)
        {
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    var systemSetting = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting;
                    var currentVersionSetting = systemSetting.GetSystemSettingByName("CurDbVersion");
                    // Falls back to "N/A" when the CurDbVersion setting is missing or has a null
                    // value.
                    string dbVersion = (currentVersionSetting != null && currentVersionSetting.Value != null) ? currentVersionSetting.Value.ToString() : "N/A";
                    LogHelper.Logger.LogStatus(logCategory, string.Format("Running version {0} of server and version {1} of DB.", "3.2.4", dbVersion));
                    LogHelper.Logger.LogStatus(logCategory, string.Format("Build date and time for this version is {0}.", WelreRel.Common.Server.DateStamp.BuildTime));
                    // The extra version line is written only on Windows; on other platforms the
                    // Registry business instance is never called.
                    if (PlatformHelper.GetPlatform() == OSPlatform.Windows)
                    {
                        LogHelper.Logger.LogStatus(logCategory, string.Format("Telldus version is {0}.", WelreRel.Server.BusinessAccess.BusinessInstances.Registry.GetTelldusVersion()));
                    }
                }
                // Skipped when the locked block throws; the catch then logs the exception instead.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            }
            catch (Exception e)
            {
                LogHelper.Logger.LogError(logCategory, LogHelper.BuildExceptionString(e));
            }
        }
    }
}
