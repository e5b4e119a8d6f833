/*
 * Serves three groups of service operations: temperatur.nu station queries, postponing the
 * invocation of device events, and licence checks and storage. Each operation reads a start time
 * and logs the request with its arguments. It then runs a single business call inside
 * LockHelper.GlobalPadlock, between lock-taken and lock-released entries, and logs completion with
 * the result. On an exception it logs the failure and rethrows. Because all of them share that one
 * padlock with the rest of the service, they never run at the same time as each other or as any
 * other locked request. The postponement state lives in LockHelper and the stored licence in
 * SettingsPool, so readers and writers of each meet under the same lock.
 */
using System;
using System.Reflection;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Common.Licensing;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors.Xml;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.WCFServices
{
    /// <summary>
    /// The temperatur.nu queries, postponing of invocation and licensing: the contracts that
    /// follow IEntityRuleSetContract in FrameworkData's interface list.
    /// </summary>
    public sealed partial class FrameworkData
    {
        #region ITemperaturNuDataSourceContract

        /// <summary>
        /// Gets the data of every station in the main temperatur.nu feed, one string a station.
        /// </summary>
        public string[] QueryDataSource_TemperaturNu_GetDataForAllStations(bool skipInactiveStations, string splitter)
        {
            // Local wall-clock time. The completed and failed entries measure the request from
            // here, so their durations include any time spent waiting for the lock.
            var start = DateTime.Now;
            // Both arguments appear in the start, completion and failure entries, so the three
            // entries of one request can be matched by their values.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), skipInactiveStations, splitter);

            try
            {
                // Written outside the lock, so the interval up to the released entry also covers
                // any wait behind other requests.
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string[] returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // A new collector is built for each request and used only inside the lock, so
                    // no two requests ever share a collector or run one concurrently. The splitter
                    // is handed over unchanged, and the collector decides how to use it.
                    returnValue = new TemperaturNuCollector().GetDataForAllStations(skipInactiveStations, splitter);
                }
                // If the collector throws, this entry is skipped and control goes to the failure
                // log; the lock statement still releases the padlock.
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // Only the number of station strings is logged, which keeps large feeds out of the
                // log.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, returnValue.Length, skipInactiveStations, splitter);

                return returnValue;
            }
            catch (Exception exception)
            {
                // The failure entry carries the same arguments as the start entry. The bare throw
                // then passes the original exception on with its stack trace.
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, skipInactiveStations, splitter);
                throw;
            }
        }

        /// <summary>
        /// Gets the names of every station in the main temperatur.nu feed.
        /// </summary>
        public string[] QueryDataSource_TemperaturNu_GetNamesOfAllStations(bool skipInactiveStations)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), skipInactiveStations);

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string[] returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // Same pattern as the station data query above, with only the inactive-station
                    // flag passed on.
                    returnValue = new TemperaturNuCollector().GetNamesOfAllStations(skipInactiveStations);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // As with the data query, only the count of names is logged.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, returnValue.Length, skipInactiveStations);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, skipInactiveStations);
                throw;
            }
        }

        /// <summary>
        /// Gets the unique id of the station closest to the server's location, or -1.
        /// </summary>
        public int QueryDataSource_TemperaturNu_GetUniqueIdForStationClosestToMyLocation(bool skipInactiveStations)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), skipInactiveStations);

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // A single integer comes back, so the value itself is logged below rather than
                    // a count.
                    returnValue = new TemperaturNuCollector().GetUniqueIdClosestToMyLocation(skipInactiveStations);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue, skipInactiveStations);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, skipInactiveStations);
                throw;
            }
        }

        /// <summary>
        /// Gets the address of the feed of the station closest to the server's location, or null.
        /// </summary>
        public Uri QueryDataSource_TemperaturNu_GetUrlToRSSFeedForStationClosestToMyLocation(bool skipInactiveStations)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), skipInactiveStations);

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                Uri returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // The collector works out which station is closest; this method only
                    // serializes the call and logs the returned address.
                    returnValue = new TemperaturNuCollector().GetUriToFeedForStationClosestToMyLocation(skipInactiveStations);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue, skipInactiveStations);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, skipInactiveStations);
                throw;
            }
        }

        #endregion

        #region IPostponeContract

        /// <summary>
        /// Gets whether the invocation of device events is postponed now.
        /// </summary>
        public bool GetInvocationPostponedFlag()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                bool returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // The postpone and resume operations below change this state under the same
                    // padlock, so a read here never overlaps one of those changes made through
                    // this service.
                    returnValue = LockHelper.InvocationPostponed;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        /// <summary>
        /// Postpones the invocation of device events for the given number of milliseconds from now.
        /// </summary>
        public void PostponeInvocationForMs(double ms)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), ms);

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The delay is passed on unchanged, and LockHelper decides how zero or
                    // negative values are handled. For example, 60000 asks for one minute of
                    // postponement.
                    LockHelper.PostponeInvocationForMs(ms);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // A void operation, so it logs ReturnType.None with a null value, plus the
                // requested delay for tracing.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.None, null, ms);
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, ms);
                throw;
            }
        }

        /// <summary>
        /// Postpones the invocation of device events until the given time.
        /// </summary>
        public void PostponeInvocationTo(DateTime d)
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), d);

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // The target time is passed on as received from the client. LockHelper
                    // compares it with the clock.
                    LockHelper.PostponeInvocationTo(d);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.None, null, d);
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, d);
                throw;
            }
        }

        /// <summary>
        /// Resumes a postponed invocation of device events.
        /// </summary>
        public void ResumeInvocation()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                lock (LockHelper.GlobalPadlock)
                {
                    // LockHelper holds the postponement state, so resuming takes effect for every
                    // reader of GetInvocationPostponedFlag.
                    LockHelper.ResumeInvocation();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.None, null);
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        #endregion

        #region ILicensingContract

        /// <summary>
        /// Gets the status of the given licence name and key, without saving them.
        /// </summary>
        public LicenseStatus CheckLicenseData(string name, string key)
        {
            var start = DateTime.Now;
            // Only the name is logged; the key stays out of the log.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), name);

            // Both shared instances are fetched before the try block. An exception while fetching
            // them leaves without a failure entry.
            var settingAccess = BusinessInstances.SystemSetting;
            var deviceAccess = BusinessInstances.Device;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                LicenseStatus returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // The helper takes the two locals by ref, so it may reassign them. They are
                    // locals, so a reassignment does not reach BusinessInstances. The container is
                    // built from the caller's arguments, not from SettingsPool, and this call
                    // passes false as the second argument, whereas the stored-licence calls below
                    // pass true.
                    returnValue = new LicenseHelper(ref settingAccess, ref deviceAccess).GetLicenseStatus(new LicenseDataContainer { Name = name, Key = key }, false);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The computed status is logged together with the name only.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue, name);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, name);
                throw;
            }
        }

        /// <summary>
        /// Gets the stored licence key.
        /// </summary>
        public string GetLicenseKey()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // Read under the padlock, so it never overlaps a SaveLicenseData call that is
                    // writing new licence data.
                    returnValue = SettingsPool.LicenseKey;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The key stays out of the log.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.None, null);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        /// <summary>
        /// Gets the stored licence name.
        /// </summary>
        public string GetLicenseName()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                string returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // Unlike the key, the name is logged in full in the completion entry below.
                    returnValue = SettingsPool.LicenseName;
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        /// <summary>
        /// Gets the status of the stored licence.
        /// </summary>
        public LicenseStatus GetLicenseStatus()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            var settingAccess = BusinessInstances.SystemSetting;
            var deviceAccess = BusinessInstances.Device;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                LicenseStatus returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // Checks the licence currently held in SettingsPool.LicenseData rather than
                    // values sent by the caller.
                    returnValue = new LicenseHelper(ref settingAccess, ref deviceAccess).GetLicenseStatus(SettingsPool.LicenseData, true);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        /// <summary>
        /// Gets the number of devices that can be enabled without a valid licence.
        /// </summary>
        public int GetMaxFreeDevices()
        {
            var start = DateTime.Now;
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

            // The count comes from the settings layer alone, so no device access instance is
            // needed here.
            var settingAccess = BusinessInstances.SystemSetting;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                int returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    returnValue = settingAccess.GetMaxNumberOfFreeDevices();
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception);
                throw;
            }
        }

        /// <summary>
        /// Saves the licence name and key and gets the status of the saved licence.
        /// </summary>
        public LicenseStatus SaveLicenseData(string name, string key)
        {
            var start = DateTime.Now;
            // Only the name is logged; the key stays out of the log.
            LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), name);

            var settingAccess = BusinessInstances.SystemSetting;
            var deviceAccess = BusinessInstances.Device;
            try
            {
                LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
                LicenseStatus returnValue;
                lock (LockHelper.GlobalPadlock)
                {
                    // One helper instance serves both the save and the status check that follows
                    // it.
                    var licenseHelper = new LicenseHelper(ref settingAccess, ref deviceAccess);
                    var licenseData = new LicenseDataContainer { Name = name, Key = key };
                    // The save comes first so the status below reflects the data just stored. Both
                    // steps run in one lock hold, so no other request can change the licence
                    // between them. If the save throws, no status is computed and the failure is
                    // logged.
                    licenseHelper.SaveLicenseData(licenseData);
                    // The same container is checked again rather than reading SettingsPool, so the
                    // status describes exactly what was submitted.
                    returnValue = licenseHelper.GetLicenseStatus(licenseData, true);
                }
                LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

                // The status is logged with the name; the key is left out, as in the start entry.
                LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, returnValue, name);

                return returnValue;
            }
            catch (Exception exception)
            {
                LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, exception, name);
                throw;
            }
        }

        #endregion
    }
}
