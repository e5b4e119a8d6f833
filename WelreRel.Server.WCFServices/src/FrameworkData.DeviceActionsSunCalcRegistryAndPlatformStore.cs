/*
 * Exposes device type deletion, device action reads and writes, sunrise and twilight lookups, and
 * registry and platform store device operations as service methods that each wrap one
 * business-layer call. Most methods follow one path: note the start time, log the request with its
 * arguments, enter the lock on LockHelper.GlobalPadlock, call the business object, then log
 * completion with the result, or log the failure and rethrow. The shared GlobalPadlock serializes
 * these business calls with every other request that locks the same object. The registry methods
 * forward to the platform store methods, so they pick up that logging and locking.
 */
namespace WelreRel.Server.WCFServices
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Reflection;
    using WelreRel.Common;
    using WelreRel.Common.Contracts;
    using WelreRel.Common.Entities;
    using WelreRel.Common.Helpers;
    using WelreRel.Server.BusinessAccess;
    using static WelreRel.Server.BusinessAccess.DeviceAccess;
    using WelreRel.Server.BusinessAccess.Helpers;
    using WelreRel.Common.SunCalc.Helpers;

    public sealed partial class FrameworkData : ServiceShell, IFrameworkService
    {
        #region Interface: IDeviceTypeContract
        /// <summary>
        /// <see cref="IDeviceTypeContract.DeleteDeviceTypeById"/>
        /// </summary>
        public bool DeleteDeviceTypeById(int id)
        {
            // Read before logging and locking, so the completion or failure entry gets the moment
            // the request arrived, and any time spent waiting for GlobalPadlock falls inside that
            // span.
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            // The device type business object comes from BusinessInstances, so this method uses
            // the instance handed out there rather than building one of its own.
            DeviceTypeEntity e = BusinessInstances.DeviceType;

            // Records the call with its id; the same id is passed again to the completion and
            // failure entries so all three can be matched.
            LogServiceRequestInitialized(m, id);

            try
            {
                // Written just before the lock statement, so it marks the point where the request
                // asks for GlobalPadlock; a long gap before the released entry means waiting or
                // slow work.
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                bool result;

                // Holding GlobalPadlock keeps this deletion from running at the same time as any
                // other request that locks the same object, including the device action and
                // registry methods below. The lock statement frees it even if the call throws.
                lock (LockHelper.GlobalPadlock)
                {
                    result = e.DeleteDeviceTypeById(id);
                }

                // Reached only when the business call returns normally; on an exception the lock
                // is still freed by the lock statement, but this entry is not written.
                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                // ReturnType.Value has the logger record the bool itself, followed by the original
                // id.
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, id);

                return result;
            }
            catch (Exception ex)
            {
                // Logs the exception with the start time and id; the bare throw rethrows the same
                // exception with its stack trace intact, so the caller sees the business layer's
                // error.
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, id);
                throw;
            }
        }
        #endregion

        #region Interface: IDeviceActionContract
        /// <summary>
        /// <see cref="IDeviceActionContract.GetDeviceActions"/>
        /// </summary>
        public DeviceAction[] GetDeviceActions()
        {
            // Taken first, so the completion entry is tied to the request's arrival rather than to
            // the moment the lock was granted.
            DateTime startTime = DateTime.Now;

            // There are no arguments, so only the method is logged.
            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            DeviceActionEntity e = BusinessInstances.DeviceAction;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DeviceAction[] result;

                lock (LockHelper.GlobalPadlock)
                {
                    // The whole set of device actions comes back as one array, read while the lock
                    // is held.
                    result = e.GetDeviceActions();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                // With ReturnType.Array only the count is logged, not the actions; for example,
                // three actions log 3. If the business call returned null, reading Length throws
                // inside the try, so the request is logged as failed and the exception reaches the
                // caller.
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Array, result.Length);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IDeviceActionContract.SaveDeviceAction"/>
        /// </summary>
        public int SaveDeviceAction(DeviceAction d)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            DeviceActionEntity e = BusinessInstances.DeviceAction;

            // The whole DeviceAction is passed to the log, so the initialized, completion and
            // failure entries show the object the caller sent.
            LogServiceRequestInitialized(m, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                int result;

                lock (LockHelper.GlobalPadlock)
                {
                    // The int from the business layer goes back to the caller unchanged and is
                    // also logged as the value.
                    result = e.SaveDeviceAction(d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, d);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IDeviceActionContract.DeleteDeviceActionById"/>
        /// </summary>
        public bool DeleteDeviceActionById(int id)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            DeviceActionEntity e = BusinessInstances.DeviceAction;

            // The id is logged before any lookup, so even an id that matches nothing shows up in
            // the initialized entry.
            LogServiceRequestInitialized(m, id);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                bool result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the bool that DeviceActionEntity reports for this id; the wrapper
                    // adds no check of its own, so how an unknown id is handled is decided by that
                    // method.
                    result = e.DeleteDeviceActionById(id);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, id);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, id);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IDeviceActionContract.GetDeviceActionById"/>
        /// </summary>
        public DeviceAction GetDeviceActionById(int id)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            DeviceActionEntity e = BusinessInstances.DeviceAction;

            LogServiceRequestInitialized(m, id);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DeviceAction result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Whatever GetDeviceActionById returns, including null if it returns one, is
                    // logged and passed to the caller without any check here.
                    result = e.GetDeviceActionById(id);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, id);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, id);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IDeviceActionContract.GetDeviceActionByName"/>
        /// </summary>
        public DeviceAction GetDeviceActionByName(string name)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            DeviceActionEntity e = BusinessInstances.DeviceAction;

            // The name is logged as given, before the lookup, so an empty or null name still
            // appears in the initialized entry.
            LogServiceRequestInitialized(m, name);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DeviceAction result;

                lock (LockHelper.GlobalPadlock)
                {
                    // How a name is matched is left to DeviceActionEntity; the wrapper only
                    // serializes the call and logs the outcome.
                    result = e.GetDeviceActionByName(name);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, name);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, name);
                throw;
            }
        }
        #endregion

        #region Interface: ISunCalcContract
        /// <summary>
        /// <see cref="ISunCalcContract.GetSunriseByCoordinatesAndDate"/>
        /// </summary>
        public DateTime? GetSunriseByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            // A new SunCalcAccess is built for each request, unlike the device and registry
            // objects, which come from BusinessInstances.
            SunCalcAccess e = new SunCalcAccess();

            // Both the coordinates and the date are logged, and they are repeated in the
            // completion and failure entries.
            LogServiceRequestInitialized(m, cs, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                // The nullable type lets the business call report no time; a null result is logged
                // and returned without change.
                DateTime? result;

                lock (LockHelper.GlobalPadlock)
                {
                    // This calculation also runs under GlobalPadlock, so sunrise requests wait
                    // behind any other locked request, and the other way round.
                    result = e.GetSunriseByCoordinatesAndDate(cs, d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, cs, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, cs, d);
                throw;
            }
        }

        /// <summary>
        /// <see cref="ISunCalcContract.GetSunsetByCoordinatesAndDate"/>
        /// </summary>
        public DateTime? GetSunsetByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            // As for sunrise, a fresh SunCalcAccess is created for this request only.
            SunCalcAccess e = new SunCalcAccess();

            LogServiceRequestInitialized(m, cs, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DateTime? result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the nullable sunset time from SunCalcAccess; null passes through to
                    // the log and the caller unchanged.
                    result = e.GetSunsetByCoordinatesAndDate(cs, d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, cs, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, cs, d);
                throw;
            }
        }

        /// <summary>
        /// <see cref="ISunCalcContract.GetCivilDuskByCoordinatesAndDate"/>
        /// </summary>
        public DateTime? GetCivilDuskByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            // As for sunrise, a fresh SunCalcAccess is created for this request only.
            SunCalcAccess e = new SunCalcAccess();

            LogServiceRequestInitialized(m, cs, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DateTime? result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the nullable civil dusk time for these coordinates and date; the
                    // wrapper does not change it.
                    result = e.GetCivilDuskByCoordinatesAndDate(cs, d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, cs, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, cs, d);
                throw;
            }
        }

        /// <summary>
        /// <see cref="ISunCalcContract.GetCivilDawnByCoordinatesAndDate"/>
        /// </summary>
        public DateTime? GetCivilDawnByCoordinatesAndDate(CoordinateSet cs, DateTime d)
        {
            var startTime = DateTime.Now;
            MethodBase m = MethodInfo.GetCurrentMethod();
            // As for sunrise, a fresh SunCalcAccess is created for this request only.
            SunCalcAccess e = new SunCalcAccess();

            LogServiceRequestInitialized(m, cs, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                DateTime? result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the nullable civil dawn time for these coordinates and date,
                    // computed while the lock is held.
                    result = e.GetCivilDawnByCoordinatesAndDate(cs, d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, cs, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, cs, d);
                throw;
            }
        }

        /// <summary>
        /// <see cref="ISunCalcContract.GetSunEventSetByDate"/>
        /// </summary>
        public SunEventSet GetSunEventSetByDate(CoordinateSet cs, DateTime d)
        {
            var startTime = DateTime.Now;
            // No access object is created here; the static SunCalcHelper computes the result
            // directly.
            MethodBase m = MethodInfo.GetCurrentMethod();

            LogServiceRequestInitialized(m, cs, d);

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                SunEventSet result;

                lock (LockHelper.GlobalPadlock)
                {
                    // The whole SunEventSet for these coordinates and this date comes from
                    // SunCalcHelper in one call, still under the global lock like the single-event
                    // methods above.
                    result = SunCalcHelper.GetSunEventSetByDate(cs, d);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result, cs, d);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, cs, d);
                throw;
            }
        }
        #endregion

        #region Interface: IRegistryContract
        /// <summary>
        /// <see cref="IRegistryContract.GetDevicesNotFoundInRegistry"/>
        /// </summary>
        public Device[] GetDevicesNotFoundInRegistry()
        {
            // Forwards to the platform store version with the PlatformStoreProvider value this
            // contract uses and no store parameters; logging and locking happen there, so the log
            // entries carry the platform store method's name, not this one.
            return GetDevicesNotFoundInPlatformStore(PlatformStoreProvider.TelldusCenter, null);
        }

        /// <summary>
        /// <see cref="IRegistryContract.GetDevicesFromRegistry"/>
        /// </summary>
        public Device[] GetDevicesFromRegistry()
        {
            // Forwards like the method above, so the lock and the log entries come from
            // GetDevicesFromPlatformStore.
            return GetDevicesFromPlatformStore(PlatformStoreProvider.TelldusCenter, null);
        }

        /// <summary>
        /// <see cref="IRegistryContract.SynchronizeStoredDevicesWithRegistry"/>
        /// </summary>
        public int SynchronizeStoredDevicesWithRegistry()
        {
            // Returns the int from SynchronizeStoredDevicesWithPlatformStore, which does the
            // locking and logging.
            return SynchronizeStoredDevicesWithPlatformStore(PlatformStoreProvider.TelldusCenter, null);
        }

        /// <summary>
        /// <see cref="IRegistryContract.SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithRegistry"/>
        /// </summary>
        public void SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithRegistry()
        {
            // Nothing is returned; the platform store method does the locking, logging and
            // synchronization.
            SynchronizeDevicePropertiesWithPlatformStore(PlatformStoreProvider.TelldusCenter, null);
        }

        /// <summary>
        /// <see cref="IRegistryContract.GetTelldusVersion"/>
        /// </summary>
        public string GetTelldusVersion()
        {
            DateTime startTime = DateTime.Now;

            // Only the method is logged, as there are no arguments.
            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                // Called without entering GlobalPadlock, so this read can go ahead while another
                // request holds the lock, and no lock entries are written for it.
                string result = e.GetTelldusVersion();

                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IRegistryContract.GetRegistryMode"/>
        /// </summary>
        public RegistryMode GetRegistryMode()
        {
            DateTime startTime = DateTime.Now;

            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            // RegistryAccess from BusinessInstances serves the mode, version and platform store
            // methods below.
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                RegistryMode result;

                lock (LockHelper.GlobalPadlock)
                {
                    // The mode is read under the lock, so it cannot be read partway through a
                    // locked SetRegistryMode.
                    result = e.GetRegistryMode();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IRegistryContract.SetRegistryMode"/>
        /// </summary>
        public void SetRegistryMode(RegistryMode newMode)
        {
            DateTime startTime = DateTime.Now;

            // The requested mode is logged before it is applied, so a failed change still shows
            // which mode was asked for.
            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod(), newMode);
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                {
                    // The new mode is applied inside the lock, so it does not change while another
                    // locked request, such as a synchronization, is running.
                    e.SetRegistryMode(newMode);
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                // ReturnType.None with a null result marks a call that returns nothing, while
                // newMode is still logged as the argument.
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.None, null, newMode);
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex, newMode);
                throw;
            }
        }
        #endregion

        #region Interface: IPlatformStoreContract
        /// <summary>
        /// <see cref="IPlatformStoreContract.GetDevicesFromPlatformStore"/>
        /// </summary>
        public Device[] GetDevicesFromPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams)
        {
            DateTime startTime = DateTime.Now;

            // Only the method is logged; the completion entry later adds the number of devices.
            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                Device[] result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the device array from RegistryAccess, read while the lock is held.
                    result = e.GetDevicesFromPlatformStore();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                // Logs the number of devices found rather than the devices themselves; a null
                // array would throw here and be logged as a failure.
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Array, result.Length);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IPlatformStoreContract.GetDevicesNotFoundInPlatformStore"/>
        /// </summary>
        public Device[] GetDevicesNotFoundInPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams)
        {
            DateTime startTime = DateTime.Now;

            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                Device[] result;

                lock (LockHelper.GlobalPadlock)
                {
                    // Returns the devices that RegistryAccess reports as missing from the platform
                    // store; as in GetDevicesFromPlatformStore, only the count is logged.
                    result = e.GetDevicesNotFoundInPlatformStore();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Array, result.Length);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IPlatformStoreContract.SynchronizeStoredDevicesWithPlatformStore"/>
        /// </summary>
        public int SynchronizeStoredDevicesWithPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams)
        {
            DateTime startTime = DateTime.Now;

            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                int result;

                lock (LockHelper.GlobalPadlock)
                {
                    // The int from the business synchronization is returned to the caller and
                    // logged as the value.
                    result = e.SynchronizeStoredDevicesWithRegistry();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, result);

                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }

        /// <summary>
        /// <see cref="IPlatformStoreContract.SynchronizeDevicePropertiesWithPlatformStore"/>
        /// </summary>
        public void SynchronizeDevicePropertiesWithPlatformStore(PlatformStoreProvider provider, KeyValuePair[] storeParams)
        {
            DateTime startTime = DateTime.Now;

            LogServiceRequestInitialized(MethodInfo.GetCurrentMethod());
            RegistryAccess e = BusinessInstances.Registry;

            try
            {
                LogHelper.LogLockTaken(MethodInfo.GetCurrentMethod());

                lock (LockHelper.GlobalPadlock)
                {
                    // The name, code and type synchronization runs under the lock, so it does not
                    // interleave with other locked device reads or writes.
                    e.SynchronizeDeviceNameDeviceCodeAndDeviceTypeWithPlatformStore();
                }

                LogHelper.LogLockReleased(MethodInfo.GetCurrentMethod());
                // Nothing is returned, so the completion entry carries the fixed text N/A as its
                // value.
                LogServiceRequestCompleted(MethodInfo.GetCurrentMethod(), startTime, ServiceShell.ReturnType.Value, "N/A");
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(MethodInfo.GetCurrentMethod(), startTime, ex);
                throw;
            }
        }
        #endregion
    }
}
