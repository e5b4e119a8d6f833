/*
 * Exposes service operations for linking devices to schedules and group schedules, clearing entity
 * pools, reporting version limits and the server build time, reading entity log entries, and
 * reading, saving and switching scenarios. Most operations share one shape: take a start time, log
 * the request, get a business object from BusinessInstances or create an access object, do the
 * work inside a lock on LockHelper.GlobalPadlock, then log completion with the result, or log the
 * failure and rethrow. Because every locked section uses the same padlock object, these calls run
 * one at a time with any other code that locks it. GetServerAssembliesLoaded does its work without
 * the lock, and the three version-limit getters log only lock events.
 */
using System;
using System.ServiceModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using WelreRel.Common.Contracts;
using WelreRel.Common.Contracts.Framework.CentralHub;
using WelreRel.Common.Contracts.Framework.Devices;
using WelreRel.Common.Contracts.Framework.Environment;
using WelreRel.Common.Contracts.Framework.ExternalData;
using WelreRel.Common.Contracts.Framework.Licensing;
using WelreRel.Common.Contracts.Framework.Logs;
using WelreRel.Common.Contracts.Framework.Modes;
using WelreRel.Common.Contracts.Framework.Monitoring;
using WelreRel.Common.Contracts.Framework.PlatformStore;
using WelreRel.Common.Contracts.Framework.Pools;
using WelreRel.Common.Contracts.Framework.Postpone;
using WelreRel.Common.Contracts.Framework.Registry;
using WelreRel.Common.Contracts.Framework.Rules;
using WelreRel.Common.Contracts.Framework.Scenarios;
using WelreRel.Common.Contracts.Framework.Schedules;
using WelreRel.Common.Contracts.Framework.Settings;
using WelreRel.Common.Contracts.Framework.States;
using WelreRel.Common.Contracts.Framework.SunCalc;
using WelreRel.Common.Contracts.Framework.Synchronization;
using WelreRel.Common.Contracts.Framework.Version;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using static WelreRel.Server.BusinessAccess.LogAccess;
using static WelreRel.Server.BusinessAccess.ScenarioAccess;
using static WelreRel.Server.BusinessAccess.ScheduleAccess;
using static WelreRel.Server.BusinessAccess.SettingsAccess;

