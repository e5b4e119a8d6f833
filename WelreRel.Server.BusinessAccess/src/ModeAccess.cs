using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using WelreRel.Common.Entities;
using System.Reflection;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Server.BusinessAccess.Cache;
using System.Collections.Concurrent;
using WelreRel.Server.BusinessAccess.Helpers;

namespace WelreRel.Server.BusinessAccess
{
  /// <summary>
  /// Provides access to device modes.
  /// </summary>
  public sealed class ModeAccess : AbstractAccess
  {
    #region Attributes & Properties

    #region Pool handling

    private static volatile PoolStatus _scheduleModesPoolStatus = PoolStatus.Uninitialized;
    private static volatile PoolStatus _scheduleModesSchedulesPoolStatus = PoolStatus.Uninitialized;

    /// <summary>
    /// Holds all <see cref="PoolStatus"/> values used by this access class.
    /// </summary>
    internal sealed class PoolStatusProperties
    {

      /// <summary>
      /// Gets our set returns the <see cref="PoolStatus"/> of <see cref="ScheduleMode"/> entities. 
      /// </summary>
      /// <value>The schedule modes.</value>
      internal static PoolStatus ScheduleModes
      {
        get
        {
          return _scheduleModesPoolStatus;
        }

        set
        {
          // The old value is captured before assigning so the transition is logged from old to
          // new.
          PoolStatus oldValue = _scheduleModesPoolStatus;
          _scheduleModesPoolStatus = value;
          Type type = MethodBase.GetCurrentMethod().DeclaringType;
          LogPoolStatusSet(oldValue, value, (type == null ? "N/A" : type.Name), typeof(ScheduleMode));
        }
      }

      /// <summary>
      /// Gets our set returns the <see cref="PoolStatus"/> of <see cref="ScheduleModeSchedule"/> links. 
      /// </summary>
      /// <value>The schedule modes schedules.</value>
      internal static PoolStatus ScheduleModesSchedules
      {
        get
        {
          return _scheduleModesSchedulesPoolStatus;
        }

        set
        {
          PoolStatus oldValue = _scheduleModesSchedulesPoolStatus;
          _scheduleModesSchedulesPoolStatus = value;
          Type type = MethodBase.GetCurrentMethod().DeclaringType;
          LogPoolStatusSet(oldValue, value, (type == null ? "N/A" : type.Name), typeof(ScheduleModeSchedule));
        }
      }

      /// <summary>
      /// Sets all pool status objects held back to <see cref="PoolStatus.Uninitialized"/>. To be used by external classes when there is the need to haul everything out.
      /// </summary>
      internal static void SetAllToUninitialized()
      {
        ScheduleModes = PoolStatus.Uninitialized;
        ScheduleModesSchedules = PoolStatus.Uninitialized;
      }
    }


    /// <summary>
    /// Gets or sets a value indicating the current state of the enclosing classes pool collections. The pool collection refers to the collections that contains the entities handled by the 
    /// <see cref="ModeAccess"/> class.
    /// </summary>
    /// <value>
    /// The state of the pool collection.
    /// </value>
    internal static PoolStatus PoolCollectionStatus { get; set; }

    #endregion
    #endregion

    #region Static Ctor, Ctor's and InitializePools()

    /// <summary>
    /// Pools are filled when the type is first used. A failure is logged as critical and rethrown,
    /// which makes the type unusable.
    /// </summary>
    static ModeAccess()
    {
      try
      {
        if (PoolCollectionStatus == PoolStatus.Uninitialized)
          new ModeAccess().InitializePools();
      }
      catch (Exception ex)
      {
        LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
        throw;
      }
    }

    public ModeAccess()
    {
      try
      {
        // This repeats the static check because PoolSetAllToUninitialized-style resets can set the
        // status back to Uninitialized after the static constructor ran.
        if (PoolCollectionStatus == PoolStatus.Uninitialized)
          InitializePools();
      }
      catch (Exception ex)
      {
        LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(ex));
        throw;
      }
    }

