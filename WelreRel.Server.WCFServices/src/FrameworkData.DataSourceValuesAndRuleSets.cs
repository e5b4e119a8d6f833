/*
 * Exposes data sources, their collected values and entity rule sets as service operations, and
 * evaluates rules and rule sets against collected values. Every method follows the same path:
 * record a start time, log the request, call a business instance or static helper while holding
 * LockHelper.GlobalPadlock, then log completion with the result (or only its count for
 * collections) and return it. If anything in the try block fails, the failure is logged with the
 * same start time and the exception is rethrown. The shared padlock is the one piece of state
 * these methods hold in common, so no two of their business calls run at the same time.
 */
namespace WelreRel.Server.WCFServices
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;

  using WelreRel.Common.Contracts;
  using WelreRel.Common.Entities;
  using WelreRel.Common.Helpers;
  using WelreRel.Common.Helpers.ExternalData;
  using WelreRel.Server.BusinessAccess.DataCollection;
  using WelreRel.Server.BusinessAccess.DataCollection.Factories;
  using WelreRel.Server.BusinessAccess.Helpers;

  public sealed partial class FrameworkData : ServiceShell,
                      IFrameworkService,
    Common.Contracts.Framework.Settings.ICalendarDateDefinitionContract,
    Common.Contracts.Framework.Settings.ISystemSettingContract,
    Common.Contracts.Framework.States.ISystemStateContract,
    Common.Contracts.Framework.Devices.IDeviceContract,
    Common.Contracts.Framework.Devices.IDeviceGroupContract,
    Common.Contracts.Framework.Devices.IDeviceModeContract,
    Common.Contracts.Framework.Devices.IDeviceStateContract,
    Common.Contracts.Framework.Devices.IDeviceTypeContract,
    Common.Contracts.Framework.Devices.IDeviceActionContract,
    Common.Contracts.Framework.Registry.IRegistryContract,
    Common.Contracts.Framework.PlatformStore.IPlatformStoreContract,
    Common.Contracts.Framework.Schedules.IScheduleContract,
    Common.Contracts.Framework.Schedules.IScheduleEntryContract,
    Common.Contracts.Framework.States.ISystemTimeContract,
    Common.Contracts.Framework.SunCalc.ISunCalcContract,
    Common.Contracts.Framework.Pools.IEntityPoolContract,
    Common.Contracts.Framework.Version.IVersionContract,
    Common.Contracts.Framework.Logs.IEntityLogContract,
    Common.Contracts.Framework.Scenarios.IScenarioContract,
    Common.Contracts.Framework.Synchronization.IStateSyncContract,
    Common.Contracts.Framework.ExternalData.IDataSourceContract,
    Common.Contracts.Framework.ExternalData.IDataSourceValueContract,
    Common.Contracts.Framework.Rules.IEntityRuleSetContract,
    Common.Contracts.Framework.ExternalData.ITemperaturNuDataSourceContract,
    Common.Contracts.Framework.Postpone.IPostponeContract,
    Common.Contracts.Framework.Licensing.ILicensingContract,
    Common.Contracts.Framework.Environment.IEnvironmentContract,
    Common.Contracts.Framework.CentralHub.ICentralHubContract,
    Common.Contracts.Framework.Monitoring.IEventMonitoringContract,
    Common.Contracts.Framework.Devices.IPeripheralDeviceContract,
    Common.Contracts.Framework.Modes.IScheduleModeContract
  {
    // Deletes all the given data sources in one business call and forwards option unchanged; the
    // bool comes straight from the business layer and is neither checked nor altered here.
    public bool DeleteDataSourcesByIdWithOptions(int[] dataSourceIds, DeletionOption option)
    {
      // Captured before the padlock is requested, so the start handed to the completion and
      // failure logs comes before any wait for the lock.
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      // Resolved before the try block, so an exception while fetching the instance skips
      // LogServiceRequestFailed; everything from the lock onward is covered by the catch.
      var businessInstance = BusinessInstances.DataSource;

      try
      {
        bool result;
        // Written before the lock statement, so this entry comes before any wait on the padlock
        // rather than marking the moment the lock is held.
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        // Every method here locks the same LockHelper.GlobalPadlock, so their business calls never
        // overlap, and each also waits on any other code that locks that object.
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.DeleteDataSourcesByIdWithOptions(dataSourceIds, option);
        }
        // Reached only on success; if the call inside the lock throws, the lock statement still
        // releases the padlock, but this entry is skipped and control goes straight to the catch.
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // Completion is logged after the padlock is released, so the time spent logging does not
        // add to other requests' wait for the lock.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        // A bare throw rethrows the same exception with its original stack trace after the failure
        // is logged, so callers receive the business layer's error unchanged.
        throw;
      }
    }

    // includeLastValueData is passed through untouched; whether last-value data is attached to the
    // returned DataSource is decided by the business layer.
    public DataSource GetDataSourceById(int id, bool includeLastValueData)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessInstances.DataSource;

      try
      {
        DataSource result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetDataSourceById(id, includeLastValueData);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // Same wrapper as the id lookup, keyed by name instead; name reaches the business layer
    // exactly as given, with no trimming or null check here.
    public DataSource GetDataSourceByName(string name, bool includeLastValueData)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessInstances.DataSource;

      try
      {
        DataSource result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetDataSourceByName(name, includeLastValueData);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    public DataSourceValue[] GetDataSourceValuesByDataSourceIdAndPeriod(int dataSourceId, DateTime fromDate, DateTime toDate)
    {
      DateTime start = DateTime.Now;
      // Unlike the lookups above, this method passes its arguments to the request logs, so the
      // data source id and both period bounds appear in the initialized, completed and failed
      // entries.
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), dataSourceId, fromDate, toDate);

      var businessInstance = BusinessInstances.DataSource;

      try
      {
        DataSourceValue[] result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // The period bounds go to the business layer as given; nothing here checks that fromDate
          // is earlier than toDate.
          result = businessInstance.GetDataSourceValuesByDataSourceIdAndPeriod(dataSourceId, fromDate, toDate);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // For array results only the element count is logged (result.Length), not the values
        // themselves.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length, dataSourceId, fromDate, toDate);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, dataSourceId, fromDate, toDate);

        throw;
      }
    }

    public DataSourceValue[] GetDataSourceValuesByDataSourceId(int id, int maxNumberOfValues)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), id);

      var businessInstance = BusinessInstances.DataSource;

      try
      {
        DataSourceValue[] result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // All values for the data source are loaded first and trimmed only afterwards, so the
          // full set is fetched even when few are returned.
          result = businessInstance.GetDataSourceValuesByDataSourceId(id);

          // Example with 10 values: maxNumberOfValues 3 returns the 3 with the latest Timestamp;
          // -1, -5, 10 or 20 keep all 10 in the business layer's order; 0 yields an empty array.
          // Sorting happens only when values are actually dropped.
          if (maxNumberOfValues > -1 && maxNumberOfValues < result.Length)
          {
            // The result is ordered newest first only in this branch; OrderByDescending is a
            // stable sort, so values sharing a Timestamp keep their original relative order before
            // Take cuts the list.
            result = result.OrderByDescending(v => v.Timestamp).Take(maxNumberOfValues).ToArray();
          }
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        // The logged count is taken after trimming, so it matches what the caller receives rather
        // than what the business layer returned.
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length, id);
        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, id);

        throw;
      }
    }

    // No business instance is involved: the template comes from the static
    // DataSourceTemplateFactory, yet the call is still made under the global padlock like every
    // other operation here.
    public DataSource GetDataSourceTemplateByTypeName(string typeName)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), typeName);

      try
      {
        DataSource result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // typeName is forwarded unchanged; the factory alone decides what an unknown or empty
          // type name produces.
          result = DataSourceTemplateFactory.CreateTemplate(typeName);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, typeName);
        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, typeName);

        throw;
      }
    }

    public string[] GetDataSourceTypeNames()
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());
      try
      {
        string[] result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // The names come from the static DataSourceHelper rather than a business instance; only
          // their count goes into the completion log.
          result = DataSourceHelper.GetDataSourceTypeNames();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // No parameter narrows this query and no limit is applied here, unlike the per-data-source
    // query that can cap the number of values.
    public DataSourceValue[] GetDataSourceValues()
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      // Uses the DataSourceValue business instance, a separate entry on BusinessInstances from the
      // DataSource instance used by the lookups above.
      var businessInstance = BusinessInstances.DataSourceValue;

      try
      {
        DataSourceValue[] result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetDataSourceValues();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Length);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // The value being saved is logged both on entry and on completion, together with the int the
    // business layer returns.
    public int SaveDataSourceValue(DataSourceValue d)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), d);

      var businessInstance = BusinessInstances.DataSourceValue;

      try
      {
        int result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // The source type is fixed to SourceType.Framework, so every value saved through this
          // method reaches the business layer tagged the same way.
          result = businessInstance.SaveDataSourceValue(d, BusinessAccess.SourceType.Framework);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, d);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, d);

        throw;
      }
    }

    // The id is not passed to the request logs, so entries for this delete show only the returned
    // bool, not which value was targeted.
    public bool DeleteDataSourceValueById(int id)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessInstances.DataSourceValue;

      try
      {
        bool result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.DeleteDataSourceValueById(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // Returns whatever the business layer yields for the id; this wrapper does not check for a
    // missing value.
    public DataSourceValue GetDataSourceValueById(int id)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessInstances.DataSourceValue;

      try
      {
        DataSourceValue result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetDataSourceValueById(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // Reads through the DataSource business instance even though it returns a DataSourceValue;
    // skipInvalidValues is forwarded, and what counts as invalid is decided there.
    public DataSourceValue GetDataSourceValueLastCollectedByDataSourceId(int dataSourceId, bool skipInvalidValues)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessInstances.DataSource;

      try
      {
        DataSourceValue result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetDataSourceValueLastCollectedByDataSourceId(dataSourceId, skipInvalidValues);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, dataSourceId, skipInvalidValues);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, dataSourceId, skipInvalidValues);

        throw;
      }
    }

    public List<EntityRuleSet> GetEntityRuleSets()
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessAccess.BusinessInstances.EntityRuleSet;

      try
      {
        List<EntityRuleSet> result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // ToList builds a new List while the padlock is still held, so enumerating the business
          // layer's result finishes before the lock is released.
          result = businessInstance.GetEntityRuleSets().ToList();
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Count);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    public EntityRuleSet GetEntityRuleSetById(int id)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessAccess.BusinessInstances.EntityRuleSet;

      try
      {
        EntityRuleSet result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetEntityRuleSetById(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // The rule set is logged on entry and completion alongside the int returned by the business
    // layer.
    public int SaveEntityRuleSet(EntityRuleSet ers)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), ers);

      var businessInstance = BusinessAccess.BusinessInstances.EntityRuleSet;

      try
      {
        int result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.SaveEntityRuleSet(ers);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, ers);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, ers);

        throw;
      }
    }

    // As with the other deletes by id, the id itself is not logged; the bool is returned exactly
    // as the business layer reports it.
    public bool DeleteEntityRuleSetById(int id)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessAccess.BusinessInstances.EntityRuleSet;

      try
      {
        bool result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.DeleteEntityRuleSetById(id);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex);

        throw;
      }
    }

    // Both id and typeName are forwarded and logged; the List from the business layer is returned
    // directly, without the ToList step the unfiltered query performs.
    public List<EntityRuleSet> GetEntityRuleSetsByEntityIdAndEntityTypeName(int id, string typeName)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod());

      var businessInstance = BusinessAccess.BusinessInstances.EntityRuleSet;

      try
      {
        List<EntityRuleSet> result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          result = businessInstance.GetEntityRuleSetsByEntityIdAndEntityTypeName(id, typeName);
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Array, result.Count, id, typeName);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, id, typeName);

        throw;
      }
    }

    // Evaluates one rule against the values collected so far, as of now.
    public bool GetRuleEvaluationResult(EntityRule er)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), er);

      var businessInstance = BusinessInstances.RuleSetEvaluation;

      try
      {
        bool result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // The reference time is a fresh DateTime.Now taken inside the lock, not start, so a wait
          // for the padlock moves it later; only the Fulfilled flag of the evaluation result is
          // returned.
          result = businessInstance.Evaluate(er, DateTime.Now).Fulfilled;
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, er);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, er);

        throw;
      }
    }

    // Evaluates a whole rule set against the values collected so far, as of now.
    public bool GetRuleSetEvaluationResult(EntityRuleSet ers)
    {
      DateTime start = DateTime.Now;
      LogServiceRequestInitialized(MethodBase.GetCurrentMethod(), ers);

      var businessInstance = BusinessInstances.RuleSetEvaluation;

      try
      {
        bool result;
        LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
        lock (LockHelper.GlobalPadlock)
        {
          // Calls the Evaluate overload that takes an EntityRuleSet with the same fresh
          // DateTime.Now; as for a single rule, any detail in the evaluation result besides
          // Fulfilled is dropped here.
          result = businessInstance.Evaluate(ers, DateTime.Now).Fulfilled;
        }
        LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
        LogServiceRequestCompleted(MethodBase.GetCurrentMethod(), start, ReturnType.Value, result, ers);

        return result;
      }
      catch (Exception ex)
      {
        LogServiceRequestFailed(MethodBase.GetCurrentMethod(), start, ex, ers);

        throw;
      }
    }
  }
}