namespace WelreRel.Server.WCFServices
{
  public sealed partial class FrameworkData : ServiceShell,
                                              IFrameworkService,
                                              ICalendarDateDefinitionContract,
                                              ISystemSettingContract,
                                              ISystemStateContract,
                                              IDeviceContract,
                                              IDeviceGroupContract,
                                              IDeviceModeContract,
                                              IDeviceStateContract,
                                              IDeviceTypeContract,
                                              IDeviceActionContract,
                                              IRegistryContract,
                                              IPlatformStoreContract,
                                              IScheduleContract,
                                              IScheduleEntryContract,
                                              ISystemTimeContract,
                                              ISunCalcContract,
                                              IEntityPoolContract,
                                              IVersionContract,
                                              IEntityLogContract,
                                              IScenarioContract,
                                              IStateSyncContract,
                                              IDataSourceContract,
                                              IDataSourceValueContract,
                                              IEntityRuleSetContract,
                                              ITemperaturNuDataSourceContract,
                                              IPostponeContract,
                                              ILicensingContract,
                                              IEnvironmentContract,
                                              ICentralHubContract,
                                              IEventMonitoringContract,
                                              IPeripheralDeviceContract,
                                              IScheduleModeContract
  {
    #region Logic consilidation, colliding HUB
    // Links a device to a group schedule. SaveScheduleDeviceConnection takes the schedule id first
    // and the device id second, the reverse of this method's parameters, so the arguments are
    // swapped on the way through, and the completion and failure logs also list the schedule id
    // first.
    public bool SaveDeviceGroupScheduleConnection(int deviceId, int groupScheduleId)
    {
      // The start time is taken before anything else and handed to whichever of the completed or
      // failed log calls runs at the end.
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      // The entity is fetched outside the lock; only the call that changes data runs while holding
      // it.
      ScheduleDeviceEntity entity = BusinessInstances.ScheduleDevice;

      try
      {
        bool returnValue;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        // Holding the shared padlock keeps this write from interleaving with any other operation
        // that locks the same object.
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.SaveScheduleDeviceConnection(groupScheduleId, deviceId);
        }
        // Release is logged only when the locked call returns normally; if it throws, control goes
        // straight to the catch and no release entry is written, although the lock statement has
        // already freed the lock.
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, groupScheduleId, deviceId);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, groupScheduleId, deviceId);
        // A bare throw rethrows the same exception with its original stack trace, so the caller
        // still receives the failure after it has been logged.
        throw;
      }
    }
    // Unlinks a device from a schedule. It calls the same DeleteScheduleDeviceConnection as
    // DeleteDeviceGroupScheduleConnection, so the two operations differ only in the parameter name
    // of the id they pass.
    public bool DeleteDeviceScheduleConnection(int deviceId, int scheduleId)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      ScheduleDeviceEntity entity = BusinessInstances.ScheduleDevice;

      try
      {
        bool returnValue;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // Schedule id goes first and device id second, matching the entity method rather than
          // this method's parameter order.
          returnValue = entity.DeleteScheduleDeviceConnection(scheduleId, deviceId);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, deviceId, scheduleId);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, deviceId, scheduleId);
        throw;
      }
    }

    // Unlinks a device from a group schedule by passing the group schedule id into the schedule-id
    // slot of DeleteScheduleDeviceConnection, exactly as DeleteDeviceScheduleConnection does with
    // a plain schedule id.
    public bool DeleteDeviceGroupScheduleConnection(int deviceId, int groupScheduleId)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      ScheduleDeviceEntity entity = BusinessInstances.ScheduleDevice;

      try
      {
        bool returnValue;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.DeleteScheduleDeviceConnection(groupScheduleId, deviceId);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, deviceId, groupScheduleId);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, deviceId, groupScheduleId);
        throw;
      }
    }

    // Being declared new, this method hides an inherited member of the same name; a caller holding
    // a base-class reference reaches the inherited version, not this one.
    public new bool ClearEntityPools() // INFO: Need to add new to suppress the compile warning
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      // A fresh PoolAccess is created on each call, so no pool-clearing state is carried between
      // requests.
      PoolAccess poolAccess = new PoolAccess();

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          poolAccess.ClearEntityPools();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // The result is always true when the clear returns; a failure reaches the caller only as
        // the rethrown exception.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, true);

        return true;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns the names reported by VersionAccess without taking the padlock.
    public string[] GetServerAssembliesLoaded()
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      VersionAccess versionAccess = new VersionAccess();

      try
      {
        string[] assembliesLoaded = versionAccess.GetServerAssembliesLoaded();
        // The whole array is logged as a value rather than by its length as the other
        // array-returning operations here do.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, assembliesLoaded);

        return assembliesLoaded;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns the MinReqClientVersion system setting converted to a string, or null when
    // GetSystemSettingByName finds no setting of that name. No request, completion or failure
    // entry is written; only lock taken and released are logged.
    public string GetMinRequiredClientVersion()
    {
      LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
      try
      {
        lock (LockHelper.GlobalPadlock)
        {
          SystemSetting systemSetting = GetSystemSettingByName("MinReqClientVersion");
          return systemSetting != null ? Convert.ToString(systemSetting.Value) : null;
        }
      }
      finally
      {
        // Placed in finally, so the release entry is written even when the lookup throws, unlike
        // the operations that log release after the lock block.
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
      }
    }

    // Same pattern as GetMinRequiredClientVersion, reading the MinReqTelldusDriverVersion setting;
    // null when the setting is absent.
    public string GetTelldusVersionMinRequired()
    {
      LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
      try
      {
        lock (LockHelper.GlobalPadlock)
        {
          SystemSetting systemSetting = GetSystemSettingByName("MinReqTelldusDriverVersion");
          return systemSetting != null ? Convert.ToString(systemSetting.Value) : null;
        }
      }
      finally
      {
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
      }
    }

    // Same pattern again for the MaxAllowedTelldusDriverVersion setting; null when the setting is
    // absent.
    public string GetTelldusVersionMaxAllowed()
    {
      LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
      try
      {
        lock (LockHelper.GlobalPadlock)
        {
          SystemSetting systemSetting = GetSystemSettingByName("MaxAllowedTelldusDriverVersion");
          return systemSetting != null ? Convert.ToString(systemSetting.Value) : null;
        }
      }
      finally
      {
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
      }
    }

    // Returns the ServerBuildDateTime system setting as a DateTime, read through the
    // SystemSettingEntity business object directly.
    public DateTime GetServerBuildDateTime()
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      try
      {
        SystemSettingEntity e = BusinessInstances.SystemSetting;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        SystemSetting ss;
        DateTime dt;
        lock (LockHelper.GlobalPadlock)
        {
          ss = e.GetSystemSettingByName("ServerBuildDateTime");
          // A stored null becomes DateTime.MinValue; any other value is cast, so it has to hold a
          // DateTime for the cast to succeed.
          dt = (ss.Value == null) ? DateTime.MinValue : (DateTime)ss.Value;
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, dt);
        return dt;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns every entity log entry; the completion log records only the number of entries, not
    // the entries themselves.
    public EntityLogEntry[] GetEntityLogEntries()
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      EntityLogEntryEntity entity = BusinessInstances.EntityLogEntry;
      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        EntityLogEntry[] returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetEntityLogEntries();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // Reading Length here means the entity's result must be non-null for the request to be
        // logged as completed.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Array, returnValue.Length);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns log entries that the entity selects as registered after the given date. This
    // operation writes no request-initialized or completed entry; only lock events and failures
    // are logged.
    public EntityLogEntry[] GetEntityLogEntriesRegisteredNewerThan(DateTime date)
    {
      var startTime = DateTime.Now;

      EntityLogEntryEntity entity = BusinessInstances.EntityLogEntry;

      EntityLogEntry[] entityLogEntries;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          entityLogEntries = entity.GetEntityLogEntriesRegisteredNewerThan(date);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());

        // Old V2-clients must get max 2000 entries
        if ("3.2.1.0".StartsWith("2.0.")) 
          if (entityLogEntries.Length > 2000)
            return (entityLogEntries.OrderByDescending(e => e.Date).Take(2000)).OrderBy(e => e.Date).ToArray();

        return entityLogEntries;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    } 
    // Makes the scenario with the given id active, then refreshes the data-source timestamps
    // cached for scenario triggers.
    public void SetScenarioActive(int id)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          entity.SetScenarioActive(id);
          // Run inside the same lock as the activation, so no other locked operation sees the new
          // active scenario before the trigger timestamps have been moved to their latest
          // data-source values.
          DataSourceTimeStampCache.UpdateTimeStampsForAllScenarioTriggersToTheirLatestDataSourceValue();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // The method returns nothing, so true is logged as the result whenever both steps finish
        // without throwing.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, true);
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Deactivates the scenario with the given id; unlike SetScenarioActive, it leaves the trigger
    // timestamp cache untouched.
    public void SetScenarioInactive(int id)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          entity.SetScenarioInactive(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, true);
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns all scenarios from the entity; the completion log records the count.
    public Scenario[] GetScenarios()
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        Scenario[] returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetScenarios();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Array, returnValue.Length);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }

    // Returns whatever the entity reports as the active scenario, logging it as the result.
    public Scenario GetActiveScenario()
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        Scenario returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetActiveScenario();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception);
        throw;
      }
    }


    // Looks up a scenario by id; the id is logged with the request, its completion and any
    // failure.
    public Scenario GetScenarioById(int id)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        Scenario returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetScenarioById(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, id);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, id);
        throw;
      }
    }

    // Looks up a scenario by abbreviation; the abbreviation is logged alongside the request and
    // its outcome.
    public Scenario GetScenarioByAbbreviation(string abbrev)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), abbrev);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        Scenario returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetScenarioByAbbreviation(abbrev);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, abbrev);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, abbrev);
        throw;
      }
    }

    // Looks up a scenario by name; the name is logged alongside the request and its outcome.
    public Scenario GetScenarioByName(string name)
    {
      var startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), name);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        Scenario returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          returnValue = entity.GetScenarioByName(name);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, name);

        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, name);
        throw;
      }
    }

    // Saves the given scenario and returns the integer the entity's SaveScenario produces; the
    // scenario object itself is logged with the request and its outcome.
    public int SaveScenario(Scenario s)
    {
      DateTime startTime = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), s);
      ScenarioEntity entity = BusinessInstances.Scenario;

      try
      {
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        int returnValue;
        lock (LockHelper.GlobalPadlock)
        {
          // The save runs under the padlock so it cannot interleave with the scenario activation
          // and lookup operations above, which lock the same object.
          returnValue = entity.SaveScenario(s);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), startTime, ReturnType.Value, returnValue, s);
        
        return returnValue;
      }
      catch (Exception exception)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), startTime, exception, s);
        throw;
      }
    }
#endregion
  }
}