    protected override void InitializePools()
    {
      // Re-entry guard: InitializePools calls BusinessInstances whose constructors call back here,
      // and status Initializing stops that loop.
      if (PoolCollectionStatus != PoolStatus.Uninitialized)
        return;

      PoolCollectionStatus = PoolStatus.Initializing;
      var tString = GetType().Name;

      if (EntityPool.PoolingEnabled)
      {
        //schedule modes
        if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(ScheduleMode)))
        {
          ModeAccess.PoolStatusProperties.ScheduleModes = PoolStatus.Initializing;
          var sModeEntity = BusinessInstances.ScheduleMode;
          var entity = sModeEntity.GetScheduleModes();

          // The pool is refilled only when rows exist, but the marker is stamped and the status
          // opened for business even for an empty table.
          if (entity.Length > 0)
          {

            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", tString, entity[0].GetType().Name));
            EntityPool.FreeAndRefillPool(entity, typeof(ScheduleMode));
            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", tString, entity[0].GetType().Name));
          }
          EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleMode), AbstractAccess.GetEntityMarkerFromDB(typeof(ScheduleMode)));
          ModeAccess.PoolStatusProperties.ScheduleModes = PoolStatus.OpenForBusiness;
        }
        else
        {
          ModeAccess.PoolStatusProperties.ScheduleModes = PoolStatus.Disabled;
        }

        //schedule modes schedules

        if (EntityPool.PoolingOfSpecificEntityEnabled(typeof(ScheduleModeSchedule)))
        {
          ModeAccess.PoolStatusProperties.ScheduleModesSchedules = PoolStatus.Initializing;
          var scModesSchModeEntity = BusinessInstances.ScheduleModeSchedule;
          var entity = scModesSchModeEntity.GetScheduleModesSchedules();

          if (entity.Length > 0)
          {

            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initializing pooling for {0}, {1}.", tString, entity[0].GetType().Name));
            EntityPool.FreeAndRefillPool(entity, typeof(ScheduleModeSchedule));
            LogHelper.Logger.LogDebug("BusinessAccess - Pooling", string.Format("Initialization of pooling for {0}, {1} complete.", tString, entity[0].GetType().Name));
          }
          EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleModeSchedule), AbstractAccess.GetEntityMarkerFromDB(typeof(ScheduleModeSchedule)));
          ModeAccess.PoolStatusProperties.ScheduleModesSchedules = PoolStatus.OpenForBusiness;
        }
        else
        {
          ModeAccess.PoolStatusProperties.ScheduleModesSchedules = PoolStatus.Disabled;
        }

        PoolCollectionStatus = PoolStatus.OpenForBusiness;
      }
      else
      {
        ModeAccess.PoolStatusProperties.ScheduleModesSchedules = PoolStatus.Disabled;
        ModeAccess.PoolStatusProperties.ScheduleModes = PoolStatus.Disabled;
        LogHelper.Logger.LogStatus("BusinessAccess - Pooling", string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", tString));
        PoolCollectionStatus = PoolStatus.Disabled;
      }
    }
    #endregion

    #region Nested types


    #region ScheduleModeEntity

    /// <summary>
    /// Provides business access to <see cref="ScheduleMode"/> entities.
    /// </summary>
    public class ScheduleModeEntity : AbstractEntityAccess
    {
      private int? _scheduleModeCount;

      internal ScheduleModeEntity()
      {
        if (PoolCollectionStatus == PoolStatus.Uninitialized)
          new ModeAccess().InitializePools();
      }

      /// <summary>
      /// Gets if there are any schedule modes defined (applicable ones according to pool state) at all. Based on <see cref="ScheduleModeCount"/>.
      /// </summary>
      /// <value>The has schedule modes.</value>
      public bool HasScheduleModes
      {
        get
        {
          return ScheduleModeCount > 0;
        }
      }

      /// <summary>
      /// Gets or sets the count of existing schedule modes.
      /// </summary>
      /// <value>
      /// The schedule mode count.
      /// </value>
      public int ScheduleModeCount
      {
        get
        {
          // The count is computed lazily from GetScheduleModes and then cached. It is refreshed on
          // every database read in GetScheduleModes.
          if (!_scheduleModeCount.HasValue)
          {
            _scheduleModeCount = GetScheduleModes().Length;
          }
          return _scheduleModeCount.Value;
        }
        set
        {
          _scheduleModeCount = value;
        }
      }

      /// <summary>
      /// Gets the schedules by schedule mode id and device id. Screens, variable screens and slides are included. What entities are returned for a given device depends on the
      /// id passed. Enter a positive id for a specified schedule mode. By doing this all schedules for the device will be returned that are either explicitly connected to the given
      /// schedule mode or generically used whether the device is active or not (generic time based screens and screens of this kind). That means that for positive ids the returned
      /// returned collection will differ depending in what schedule mode that is active. These schedules are all shared by all mode connected devices. If screens belonging
      /// to variable screens are returned only those who live in the variable screens that are connected to the given device will be returned. Additionally all unconnected
      /// schedules of this nature will be returned too since they are shared with all devices (yes even those that are not full blown mode supporting)! Enter a negative schedule
      /// mode id to return all schedules that a given device could possible participate in regardless of mode. The current schedule mode is not considered for negative ids.
      /// The negative scheme is mainly of interest for displaying devices details i.e instead of generically presenting all schedules presenting just schedules that are 
      /// related to the device or all schedules for mode x. 
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <param name="deviceId">The device id.</param>
      /// <returns>A list containing schedules for a given device either according to mode or just in general</returns>
      public Schedule[] GetSchedulesByScheduleModeIdAndDeviceId(int scheduleModeId, int deviceId)
      {

        IEnumerable<Schedule> schedules;
        IEnumerable<GroupSchedule> groupSchedules;
        var deviceSchedules = BusinessInstances.Schedule.GetSchedulesByDeviceId(deviceId);
        var deviceGroupSchedules = BusinessInstances.GroupSchedule.GetSchedulesByDeviceId(deviceId);

        var schedulesNotConnected = GetSchedulesNotExplicitlyConnectedToScheduleMode(ScheduleType.All);


        // Only exactly -1 selects the mode-independent path that returns every schedule of the
        // device. Any other id, including other negatives, is filtered by its links.
        if (scheduleModeId != -1)
        {
          var schedulesModes = BusinessInstances.ScheduleModeSchedule.GetScheduleModeSchedulesByScheduleModeId(scheduleModeId);
          // A device schedule is kept when it is linked to this mode or is linked to no mode at
          // all. For example, with links to schedules {4, 7} and unlinked schedule 9, device
          // schedules {4, 5, 9} give {4, 9}.
          schedules = deviceSchedules.Where(entry => schedulesModes.Any(link => link.ScheduleId == entry.ID) || schedulesNotConnected.Any(link => link.ID == entry.ID));
          groupSchedules = deviceGroupSchedules.Where(entry => schedulesModes.Any(link => link.ScheduleId == entry.ID) || schedulesNotConnected.Any(link => link.ID == entry.ID));
        }
        else
        {
          schedules = deviceSchedules;
          groupSchedules = deviceGroupSchedules;
        }

        var finalList = new List<Schedule>(5);
        finalList.AddRange(schedules);
        // Regular schedules come first and group schedules after them.
        finalList.AddRange(groupSchedules.ToArray());

        return finalList.ToArray();
      }

      /// <summary>
      /// Gets all schedules, both regular schedules and group schedules, by schedule mode id.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <returns></returns>
      public Schedule[] GetSchedulesByScheduleModeId(int scheduleModeId)
      {
        return GetSchedulesByScheduleModeId(scheduleModeId, ScheduleType.All);
      }

      /// <summary>
      /// Gets the schedules by schedule mode id. Depending on the scheduleType parameter only type of schedules are returned i.e. both regular schedules and group schedules or
      /// just one or the other.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <param name="scheduleType">Type of the schedule.</param>
      /// <returns></returns>
      public Schedule[] GetSchedulesByScheduleModeId(int scheduleModeId, ScheduleType scheduleType)
      {
        var schedulesModes = BusinessInstances.ScheduleModeSchedule.GetScheduleModeSchedulesByScheduleModeId(scheduleModeId);
        var schBiz = BusinessInstances.Schedule;
        var gSchBiz = BusinessInstances.GroupSchedule;
        var finalList = new List<Schedule>();
        // Each link is resolved through the business layer matching its kind. A link whose type is
        // excluded by scheduleType yields null and falls into the missing-schedule branch below.
        foreach (var link in schedulesModes)
        {
          Schedule sch = null;
          //if group schedule
          var gScheduleFound = schBiz.IsGroupSchedule(link.ScheduleId);
          if (gScheduleFound)
          {
            if ((scheduleType & ScheduleType.GroupSchedule) == ScheduleType.GroupSchedule)
            {
              sch = gSchBiz.GetScheduleById(link.ScheduleId);
            }
          }
          //regular schedule
          else
          {
            if ((scheduleType & ScheduleType.DeviceSchedule) == ScheduleType.DeviceSchedule)
            {
              sch = schBiz.GetScheduleById(link.ScheduleId);
            }
          }

          if (sch == null)
          {
            // The allowance bag limits this warning per schedule mode id so repeated reads do not
            // flood the log.
            if (LogHelper.AllowanceBag.AllowedToLog(typeof(Schedule), scheduleModeId))
            {
              LogHelper.Logger.LogWarning("BusinessAccess - Devices", string.Format("ScheduleMode with id {0} is bound to an nonexisting schedule.", scheduleModeId));
              LogHelper.AllowanceBag.SignalizeLogged(typeof(Schedule), scheduleModeId);
            }
          }
          else
            finalList.Add(sch);
        }
        // Schedules linked to no mode belong to every mode, so they are appended after the
        // explicitly linked ones.
        var addSchedules = GetSchedulesNotExplicitlyConnectedToScheduleMode(scheduleType);
        finalList.AddRange(addSchedules);
        return finalList.ToArray();
      }

      /// <summary>
      /// Gets the schedules that are not explicitly connected to any schedule mode. Depending on the scheduleType parameter only type of schedules are returned
      /// i.e. both regular schedules and group schedules or just one or the other.
      /// </summary>
      /// <param name="scheduleType">Type of the schedule.</param>
      /// <returns></returns>
      private IEnumerable<Schedule> GetSchedulesNotExplicitlyConnectedToScheduleMode(ScheduleType scheduleType)
      {
        var groupSchedules = BusinessInstances.GroupSchedule.GetSchedules();
        var allSchedules = BusinessInstances.Schedule.GetSchedules();
        // This is the set of schedule ids that have at least one mode link. It is enumerated again
        // for every schedule checked.
        var scheduleModesSchedules = BusinessInstances.ScheduleModeSchedule.GetScheduleModesSchedules().Select(entry => entry.ScheduleId);

        var finalList = new List<Schedule>();
        if ((scheduleType & ScheduleType.GroupSchedule) == ScheduleType.GroupSchedule)
          finalList.AddRange(groupSchedules.Where(entry => !scheduleModesSchedules.Contains(entry.ID)).ToArray());

        if ((scheduleType & ScheduleType.DeviceSchedule) == ScheduleType.DeviceSchedule)
          finalList.AddRange(allSchedules.Where(entry => !scheduleModesSchedules.Contains(entry.ID)));

        return finalList;
      }

      /// <summary>
      /// Gets the schedule modes by schedule id.
      /// </summary>
      /// <param name="scheduleId">The schedule id.</param>
      /// <param name="projectNonConnectedScheduleAsConnectedToAllModes">if set to <c>true</c> then a schedule that is not connected to any schedule at all (i.e those
      /// that are generic) will be returned as tied to any possible to schedule mode existing. If set to false by consequence the returned array will be empty for such
      /// schedules.</param>
      /// <returns></returns>
      public ScheduleMode[] GetScheduleModesByScheduleId(int scheduleId, bool projectNonConnectedScheduleAsConnectedToAllModes)
      {
        var scSchModeEntity = BusinessInstances.ScheduleModeSchedule;

        var links = scSchModeEntity.GetScheduleModeSchedulesByScheduleId(scheduleId);
        var schModes = new List<ScheduleMode>(links.Length);

        // A schedule with no links is generic. The flag decides whether that means all modes or
        // none.
        if (links.Length == 0)
        {
          if (projectNonConnectedScheduleAsConnectedToAllModes)
            return BusinessInstances.ScheduleMode.GetScheduleModes();
          else
            return new ScheduleMode[0];
        }

        foreach (var link in links)
        {
          // A link to a mode that no longer exists is treated as corrupt state and throws rather
          // than being skipped.
          var curScheduleMode = GetScheduleModeById(link.ScheduleModeId);
          if (curScheduleMode == null)
          {
            var msg = string.Format("Attempted to get schedule mode with id {0} tied to schedule with id {1} but the schedule mode does not exist or is not a ordinary schedule.", link.ScheduleModeId, scheduleId);
            LogHelper.Logger.LogError("BusinessAccess - Schedules", msg);
            throw new InvalidOperationException(msg);
          }
          // Duplicate links to the same mode are reduced to one entry.
          if (schModes.FindIndex(sch => sch.ID == curScheduleMode.ID) == -1)
            schModes.Add(curScheduleMode);
        }

        return schModes.ToArray();
      }

      /// <summary>
      /// Gets the active schedule mode.
      /// </summary>
      /// <returns></returns>
      public ScheduleMode GetActiveScheduleMode()
      {

        var entities = GetScheduleModes();

        if (entities == null || entities.Length == 0)
          return null;



        // Only one mode may be active at a time. When several are active, the first in the list
        // order is kept and every other one is made inactive in the database, so calling this
        // getter can itself write data.
        var activeModes = entities.Where(s => s.Active).ToList();

        var nrOfActive = activeModes.Count();
        if (nrOfActive > 1)
        {
          var msg = string.Format("More than one active schedule mode was found. This state is not allowed. The first active schedule mode, {0}, will be returned and all other schedule modes set as inactive.", activeModes.ElementAt(0).ID);
          LogHelper.Logger.LogWarning("BusinessAccess - Schedule Modes", msg);

          // The loop starts at 1 so the kept mode, at index 0, is never set inactive.
          for (var i = 1; i < nrOfActive; i++)
            SetScheduleModeInactive(activeModes.ElementAt(i).ID);
        }
        else if (nrOfActive == 0)
          return null;

        return activeModes.ElementAt(0);
      }

      /// <summary>
      /// Sets the schedule mode inactive.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      public void SetScheduleModeInactive(int scheduleModeId)
      {
        try
        {
          if (LogHelper.DebugLogging)
          {
            LogHelper.Logger.LogDebug("BusinessAccess - Schedule Modes", String.Format("Setting schedule mode with id {0} to inactive.", scheduleModeId));
          }
          DataInstances.ScheduleMode.SetScheduleModeActive(scheduleModeId, false);
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleMode>(EntityPoolDataAccessInstance);
        }
      }

      /// <summary>
      /// Sets the schedule mode active.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      public void SetScheduleModeActive(int scheduleModeId)
      {

        // The previously active mode is read before the change. It decides whether this is a real
        // change, which gets a log entry and a plugin event, and it supplies the previous id for
        // both.
        var curActiveMode = GetActiveScheduleMode();

        try
        {
          if (LogHelper.DebugLogging)
          {
            LogHelper.Logger.LogDebug("BusinessAccess - Schedule Modes", String.Format("Activating schedule mode with id {0}.", scheduleModeId));
          }
          // Only the target mode is set active here, and other modes are not touched. The
          // single-active rule is restored later by GetActiveScheduleMode.
          DataInstances.ScheduleMode.SetScheduleModeActive(scheduleModeId, true);
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleMode>(EntityPoolDataAccessInstance);
          // Re-activating the mode that is already active writes no log entry and raises no
          // OnScheduleModeChanged. The store update and re-evaluation below still run.
          if (curActiveMode == null || curActiveMode.ID != scheduleModeId)
          {
            var logBiz = BusinessInstances.EntityLogEntry;
            logBiz.SaveEntityLogEntry(
              new EntityLogEntry
              {
                EntityID = scheduleModeId,
                Date = DateTime.Now,
                EntityType = typeof(ScheduleMode).Name,
                Operation = "ActiveScheduleModeChanged",
                OperationRelatedID = (curActiveMode != null && curActiveMode.ID != scheduleModeId) ? curActiveMode.ID.ToString(CultureInfo.InvariantCulture) : null,
                AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
              });


            var sModeEntity = BusinessInstances.ScheduleMode;
            PluginHost.ModeEvents.OnScheduleModeChanged(sModeEntity, scheduleModeId, curActiveMode == null ? (int?)null : curActiveMode.ID);
          }
          // These steps run even when the data call throws, so StaticStore can show the requested
          // id although the database was not changed.
          StaticStore.ActiveScheduleModeId = scheduleModeId;
          IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Gets the Schedule modes.
      /// </summary>
      /// <returns></returns>
      public virtual ScheduleMode[] GetScheduleModes()
      {

        // The database is read whenever the pool is not open for business or the entity marker
        // shows the pooled copy is out of date. Otherwise the pooled entities are returned.
        if (PoolStatusProperties.ScheduleModes == PoolStatus.Initializing || PoolStatusProperties.ScheduleModes == PoolStatus.Disabled || PoolStatusProperties.ScheduleModes == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(ScheduleMode)))
        {
          var data = DataInstances.ScheduleMode.GetScheduleModes();
          var list = new ScheduleMode[data.ScheduleModes.Count];

          for (var i = 0; i < list.Length; i++)
          {
            list[i] = GetEntityFromDataRow(data.ScheduleModes[i]);
          }

          // FlagAndUpdatePool may change the pool status. The marker is stamped only when pooling
          // did not end up disabled.
          PoolStatusProperties.ScheduleModes = FlagAndUpdatePool(typeof(ScheduleMode), list, PoolStatusProperties.ScheduleModes);
          if (PoolStatusProperties.ScheduleModes != PoolStatus.Disabled)
            EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleMode), AbstractAccess.GetEntityMarkerFromDB(typeof(ScheduleMode)));
          // Every database read refreshes the cached count that HasScheduleModes and the
          // first-mode rule in SaveScheduleMode rely on.
          ScheduleModeCount = list.Length;

          // StaticStore.ActiveScheduleModeId is set to -1 when no modes exist. When modes exist
          // but none is active, it keeps its previous value.
          if (list.Length > 0)
          {
            //if there is an active one update the static store
            var activeOne = list.FirstOrDefault(entry => entry.Active);
            if (activeOne != null)
              StaticStore.ActiveScheduleModeId = activeOne.ID;
          }
          else
          {
            StaticStore.ActiveScheduleModeId = -1;
          }

          InvocationEvalStateHelper.ForceEval();
          return list;
        }
        else
        {
          // The pool returns an untyped array, so it is copied element by element into a
          // ScheduleMode array of the same length.
          var objects = EntityPool.GetAllFromPool(typeof(ScheduleMode));
          var filteredObjects = new ScheduleMode[objects.Length];
          objects.CopyTo(filteredObjects, 0);
          return filteredObjects;
        }
      }

      /// <summary>
      /// Gets the schedule mode with the supplied id.
      /// </summary>
      /// <param name="id">The id.</param>
      /// <returns>The <see cref="ScheduleMode"/> having the supplied id or null if ScheduleMode is not found.</returns>
      public ScheduleMode GetScheduleModeById(int id)
      {
        var schMode = GetScheduleModes();

        if (schMode == null)
          return null;

        // SingleOrDefault throws when two modes share the id, the name or the abbreviation. The
        // save checks exist to keep names and abbreviations unique.
        return schMode.SingleOrDefault(ut => ut.ID == id);
      }

      /// <summary>
      /// Gets the schedule mode with the supplied name.
      /// </summary>
      /// <param name="name">The name.</param>
      /// <returns>The <see cref="ScheduleMode"/> having the supplied name or null if Schedule Mode is not found.</returns>
      public ScheduleMode GetScheduleModeByName(string name)
      {
        var schMode = GetScheduleModes();

        if (schMode == null || name == null)
          return null;

        return schMode.SingleOrDefault(ut => ut.Name == name);
      }

      /// <summary>
      /// Gets the schedule mode with the supplied abbreviation.
      /// </summary>
      /// <param name="abbrev">The abbreviation.</param>
      /// <returns>The <see cref="ScheduleMode"/> having the supplied abbreviation or null if schedule mode is not found.</returns>
      public ScheduleMode GetScheduleModeByAbbreviation(string abbrev)
      {
        var schMode = GetScheduleModes();

        if (schMode == null || abbrev == null)
          return null;

        return schMode.SingleOrDefault(ut => ut.Abbreviation == abbrev);
      }

      /// <summary>
      /// Saves the schedule mode. If the provided id is zero the schedule mode is interpreted as being a new one and will be saved as such. If an id is given
      /// the schedule mode will be updated. To delete a schedule mode call <see cref="DeleteScheduleModeById"/>. When saving a schedule mode either the name 
      /// should be supplied or both the name and abbreviation. If only an abbreviation is supplied an exception will be thrown.
      /// </summary>
      /// <param name="scheduleMode">The schedule mode.</param>
      /// <returns>The id of the updated or inserted schedule mode.</returns>
      public int SaveScheduleMode(ScheduleMode scheduleMode)
      {
        // An ID below 1 marks a new schedule mode, so both 0 and negative ids are inserted rather
        // than updated.
        var isNew = scheduleMode.ID < 1;
        var saveResult = -1;
        // The active mode is read before any change so it can be made inactive below and recorded
        // as OperationRelatedID in the log entry written in the finally block.
        var currentActiveMode = GetActiveScheduleMode();

        // The first schedule mode ever saved is always stored as enabled and active, whatever the
        // caller passed, so that once any mode exists there is one to be active. ScheduleModeCount
        // is cached, so this check relies on GetScheduleModes having refreshed it.
        if (ScheduleModeCount == 0)
        {
          if (!scheduleMode.Enabled)
          {
            LogHelper.Logger.LogInfo("BusinessAccess - Schedule Modes", "First schedule mode is saved, but set to disabled by the caller. Overriding and setting to enabled.");
            scheduleMode.Enabled = true;
          }
          LogHelper.Logger.LogInfo("BusinessAccess - Schedule Modes", "Setting first schedule mode as active.");
          scheduleMode.Active = true;
        }

        // The data row is built after the first-mode overrides above, so Enabled and Active as
        // forced there are what gets stored.
        var data = GetDataRowFromEntity(scheduleMode);
        try
        {
          if (isNew)
          {
            // Abbreviation and name must each be unique among all modes.
            // GetScheduleModeByAbbreviation and GetScheduleModeByName return null for a null
            // argument, so a null abbreviation or name is not checked here.
            var uTemp = GetScheduleModeByAbbreviation(scheduleMode.Abbreviation);
            if (uTemp != null)
            {
              var msg = string.Format("There is already a schedule mode with the abbreviation {0}. A new schedule mode with the same abbreviation can not be saved. Update the existing schedule mode.", scheduleMode.Abbreviation);
              LogHelper.Logger.LogError("BusinessAccess - Schedule Modes", msg);
              throw new InvalidOperationException(msg);
            }
            uTemp = GetScheduleModeByName(scheduleMode.Name);
            if (uTemp != null)
            {
              var msg = string.Format("There is already a schedule mode with the name {0}. A new schedule mode with the same name can not be saved. Update the existing schedule mode.", scheduleMode.Name);
              LogHelper.Logger.LogError("BusinessAccess - Schedule Modes", msg);
              throw new InvalidOperationException(msg);

            }
          }

          // For an update, a match on abbreviation or name is a conflict only when it belongs to
          // another id. A read-only mode can never be updated. An id with no existing mode passes
          // these checks.
          if (!isNew)
          {
            var uTemp = GetScheduleModeById(scheduleMode.ID);
            if (uTemp != null && uTemp.ReadOnly)
            {
              var msg = string.Format("Schedule mode with id {0} is readonly. Schedule mode can not be saved.", scheduleMode.ID);
              LogHelper.Logger.LogError("BusinessAccess - Schedule Modes", msg);
              throw new InvalidOperationException(msg);
            }

            uTemp = GetScheduleModeByAbbreviation(scheduleMode.Abbreviation);
            if (uTemp != null && uTemp.ID != scheduleMode.ID)
            {
              var msg = string.Format("There is already a schedule mode with the abbreviation {0}. A new schedule mode with the same abbreviation can not be saved. Update the existing schedule mode.", scheduleMode.Abbreviation);
              LogHelper.Logger.LogError("BusinessAccess - Schedule Modes", msg);
              throw new InvalidOperationException(msg);
            }
            uTemp = GetScheduleModeByName(scheduleMode.Name);
            if (uTemp != null && uTemp.ID != scheduleMode.ID)
            {
              var msg = string.Format("There is already a schedule mode with the name {0}. A new schedule mode with the same name can not be saved. Update the existing schedule mode.", scheduleMode.Name);
              LogHelper.Logger.LogError("BusinessAccess - Schedule Modes", msg);
              throw new InvalidOperationException(msg);

            }
          }
          // Only one schedule mode may be active. Saving an active mode therefore makes the current
          // active one inactive, only after the duplicate and read-only checks above have passed.
          if (scheduleMode.Active && currentActiveMode != null)
          {
            SetScheduleModeInactive(currentActiveMode.ID);
          }

          // The data layer returns the id of the inserted or updated row. If a check above throws,
          // saveResult stays -1, and that is the EntityID logged in the finally block.
          saveResult = DataInstances.ScheduleMode.SaveScheduleMode(data);
          return saveResult;
        }
        finally
        {
          // The finally block always runs, even when validation throws. It invalidates the cached
          // marker so the next read reloads from the database, writes an Add or Update log entry,
          // and forces re-evaluation.
          IntraCommunicationStore.UpdateEntityMarker<ScheduleMode>(EntityPoolDataAccessInstance);
          var logBiz = BusinessInstances.EntityLogEntry;
          logBiz.SaveEntityLogEntry(
            new EntityLogEntry
            {
              EntityID = saveResult,
              Date = DateTime.Now,
              EntityType = typeof(ScheduleMode).Name,
              Operation = isNew ? "Add" : "Update",
              OperationRelatedID = currentActiveMode == null ? null : currentActiveMode.ID.ToString(CultureInfo.InvariantCulture),
              AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
            });

          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Deletes the schedule mode with the supplied id.
      /// </summary>
      /// <param name="id">The id.</param>
      /// <returns>True if deleted else false.</returns>
      public virtual bool DeleteScheduleModeById(int id)
      {
        var returnVal = false;
        try
        {
          // The finally block always invalidates the marker. The log entry and recalculation
          // happen only when a row was actually deleted.
          returnVal = DataInstances.ScheduleMode.DeleteScheduleModeById(id);
          return returnVal;
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleMode>(EntityPoolDataAccessInstance);
          if (returnVal)
          {
            var logBiz = BusinessInstances.EntityLogEntry;
            logBiz.SaveEntityLogEntry(
              new EntityLogEntry
              {
                EntityID = id,
                Date = DateTime.Now,
                EntityType = typeof(ScheduleMode).Name,
                Operation = "Delete",
                OperationRelatedID = null,
                AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
              });
            IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
            InvocationEvalStateHelper.ForceEval();
          }
        }
      }

      /// <summary>
      /// Deletes the schedule mode with the supplied id with the supplied options in place.
      /// </summary>
      /// <param name="id">The id.</param>
      /// <param name="option">The option.</param>
      /// <returns>True if deleted else false. If no schedule mode with the supplied id is found false is also returned.</returns>
      public virtual bool DeleteScheduleModeByIdWithOptions(int id, DeletionOption option)
      {
        var returnVal = true;

        // With the force option, links are deleted first. Because of the && below, the mode itself
        // is deleted only when every link deletion succeeded.
        if ((option & DeletionOption.ChildEntitiesLosingTheirParent) == DeletionOption.ChildEntitiesLosingTheirParent)
        {
          var scBiz = BusinessInstances.ScheduleModeSchedule;
          returnVal = scBiz.DeleteScheduleModeScheduleConnectionsByScheduleModeId(id);
        }

        returnVal = returnVal && DeleteScheduleModeById(id);

        return returnVal;
      }

      /// <summary>
      /// Deletes the schedule modes with the supplied ids with the supplied options in place.
      /// </summary>
      /// <param name="scheduleModeIds">The schedule mode ids.</param>
      /// <param name="option">The option.</param>
      /// <returns>True if all were specified were deleted else false. This is based on a and relation on each individual deletion.</returns>
      public virtual bool DeleteScheduleModesByIdWithOptions(int[] scheduleModeIds, DeletionOption option)
      {
        var returnVal = true;
        // Because of &&, once one deletion returns false the remaining ids are not attempted. An
        // empty array returns true.
        for (var i = 0; i < scheduleModeIds.Length; i++)
          returnVal = returnVal && DeleteScheduleModeByIdWithOptions(scheduleModeIds[i], option);

        return returnVal;
      }

      /// <summary>
      /// Gets the data row from entity.
      /// </summary>
      /// <param name="s">The s.</param>
      /// <returns></returns>
      internal static DeviceData_V11.ScheduleModesRow GetDataRowFromEntity(ScheduleMode s)
      {
        var ds = new DeviceData_V11();
        DeviceData_V11.ScheduleModesRow dr = ds.ScheduleModes.NewScheduleModesRow();

        dr.ScheduleModeID = s.ID;
        dr.ScheduleModeEnabled = s.Enabled;

        // Null name or abbreviation leaves the column unassigned in the new row rather than
        // writing null.
        if (s.Name != null)
          dr.ScheduleModeName = s.Name;
        if (s.Abbreviation != null)
          dr.ScheduleModeAbbreviation = s.Abbreviation;

        dr.ScheduleModeActive = s.Active;
        dr.ScheduleModeCanBeDeleted = s.CanBeDeleted;
        // A missing Index is stored as 0.
        dr.ScheduleModeIndex = s.Index.HasValue ? s.Index.Value : 0;
        dr.ScheduleModeEnabled = s.Enabled;
        // The parameter column is written only when at least one parameter exists.
        if (s.Parameters.Count > 0)
          dr.ScheduleModeParameters = ParameterHelper.GetParametersString(s, false);

        dr.ScheduleModeReadOnly = s.ReadOnly;

        return dr;
      }

      /// <summary>
      /// Gets the entity from data row.
      /// </summary>
      /// <param name="dr">The dr.</param>
      /// <returns></returns>
      internal static ScheduleMode GetEntityFromDataRow(DeviceData_V11.ScheduleModesRow dr)
      {
        var s = new ScheduleMode();

        s.Active = dr.ScheduleModeActive;
        s.CanBeDeleted = dr.ScheduleModeCanBeDeleted;

        // Nullable columns are checked before reading because typed DataSet accessors throw on
        // DBNull.
        s.Abbreviation = dr.IsScheduleModeAbbreviationNull() ? null : dr.ScheduleModeAbbreviation;
        s.Enabled = dr.ScheduleModeEnabled;
        s.ID = dr.ScheduleModeID;
        if (!dr.IsScheduleModeIndexNull())
          s.Index = dr.ScheduleModeIndex;
        if (!dr.IsScheduleModeNameNull())
          s.Name = dr.ScheduleModeName;
        if (!dr.IsScheduleModeParametersNull())
          s.Parameters = ParameterHelper.Parse(dr.ScheduleModeParameters, s, typeof(EntityParameter), false);

        s.ReadOnly = dr.ScheduleModeReadOnly;

        s.IsLightweight = false;
        return s;
      }
    }

    #endregion

    #region ScheduleModeScheduleEntity

    /// <summary>
    /// Provides business access to <see cref="ScheduleModeSchedule"/> entities.
    /// </summary>
    public class ScheduleModeScheduleEntity : AbstractEntityAccess
    {
      internal ScheduleModeScheduleEntity()
      {
        if (PoolCollectionStatus == PoolStatus.Uninitialized)
          new ModeAccess().InitializePools();
      }

      /// <summary>
      /// Gets the memberships based on the given schedule id.
      /// </summary>
      /// <param name="scheduleId">The schedule id.</param>
      /// <returns></returns>
      public ScheduleModeSchedule[] GetScheduleModeSchedulesByScheduleId(int scheduleId)
      {
        var list = GetScheduleModesSchedules();
        return list.Where(entry => entry.ScheduleId == scheduleId).ToArray();
      }

      /// <summary>
      /// Gets the memberships based on the given schedule mode id.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <returns></returns>
      public ScheduleModeSchedule[] GetScheduleModeSchedulesByScheduleModeId(int scheduleModeId)
      {
        var list = GetScheduleModesSchedules();
        return list.Where(entry => entry.ScheduleModeId == scheduleModeId).ToArray();
      }

      /// <summary>
      /// Gets the schedule modes schedules.
      /// </summary>
      /// <returns></returns>
      public ScheduleModeSchedule[] GetScheduleModesSchedules()
      {
        // This follows the same reload rule as GetScheduleModes: the pool is used only when it is
        // open for business and the marker is valid.
        if (PoolStatusProperties.ScheduleModesSchedules == PoolStatus.Initializing || PoolStatusProperties.ScheduleModesSchedules == PoolStatus.Disabled || PoolStatusProperties.ScheduleModesSchedules == PoolStatus.Uninitialized || !EntityMarkerValid(typeof(ScheduleModeSchedule)))
        {
          var data = DataInstances.ScheduleModesSchedules.GetScheduleModesSchedules();
          var list = new ScheduleModeSchedule[data.ScheduleModesSchedules.Count];

          for (var i = 0; i < list.Length; i++)
          {
            list[i] = GetEntityFromDataRow(data.ScheduleModesSchedules[i]);
          }

          PoolStatusProperties.ScheduleModesSchedules = FlagAndUpdatePool(typeof(ScheduleModeSchedule), list, PoolStatusProperties.ScheduleModesSchedules);
          if (PoolStatusProperties.ScheduleModesSchedules != PoolStatus.Disabled)
            EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduleModeSchedule), AbstractAccess.GetEntityMarkerFromDB(typeof(ScheduleModeSchedule)));
          InvocationEvalStateHelper.ForceEval();
          return list;
        }
        else
        {
          var objects = EntityPool.GetAllFromPool(typeof(ScheduleModeSchedule));
          var filteredObjects = new ScheduleModeSchedule[objects.Length];
          objects.CopyTo(filteredObjects, 0);
          return filteredObjects;
        }
      }

      /// <summary>
      /// Deletes the schedule mode schedule.
      /// </summary>
      /// <param name="scheduleModeSchedule">The schedule mode schedule.</param>
      /// <returns></returns>
      public bool DeleteScheduleModeSchedule(ScheduleModeSchedule scheduleModeSchedule)
      {
        var scheduleModeId = scheduleModeSchedule.ScheduleModeId;
        var scheduleId = scheduleModeSchedule.ScheduleId;
        return DeleteScheduleModeScheduleConnection(scheduleModeId, scheduleId);
      }

      /// <summary>
      /// Saves the schedule mode schedule.
      /// </summary>
      /// <param name="scheduleModeSchedule">The schedule mode schedule.</param>
      /// <returns></returns>
      public bool SaveScheduleModeSchedule(ScheduleModeSchedule scheduleModeSchedule)
      {
        var scheduleModeId = scheduleModeSchedule.ScheduleModeId;
        var scheduleId = scheduleModeSchedule.ScheduleId;
        return SaveScheduleModeScheduleConnection(scheduleModeId, scheduleId);
      }

      /// <summary>
      /// Saves the connection between a schedule mode and a schedule.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <param name="scheduleId">The schedule id.</param>
      /// <returns></returns>
      public bool SaveScheduleModeScheduleConnection(int scheduleModeId, int scheduleId)
      {
        try
        {
          return DataInstances.ScheduleModesSchedules.SaveScheduleModesSchedules(GetDataRowFromIds(scheduleModeId, scheduleId));
        }
        finally
        {
          // Every link change, including a failed one, invalidates the link marker and refreshes
          // rule relations, because rule evaluation depends on which schedules belong to which
          // mode.
          IntraCommunicationStore.UpdateEntityMarker<ScheduleModeSchedule>(EntityPoolDataAccessInstance);
          RuleRelationsPool.UpdateRelations();
          IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Deletes the connection between a schedule mode and a schedule.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <param name="scheduleId">The schedule id.</param>
      /// <returns></returns>
      public bool DeleteScheduleModeScheduleConnection(int scheduleModeId, int scheduleId)
      {
        try
        {
          return DataInstances.ScheduleModesSchedules.DeleteScheduleModesSchedulesById(scheduleModeId, scheduleId);
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleModeSchedule>(EntityPoolDataAccessInstance);
          RuleRelationsPool.UpdateRelations();
          IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Deletes the schedule mode schedule connections by schedule mode id.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <returns>True if all were deleted else false.</returns>
      public bool DeleteScheduleModeScheduleConnectionsByScheduleModeId(int scheduleModeId)
      {
        try
        {
          var schedulesForMode = GetScheduleModeSchedulesByScheduleModeId(scheduleModeId);
          var returnVal = true;
          // With &&, once one deletion fails the later links are skipped. The list is read from
          // the cache before any deletion.
          foreach (var link in schedulesForMode)
          {
            returnVal = returnVal && DataInstances.ScheduleModesSchedules.DeleteScheduleModesSchedulesById(link.ScheduleModeId, link.ScheduleId);
          }
          return returnVal;
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleModeSchedule>(EntityPoolDataAccessInstance);
          RuleRelationsPool.UpdateRelations();
          IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Deletes the schedule mode schedule connections by schedule id.
      /// </summary>
      /// <param name="scheduleId">The schedule id.</param>
      /// <returns>True if all were deleted else false.</returns>
      public bool DeleteScheduleModeScheduleConnectionsByScheduleId(int scheduleId)
      {
        try
        {
          var schedulesForMode = GetScheduleModeSchedulesByScheduleId(scheduleId);
          var returnVal = true;
          foreach (var link in schedulesForMode)
          {
            returnVal = returnVal && DataInstances.ScheduleModesSchedules.DeleteScheduleModesSchedulesById(link.ScheduleModeId, link.ScheduleId);
          }
          return returnVal;
        }
        finally
        {
          IntraCommunicationStore.UpdateEntityMarker<ScheduleModeSchedule>(EntityPoolDataAccessInstance);
          RuleRelationsPool.UpdateRelations();
          IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
          InvocationEvalStateHelper.ForceEval();
        }
      }

      /// <summary>
      /// Gets the data row from entity.
      /// </summary>
      /// <param name="s">The s.</param>
      /// <returns></returns>
      internal static DeviceData_V11.ScheduleModesSchedulesRow GetDataRowFromEntity(ScheduleModeSchedule s)
      {
        var ds = new DeviceData_V11();
        DeviceData_V11.ScheduleModesSchedulesRow dr = ds.ScheduleModesSchedules.NewScheduleModesSchedulesRow();

        dr.ScheduleModeID = s.ScheduleModeId;
        dr.ScheduleID = s.ScheduleId;
        return dr;
      }

      /// <summary>
      /// Gets the entity from data row.
      /// </summary>
      /// <param name="dr">The dr.</param>
      /// <returns></returns>
      internal static ScheduleModeSchedule GetEntityFromDataRow(DeviceData_V11.ScheduleModesSchedulesRow dr)
      {
        var s = new ScheduleModeSchedule();
        s.ScheduleId = dr.ScheduleID;
        s.ScheduleModeId = dr.ScheduleModeID;
        // The link's ID combines both keys with invariant formatting. For example, mode 3 and
        // schedule 17 give "3_17".
        s.ID = string.Format("{0}_{1}", s.ScheduleModeId.ToString(CultureInfo.InvariantCulture), s.ScheduleId.ToString(CultureInfo.InvariantCulture));
        s.IsLightweight = false;
        return s;
      }

      /// <summary>
      /// Gets the data row from ids.
      /// </summary>
      /// <param name="scheduleModeId">The schedule mode id.</param>
      /// <param name="scheduleId">The schedule id.</param>
      /// <returns></returns>
      internal static DeviceData_V11.ScheduleModesSchedulesRow GetDataRowFromIds(int scheduleModeId, int scheduleId)
      {
        var ds = new DeviceData_V11();
        DeviceData_V11.ScheduleModesSchedulesRow dr = ds.ScheduleModesSchedules.NewScheduleModesSchedulesRow();

        dr.ScheduleModeID = scheduleModeId;
        dr.ScheduleID = scheduleId;
        return dr;
      }
    }
    #endregion

    #region DataInstances

    /// <summary>
    /// Access to data instances cached in class for easier data access.
    /// </summary>
    internal sealed class DataInstances
    {
      #region Datafields

      private static WelreRel.Server.DataAccess.Modes.ScheduleModeDataAccess _scheduleModeDataAccess;
      private static WelreRel.Server.DataAccess.Modes.ScheduleModesSchedulesDataAccess _scheduleModesSchedulesDataAccess;
      #endregion

      #region Properties

      internal static WelreRel.Server.DataAccess.Modes.ScheduleModeDataAccess ScheduleMode
      {
        get
        {
          // This is lazy creation with no locking, so concurrent first calls can each create an
          // instance.
          if (_scheduleModeDataAccess == null)
            _scheduleModeDataAccess = new WelreRel.Server.DataAccess.Modes.ScheduleModeDataAccess();
          return _scheduleModeDataAccess;
        }
      }

      internal static WelreRel.Server.DataAccess.Modes.ScheduleModesSchedulesDataAccess ScheduleModesSchedules
      {
        get
        {
          if (_scheduleModesSchedulesDataAccess == null)
            _scheduleModesSchedulesDataAccess = new WelreRel.Server.DataAccess.Modes.ScheduleModesSchedulesDataAccess();
          return _scheduleModesSchedulesDataAccess;
        }
      }

      #endregion
    }


    #endregion
    #endregion

  }
}
