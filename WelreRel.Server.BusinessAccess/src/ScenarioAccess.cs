using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities;
using WelreRel.Common.Server;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.DataAccess.Schemas;

namespace WelreRel.Server.BusinessAccess
{
	#region ScenarioAccess
	/// <summary>
	/// Business access for scenarios, their device connections and the scheduled-scenario chain.
	/// Each of the three entity types can be cached in its own pool, and each pool has its own
	/// status in PoolStatusProperties.
	/// </summary>
	public sealed class ScenarioAccess : AbstractAccess
	{
		#region Fields
		/// <summary>
		/// This hides the base class field. The status here therefore covers only this access
		/// object's pools and is shared by every ScenarioAccess instance.
		/// </summary>
		private new static PoolStatus _poolStatus;
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor.
		/// </summary>
		static ScenarioAccess()
		{
			try
			{
				// The static constructor and the instance constructor both run this check.
				// InitializePools checks the status again, so the pools are filled only while the
				// status is still Uninitialized.
				if (PoolCollectionStatus.Equals(PoolStatus.Uninitialized))
					new ScenarioAccess().InitializePools();
			}
			catch (Exception e)
			{
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(e));
				// The exception is rethrown after logging. A failure in the static constructor
				// makes the type unusable for the rest of the AppDomain, because any later access
				// raises TypeInitializationException.
				throw;
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		internal ScenarioAccess()
		{
			try
			{
				if (PoolCollectionStatus.Equals(PoolStatus.Uninitialized))
					InitializePools();
			}
			catch (Exception e)
			{
				LogHelper.Logger.LogCritical("BusinessAccess - Pooling", "Failed to initialize pooling. Exception: " + LogHelper.BuildExceptionString(e));
				throw;
			}
		}
		#endregion

		private static PoolStatus PoolCollectionStatus
		{
			get { return _poolStatus; }
			set { _poolStatus = value; }
		}

		#region InitializePools
		/// <summary>
		/// Fills the three pools from the database and sets a status for each. The collection
		/// status moves to Initializing first, so a second call made during the fill returns at
		/// once instead of recursing. This matters because the ScenarioEntity constructor and the
		/// getters can call back into this method.
		/// </summary>
		protected override void InitializePools()
		{
			if (!PoolCollectionStatus.Equals(PoolStatus.Uninitialized))
				return;

			// Set state.
			PoolCollectionStatus = PoolStatus.Initializing;

			// Type name.
			string accessObjectName = GetType().Name;
			const string logId = "BusinessAccess - Pooling";

			// When pooling is globally disabled, all three statuses become Disabled. The getters
			// then always read from the database.
			if (EntityPool.PoolingEnabled)
			{
				#region Scenario
				// Is pooling enabled.
				if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (Scenario)))
				{
					// Set state.
					PoolStatusProperties.Scenarios = PoolStatus.Initializing;

					// Initial populate.
					var scenarioEntity = new ScenarioEntity();
					var scenarios = scenarioEntity.GetScenarios();

					// An empty table leaves the pool untouched but still marks it OpenForBusiness.
					// The marker in the intracommunication store is not updated in that case.
					if (scenarios.Length > 0)
					{
						LogHelper.Logger.LogDebug(logId, string.Format("Initializing pooling for {0}, {1}.", accessObjectName, scenarios[0].GetType().Name));

						// Add/replace entities in the pool.
						EntityPool.FreeAndRefillPool(scenarios, typeof (Scenario));

						// Update the intracommunication store.
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (Scenario), GetEntityMarkerFromDB(typeof (Scenario)));

						LogHelper.Logger.LogDebug(logId, string.Format("Initialization of pooling for {0}, {1} complete.", accessObjectName, scenarios[0].GetType().Name));
					}

					// Set state.
					PoolStatusProperties.Scenarios = PoolStatus.OpenForBusiness;
				}
				else
				{
					// Set state.
					PoolStatusProperties.Scenarios = PoolStatus.Disabled;
				}
				#endregion

				#region ScenarioDevice
				// Is pooling enabled.
				if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (Scenario)))
				{
					// Set state.
					PoolStatusProperties.ScenariosDevices = PoolStatus.Initializing;

					// Initial populate.
					var scenariosDevicesEntity = new ScenariosDevicesEntity();
					var scenariosDevices = scenariosDevicesEntity.GetScenariosDevices();

					if (scenariosDevices.Length > 0)
					{
						LogHelper.Logger.LogDebug(logId, string.Format("Initializing pooling for {0}, {1}.", accessObjectName, scenariosDevices[0].GetType().Name));

						// Add/replace entities in the pool.
						EntityPool.FreeAndRefillPool(scenariosDevices, typeof (ScenarioDevice));

						// Update the intracommunication store.
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (ScenarioDevice), GetEntityMarkerFromDB(typeof (ScenarioDevice)));

						LogHelper.Logger.LogDebug(logId, string.Format("Initialization of pooling for {0}, {1} complete.", accessObjectName, scenariosDevices[0].GetType().Name));
					}

					// Set state.
					PoolStatusProperties.ScenariosDevices = PoolStatus.OpenForBusiness;
				}
				else
				{
					// Set state.
					PoolStatusProperties.ScenariosDevices = PoolStatus.Disabled;
				}
				#endregion

				#region ScheduledScenario
				// Is pooling enabled.
				if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (ScheduledScenario)))
				{
					// Set state.
					PoolStatusProperties.ScheduledScenarios = PoolStatus.Initializing;

					// Initial populate.
					var scheduledScenariosEntity = new ScheduledScenarioEntity();
					var scheduledScenarios = scheduledScenariosEntity.GetScheduledScenarios();

					if (scheduledScenarios.Length > 0)
					{
						LogHelper.Logger.LogDebug(logId, string.Format("Initializing pooling for {0}, {1}.", accessObjectName, scheduledScenarios[0].GetType().Name));

						// Add/replace entities in the pool.
						EntityPool.FreeAndRefillPool(scheduledScenarios, typeof (ScheduledScenario));

						// Update the intracommunication store.
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (ScheduledScenario), GetEntityMarkerFromDB(typeof (ScheduledScenario)));

						LogHelper.Logger.LogDebug(logId, string.Format("Initialization of pooling for {0}, {1} complete.", accessObjectName, scheduledScenarios[0].GetType().Name));
					}

					// Set state.
					PoolStatusProperties.ScheduledScenarios = PoolStatus.OpenForBusiness;
				}
				else
				{
					// Set state.
					PoolStatusProperties.ScheduledScenarios = PoolStatus.Disabled;
				}
				#endregion

				// Set state.
				PoolCollectionStatus = PoolStatus.OpenForBusiness;
			}
			else
			{
				// Set pool status.
				PoolStatusProperties.Scenarios = PoolStatus.Disabled;
				PoolStatusProperties.ScenariosDevices = PoolStatus.Disabled;
				PoolStatusProperties.ScheduledScenarios = PoolStatus.Disabled;

				LogHelper.Logger.LogStatus(logId, string.Format("Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.", accessObjectName));

				// Set state.
				PoolCollectionStatus = PoolStatus.Disabled;
			}
		}
		#endregion

		#region ScenarioEntity
		/// <summary>
		/// Business access for Scenario rows. Reads go through the pool when it is valid. Every
		/// write updates the Scenario entity marker, which invalidates the pool for the next
		/// reader.
		/// </summary>
		public sealed class ScenarioEntity : AbstractEntityAccess
		{
			#region Constructor
			/// <summary>
			/// Constructor is internal by design.
			/// </summary>
			internal ScenarioEntity()
			{
				// If the pool collection is uninitialized, init pools.
				if (PoolCollectionStatus.Equals(PoolStatus.Uninitialized))
					new ScenarioAccess().InitializePools();
			}
			#endregion

			#region GetScenarios
			/// <summary>
			/// Returns all objects.
			/// Access is read-through to the pool.
			/// </summary>
			/// <returns>An array of objects, never null.</returns>
			public Scenario[] GetScenarios()
			{
				// Validating status. Marker from db will always be more current than the one in pool.
				if (PoolStatusProperties.Scenarios.Equals(PoolStatus.Initializing) ||
					PoolStatusProperties.Scenarios.Equals(PoolStatus.Disabled) ||
					PoolStatusProperties.Scenarios.Equals(PoolStatus.Uninitialized) ||
					!EntityMarkerValid(typeof (Scenario)))
				{
					// Get from db.
					var scenarios = DataInstances.Scenario.GetScenarios();
					var ret = new Scenario[scenarios.Scenarios.Count];

					// Convert to object.
					for (int i = 0; i < ret.Length; i++)
						ret[i] = GetEntityFromDataRow(scenarios.Scenarios[i]);

					// Update pool and set status for pool.
					PoolStatusProperties.Scenarios = FlagAndUpdatePool(typeof (Scenario), ret, PoolStatusProperties.Scenarios);

					// Update intracommunication store.
					if (!PoolStatusProperties.Scenarios.Equals(PoolStatus.Disabled))
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (Scenario), GetEntityMarkerFromDB(typeof (Scenario)));

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
					// Only a database read refreshes the active-scenario cache. If several rows
					// are Active, the cache takes the first one; GetActiveScenario handles the
					// duplicates only when the cache is empty.
					ScenarioCache.ActiveScenario = ret.FirstOrDefault(e => e.Active);

					// Return data.
					return ret;
				}
				// Read from pool.
				else
				{
					// The pool contents are copied into a new array, so callers can reorder or
					// replace elements without touching the pool. The Scenario objects themselves
					// are the same instances held in the pool.
					var pool = EntityPool.GetAllFromPool(typeof (Scenario));
					var ret = new Scenario[pool.Length];
					pool.CopyTo(ret, 0);

					return ret;
				}
			}
			#endregion

			#region GetScenarioById
			/// <summary>
			/// Returns a scenario entity by id.
			/// </summary>
			/// <param name="id">Id of the scenario to return.</param>
			/// <returns>A scenario entity, or null if no entity was found.</returns>
			public Scenario GetScenarioById(int id)
			{
				var entitys = GetScenarios();
				if (entitys == null)
					return null;

				// SingleOrDefault throws InvalidOperationException if two scenarios share an ID.
				// It returns null when none match.
				return entitys.SingleOrDefault(ut => ut.ID == id);
			}
			#endregion

			#region GetScenarioByName
			/// <summary>
			/// Returns a scenario entity by name.
			/// </summary>
			/// <param name="name">Name of the scenario to return.</param>
			/// <returns>A scenario entity, or null if no entity was found.</returns>
			public Scenario GetScenarioByName(string name)
			{
				var entitys = GetScenarios();
				// A null name returns null directly and does not match scenarios whose Name is
				// null.
				if (entitys == null || name == null)
					return null;

				// This throws if two scenarios share the name. SaveScenario rejects duplicate
				// names to keep this from happening.
				return entitys.SingleOrDefault(ut => ut.Name == name);
			}
			#endregion

			#region GetScenarioByAbbreviation
			/// <summary>
			/// Returns a scenario entity by abbreviation.
			/// </summary>
			/// <param name="abbrev">Abbreviation of the scenario to return.</param>
			/// <returns>A scenario entity, or null if no entity was found.</returns>
			public Scenario GetScenarioByAbbreviation(string abbrev)
			{
				var entitys = GetScenarios();
				if (entitys == null || abbrev == null)
					return null;

				// This throws if two scenarios share the abbreviation. SaveScenario rejects
				// duplicates to keep this from happening.
				return entitys.SingleOrDefault(ut => ut.Abbreviation == abbrev);
			}
			#endregion

			#region GetActiveScenario
			/// <summary>
			/// Returns the currently active scenario.
			/// If the two places where active scenarios are stored, are out of sync, or if more than one
			/// active scenario is found, the two places are synced and any other active scenarios
			/// will be set to inactive.
			/// </summary>
			/// <returns>The active Scenario entity, or null in this case:
			/// No active scenario was found.</returns>
			public Scenario GetActiveScenario()
			{
				// A non-null cache is returned without checking the database. Writers set
				// ScenarioCache.ActiveScenario to null so that the next call recomputes it.
				var c = ScenarioCache.ActiveScenario;
				if (c != null)
					return c;

				var scenarios = GetScenarios();
				if (scenarios == null)
					return null;

				var found = scenarios.Where(s => s.Active).ToList();
				// Only one active scenario is allowed. The first in array order wins, and every
				// other active scenario is deactivated here.
				if (found.Count() > 1)
				{
					var message = string.Format("More than one active scenario was found. This state is not allowed. The first active scenario, {0}, will be returned and all other scenarios set as inactive.", found.ElementAt(0).ID);
					LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", message);

					for (int i = 1; i < found.Count(); i++)
						SetScenarioInactive(found.ElementAt(i).ID);
				}
				else if (found.Count == 0)
					return null;

				// Reached with exactly one entry, or with the first of several after the others
				// were deactivated.
				var ret = found.ElementAt(0);
				ScenarioCache.ActiveScenario = ret;
				return ret;
			}
			#endregion

			#region SetScenarioInactive
			/// <summary>
			/// Sets a scenario as inactive.
			/// </summary>
			/// <param name="id">Id of the scenario to set as inactive.</param>
			public void SetScenarioInactive(int id)
			{
				// Active scenario before command is executed.
				var prevActive = GetActiveScenario();

				// Main command.
				try
				{
					if (LogHelper.DebugLogging)
				    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Scenarios", string.Format("Setting scenario with id {0} to inactive.", id));
				    }

					DataInstances.Scenario.SetScenarioActive(id, false);
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<Scenario>(EntityPoolDataAccessInstance);
				}

				// Set all devices linked to this scenario to a mode type deriviave
				// of schedule drive.
				#region Set devices to correct runmode
				var scen = BusinessInstances.ScenariosDevices;
			    var log = BusinessInstances.EntityLogEntry;
				var devices = BusinessInstances.Device.GetDevices();

				// Get list of device ids controllable by schedule.
				var ids = devices.Where(device => device.CanBeControlledBy(DeviceStateControllerType.Schedule)).Select(device => device.ID).ToList();
				scen.SetDevicesDeviceModeTypeToEitherScheduleDrivenOrScheduleAndRuleDrivenByScenarioId(ids, id);
				#endregion

				#region Logg scenario change
				// A log entry is skipped only when scenario 1 is deactivated while it was itself
				// the active scenario. Every other case is logged.
				if (id != IdConstants.ScenarioAllAutoId || prevActive == null || prevActive.ID != id)
				{
				    log.SaveEntityLogEntry(new EntityLogEntry
				                               {
				                                   EntityID = id,
				                                   Date = DateTime.Now,
				                                   EntityType = typeof (Scenario).Name,
				                                   Operation = "ActiveScenarioChanged",
				                                   OperationRelatedID = (prevActive != null && prevActive.ID != id) ? prevActive.ID.ToString(CultureInfo.InvariantCulture) : null,
				                                   AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
				                               });
				}
				#endregion

				// Update cache.
				ScenarioCache.ActiveScenario = null;

				// Recalc scheduledscenarios.
				BusinessInstances.ScheduledScenario.RecalcScheduledScenarios(prevActive, GetScenarios());
			}
			#endregion

			#region SetScenarioActive
			/// <summary>
			/// Sets a scenario to an active state.
			/// Any previously active scenario will be set to inactive.
			/// </summary>
			/// <param name="id">Id of the scenario to set as active.</param>
			public void SetScenarioActive(int id)
			{
				// Active scenario before command is executed.
				var prevActive = GetActiveScenario();

				// Get all devices.
				DeviceAccess.DeviceEntity deviceAccess = BusinessInstances.Device;
				var deviceLst = deviceAccess.GetDevices();

				// Get list of device ids controllable by schedule.
				var ids = deviceLst.Where(device => device.CanBeControlledBy(DeviceStateControllerType.Schedule)).Select(device => device.ID).ToList();

				// Main command.
				try
				{
				    if (LogHelper.DebugLogging)
				    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Scenarios", string.Format("Activating scenario with id {0}.", id));
                    }

					DataInstances.Scenario.SetScenarioActive(id, true);

					#region Set devices to correct runmode

					// Ids 1 and 2 are the reserved scenarios ALAutomatic and Manual; the same ids
					// are compared with ReservedScenario elsewhere in this file. They apply to
					// every schedule-controllable device, not just connected ones.
					if (id == IdConstants.ScenarioAllAutoId || id == IdConstants.ScenarioAllStoppedId)
					{
						// All automatic scenario.
						if (id == IdConstants.ScenarioAllAutoId)
						{
							// Device modes should follow the automatic scenario.
							deviceAccess.SetDevicesToDeviceMode(ids, IdConstants.DeviceModeAutoId);
						}
						// Manual scenario.
						else if (id == IdConstants.ScenarioAllStoppedId)
						{
							// Record the current device state in the database for each device.
							deviceAccess.CopyDevicesCurrentStateToManualState(ids);

							// Device modes should be Manual.
							deviceAccess.SetDevicesToDeviceMode(ids, IdConstants.DeviceModeManualId);
						}
					}
					else
					{
						// Devices outside the scenario get their run mode reset,
						// devices inside the scenario are driven to the scenario state.
						var scenarioDeviceAccess = BusinessInstances.ScenariosDevices;
						var devices = scenarioDeviceAccess.GetDevicesByScenarioId(id);
						foreach (var deviceId in ids)
						{
							// For an ordinary scenario, devices that are not connected to it are
							// returned to schedule control. A device already in manual mode stays
							// manual.
							if (!devices.Any(entry => entry.ID == deviceId))
							{
								#region Set devices to correct runmode

								var device = deviceLst.First(entry => entry.ID == deviceId);

								// Devices in manual mode stay manual.
								if (device.Mode.ID == IdConstants.DeviceModeManualId)
									deviceAccess.SetDeviceModeTypeByDeviceId(ref device, DeviceModeType.Manual);
								else
								{
									if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(deviceId))
										deviceAccess.SetDeviceModeTypeByDeviceId(ref device, DeviceModeType.ScheduleAndRuleDriven);
									else
										deviceAccess.SetDeviceModeTypeByDeviceId(ref device, DeviceModeType.ScheduleDriven);
								}

								#endregion
							}
							else
							{
								#region Ensure device gets to defined state

								// Connected devices are sent to the state stored for them in this
								// scenario.
								EnsureDeviceGetsToDefinedScenarioState(id, scenarioDeviceAccess, deviceId, deviceLst);

								#endregion
							}
						}
					}

					// A scenario must always switch from manual mode to either ControlledByEvaluation or ControlledBySchedule.
					// I.e. it should never stay as manual. And switching to manual is only allowed from manualscenario.
					if (prevActive != null && prevActive.ID == IdConstants.ScenarioAllStoppedId)
					{
						// Device modes should leave manual.
						deviceAccess.SetDevicesToDeviceMode(ids, IdConstants.DeviceModeAutoId);
					}

					#endregion
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<Scenario>(EntityPoolDataAccessInstance);

					// Set run modes for the devices of the scenario.
					switch (id)
					{
						// Auto scenario.
						case IdConstants.ScenarioAllAutoId:
							BusinessInstances.ScenariosDevices.SetDevicesDeviceModeTypeToEitherScheduleDrivenOrScheduleAndRuleDrivenByScenarioId(ids, id);
							break;
						// Manual scenario.
						case IdConstants.ScenarioAllStoppedId:
							BusinessInstances.ScenariosDevices.SetDevicesDeviceModeTypeByScenarioId(ids, id, DeviceModeType.Manual);
							break;
						// Any other scenario.
						default:
							BusinessInstances.ScenariosDevices.SetDevicesDeviceModeTypeByScenarioId(ids, id, DeviceModeType.ScenarioDriven);
							break;
					}

					#region Logg scenario change
					BusinessInstances.EntityLogEntry.SaveEntityLogEntry(new EntityLogEntry
			                               {
			                                   EntityID = id, 
                                                Date = DateTime.Now,
			                                   EntityType = typeof (Scenario).Name,
			                                   Operation = "ActiveScenarioChanged",
                                                OperationRelatedID = (prevActive != null && prevActive.ID != id) ? prevActive.ID.ToString(CultureInfo.InvariantCulture) : null,
			                                   AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
			                               });
					#endregion

					#region Notify plugins of change.
					// Plugins are notified after the log entry and before the cache is cleared. A
					// plugin that calls GetActiveScenario at this point may still receive the old
					// cached scenario.
					PluginHost.ScenarioEvents.OnScenarioChanged(BusinessInstances.Scenario, id);
					#endregion

					// Update cache.
					ScenarioCache.ActiveScenario = null;

					// Recalc scheduledscenarios.
					BusinessInstances.ScheduledScenario.RecalcScheduledScenarios(prevActive, GetScenarios());
				}
			}
			#endregion

			#region EnsureDeviceGetsToDefinedScenarioState
			/// <summary>
			/// Queues the action whose resulting state matches the device's state in the scenario.
			/// Nothing is queued when the state is undefined, when there is no connection row, or
			/// when no action leads to that state.
			/// </summary>
			private static void EnsureDeviceGetsToDefinedScenarioState(int id, ScenariosDevicesEntity scenarioDevicesAccess, int deviceId, Device[] devices)
			{
				var device = devices.First(entry => entry.ID == deviceId);
				var state = scenarioDevicesAccess.GetDeviceStateContainerByDeviceIdAndScenarioId(deviceId, id);

                if (state.HasValue && !state.Value.IsUndefined)
				{
                    var actions = BusinessInstances.DeviceAction.GetDeviceActionsByResultingStateId(state.Value.State.ID);
					if (actions.Length > 0)
					{
                        // A null SendCount is treated as 1. The first matching action is used, and
                        // its main entry is queued before its retries.
                        var entry = EventPreparatorHelper.GetEntrySet(device, actions[0], state.Value.DimLevel, device.SendCount == null ? 1 : device.SendCount.Value, SettingsPool.GenericStateLockPeriod, LoopSourceType.PerformedAction, "PerformedAction", new ActionMetadata {Origin = ActionOriginType.Unknown});
						BusinessAccess.Invocation.BusinessInstances.ExecutionQueue.Enqueue(entry.Main);
						BusinessAccess.Invocation.BusinessInstances.ExecutionQueue.Enqueue(entry.Retries);
					}
				}
			}
			#endregion

			#region SaveScenario
			/// <summary>
			/// Save an entity.
			/// </summary>
			/// <param name="s">Entity to save.</param>
			/// <returns>Id of the saved entity.</returns>
			public int SaveScenario(Scenario s)
			{
				// ID 0 or below marks a new scenario. ret stays -1 if the save throws, so the log
				// entry in finally then records EntityID -1.
				var isAddOperation = s.ID < 1;
				var ret = -1;

				// Get current active scenario.
				var activeScenarioBeforeCheck = GetActiveScenario();

				// DataAccess class.
				var dra = GetDataRowFromEntity(s);

				try
				{
					#region Auto-comply checks
					// New scenarios must have an abbreviation and a name not used by any existing
					// scenario.
					if (isAddOperation)
					{
						var existingScenario = GetScenarioByAbbreviation(s.Abbreviation);
						if (existingScenario != null)
						{
							var msg = string.Format("There is already a scenario with the abbreviation {0}. A new scenario with the same abbreviation can not be saved. Update the existing scenario.", s.Abbreviation);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
							throw new InvalidOperationException(msg);
						}
						
						existingScenario = GetScenarioByName(s.Name);
						if (existingScenario != null)
						{
							var msg = string.Format("There is already a scenario with the name {0}. A new scenario with the same name can not be saved. Update the existing scenario.", s.Name);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
							throw new InvalidOperationException(msg);
						}
					}

					// Updates are rejected for read-only scenarios. The abbreviation and name may
					// equal the scenario's own, but not another scenario's.
					if (!isAddOperation)
					{
						var existingScenario = GetScenarioById(s.ID);
						// An update whose ID is not in the table passes this check and reaches the
						// save.
						if (existingScenario != null && existingScenario.ReadOnly)
						{
							var msg = string.Format("Scenario with id {0} is readonly. Scenario can not be saved.", s.ID);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
							throw new InvalidOperationException(msg);
						}

						existingScenario = GetScenarioByAbbreviation(s.Abbreviation);
						if (existingScenario != null && existingScenario.ID != s.ID)
						{
							var msg = string.Format("There is already a scenario with the abbreviation {0}. A new scenario with the same abbreviation can not be saved. Update the existing scenario.", s.Abbreviation);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
							throw new InvalidOperationException(msg);
						}

						existingScenario = GetScenarioByName(s.Name);
						if (existingScenario != null && existingScenario.ID != s.ID)
						{
							var msg = string.Format("There is already a scenario with the name {0}. A new scenario with the same name can not be saved. Update the existing scenario.", s.Name);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
							throw new InvalidOperationException(msg);
						}
					}
					#endregion

					// The currently active scenario is deactivated only after the checks above
					// have passed.
					if (s.Active && activeScenarioBeforeCheck != null)
					{
						// We cant have more than one active scenario, set the currently active to inactive.
						SetScenarioInactive(activeScenarioBeforeCheck.ID);
					}

					// Saving.
					ret = DataInstances.Scenario.SaveScenario(dra);

					return ret;
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<Scenario>(EntityPoolDataAccessInstance);

					// Log.
					var log = BusinessInstances.EntityLogEntry;
					log.SaveEntityLogEntry(new EntityLogEntry
					                        	{
					                        		EntityID = ret,
					                        		Date = DateTime.Now,
					                        		EntityType = typeof (Scenario).Name,
					                        		Operation = isAddOperation ? "Add" : "Update",
															OperationRelatedID = activeScenarioBeforeCheck == null ? null : activeScenarioBeforeCheck.ID.ToString(CultureInfo.InvariantCulture),
					                        		AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
					                        	});

					// Recalc scheduled we need to do this every time theres a change to scenarios.
					BusinessInstances.ScheduledScenario.RecalcScheduledScenarios(activeScenarioBeforeCheck, GetScenarios());

					// Update cache.
					ScenarioCache.ActiveScenario = null;

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
				}
			}
			#endregion

			#region DeleteScenarioById
			/// <summary>
			/// Deletes a scenario.
			/// Access is write-through.
			/// </summary>
			/// <param name="id">Id of the scenario to delete.</param>
			/// <returns>True if deletion was successful, false if not.</returns>
			public bool DeleteScenarioById(int id)
			{
				// Get current active scenario.
				var activeScenarioBeforeCheck = GetActiveScenario();

				var deleted = false;
				try
				{
					// Scenarios flagged CanBeDeleted false are never deleted. Deleting an unknown
					// id returns false without touching the database.
					var toDelete = GetScenarioById(id);
					if (toDelete != null && toDelete.CanBeDeleted)
						deleted = DataInstances.Scenario.DeleteScenarioById(id);

					return deleted;
				}
				finally
				{
				    // Side effects run only after a deletion actually succeeded. This differs from
				    // SaveScenario, which updates the marker even on failure.
				    if (deleted)
				    {
                        #region Log
                        // Log.
                        var log = BusinessInstances.EntityLogEntry;
                        log.SaveEntityLogEntry(new EntityLogEntry
                                                   {
                                                       EntityID = id, 
                                                       Date = DateTime.Now,
                                                       EntityType = typeof (Scenario).Name,
                                                       Operation = "Delete",
                                                       OperationRelatedID = activeScenarioBeforeCheck == null ? null : activeScenarioBeforeCheck.ID.ToString(CultureInfo.InvariantCulture),
                                                       AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                                                   });

                        // Update intracom marker.
                        IntraCommunicationStore.UpdateEntityMarker<Scenario>(EntityPoolDataAccessInstance);

                        // Recalc scheduled.
                        BusinessInstances.ScheduledScenario.RecalcScheduledScenarios(activeScenarioBeforeCheck, GetScenarios());

                        // Force recalc.
                        InvocationEvalStateHelper.ForceEval();
                        #endregion
				    }
				}
			}
			#endregion

			#region CheckAndAdjustExpiredScenarios
			/// <summary>
			/// Checks whether the scheduled scenario of the active scenario has expired and activates the next one in line.
			/// </summary>
			public void CheckAndAdjustExpiredScenarios()
			{
				// Get current active scenario.
			    var active = GetActiveScenario();
				if (active == null)
					return;

				int index = 0;
				var schedAccess = BusinessInstances.ScheduledScenario;
				var scheduled = schedAccess.GetScheduledScenarios();

                // Check if scheduled is empty.
                if (scheduled.Length == 0)
                {
                    var msg1 = string.Format("The database contained an active scenario, but didn't contain any scheduled active scenarios.");

                    // The allowance bag limits repeated warnings for the same condition.
                    if (LogHelper.AllowanceBag.AllowedToLog(typeof(ScheduledScenario)))
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg1);
                        LogHelper.AllowanceBag.SignalizeLogged(typeof(ScheduledScenario));
                    }
                }
                else
                {
                    // Normally the active scenario is the first row, because GetScheduledScenarios
                    // orders by ID and RecalcScheduledScenarios saves the active scenario first.
                    if (!active.ID.Equals(scheduled[index].Scenario.ID))
                    {
                        var msg1 = string.Format("The database contained an active scenario, but the active scenario is'nt found first in the Scheduled Scenarios list.");

                        if (LogHelper.AllowanceBag.AllowedToLog(typeof(ScheduledScenario), active.ID))
                        {
                            LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg1);
                            LogHelper.AllowanceBag.SignalizeLogged(typeof(ScheduledScenario), active.ID);
                        }

                        // Try to find the scheduled scenario for scenario id.
                        for (int i = 0; i < scheduled.Length; i++)
                            if (scheduled[i].Scenario.ID == active.ID)
                                index = i;

                        // Not found, should never happen.
                        if (index == 0)
                        {
                            var msg2 = string.Format("The database contained an active scenario, but the active scenario is'nt found in the list of Scheduled Scenarios.");

                            LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg2);
                            return;
                        }
                    }

                    // Active scenario and scheduled scenario is in sync, proceed.
                    if (scheduled[index].HasExpired)
                    {
                        // Remove scheduled scenario.
                        schedAccess.DeleteScheduledScenarioById(scheduled[index].ID);

                        // Check whether another scenario is in line.
                        if (scheduled[index].NextScenario != null)
                        {
                            // The currently active scheduled scenario has expired, but there is another scheduled scenario in line.
                            // Activate this scheduled scenario.
                            var inLine = scheduled.FirstOrDefault(s => s.Scenario.ID == scheduled[index].NextScenario.ID);
                            if (inLine == null)
                            {
                                var msg3 = string.Format("The currently active scenario has expired and contains a pointer to the next scenario, but the next scenario isn't in the list of scheduled scenarios. Could not set next scenario in line as active.");
                                LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg3);
                                return;
                            }

                            // Activate next in line.
                            SetScenarioActive(inLine.Scenario.ID);

                            // Dont try to calc stop and started time for scenario with id 1 and 2 since this doesnt make sense.
                            if (inLine.Scenario.ID == IdConstants.ScenarioAllAutoId || inLine.Scenario.ID == IdConstants.ScenarioAllStoppedId)
                            {
                            }
                            else
                            {
                                // Calc start time for next scenario which is equal to now, since the first scenario
                                // of this scheduled scenarios finnished now.
                                inLine.Started = DateTime.Now;

                                // Calc the previous scenario.
                                inLine.PreviousScenario = active;

                                // Calc end time.
                                if (inLine.Scenario.IsLightweight)
                                    inLine.Ends = ScenarioEntity.CalcScheduledScenarioEndingTime(GetScenarioById(inLine.Scenario.ID), scheduled, null, true);
                                else
                                    inLine.Ends = ScenarioEntity.CalcScheduledScenarioEndingTime(inLine.Scenario, scheduled, null, true);
                            }
                        }
                        else
                        {
                            // The scheduled scenario doesn't contain a pointer to the next scenario, the only other option
                            // is that it has reached the end. Set the scenario inactive.
                            SetScenarioInactive(scheduled[index].Scenario.ID);
                        }
                    }
                }
			}
			#endregion

			#region CalcScheduledScenarioEndingTime
			/// <summary>
			/// Returns when scenario s ends. The count starts at lastScenarioEnds if it is given,
			/// otherwise at now. The array argument is not read. Only the path with recalcAllHours
			/// set to true exists.
			/// </summary>
			internal static DateTime CalcScheduledScenarioEndingTime(Scenario s, ScheduledScenario[] allreadyCalculatedScheduledScenarios, DateTime? lastScenarioEnds, bool recalcAllHours)
			{
				if (!recalcAllHours)
					throw new NotImplementedException();

				// If entity is lightweight we must always get a full version before getting duration data.
				if (s.IsLightweight)
					s = new ScenarioEntity().GetScenarioById(s.ID);

				switch (s.DurationType)
				{
					case ScenarioDuration.Infinite:
						// DateTime.MaxValue means the scenario never expires. It is also the value
						// returned when DurationData is invalid.
						return DateTime.MaxValue;
					case ScenarioDuration.SpecificTime:
						var endTimeParsed = true;
						DateTime endTime;
						// DurationData may be a DateTime or a string to parse. Only its time of
						// day is used.
						if (!(s.DurationData is DateTime))
							endTimeParsed = DateTime.TryParse(s.DurationData as string, out endTime);
						else
							endTime = (DateTime) s.DurationData;

						if (!endTimeParsed)
						{
							var errorString = string.Format("Could not calc scenario ending time for scenario {1} due to invalid DurationData in the Scenario object. Data was {0}.", s.DurationData == null ? "<NULL>" : s.DurationData.ToString(), s.ID);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", errorString);
							return DateTime.MaxValue;
						}

						// The time of day is placed on the start date. If the result lies before
						// the start, the same time on the next day is used. Example: start 22:00
						// with end time 06:30 gives 06:30 on the following day. Start 05:00 with
						// end time 06:30 gives 06:30 on the same day.
						var toRet = lastScenarioEnds.HasValue ? lastScenarioEnds.Value.Date : DateTime.Now.Date;
						toRet = toRet.Date.AddHours(endTime.Hour);
						toRet = toRet.AddMinutes(endTime.Minute);
						toRet = toRet.AddSeconds(endTime.Second);

						// Compare times.
						if (toRet.CompareTo(lastScenarioEnds.HasValue ? lastScenarioEnds.Value : DateTime.Now) < 0)
							return toRet.AddDays(1);
						else
							return toRet;
					case ScenarioDuration.TimeSpan:
						var waitTimeParsed = true;
						TimeSpan waitTime;
						// DurationData may be a string to parse or a TimeSpan. Any other type
						// makes the cast throw InvalidCastException.
						if (s.DurationData is string)
							waitTimeParsed = TimeSpan.TryParse(s.DurationData as string, out waitTime);
						else
							waitTime = (TimeSpan) s.DurationData;

						if (!waitTimeParsed)
						{
							var errorString = string.Format("Could not calc scenario ending time for scenario {1} due to invalid DurationData in the Scenario object. Data was {0}.", s.DurationData == null ? "<NULL>" : s.DurationData.ToString(), s.ID);
							LogHelper.Logger.LogError("BusinessAccess - Scenarios", errorString);
							return DateTime.MaxValue;
						}

						// Example: a wait time of 01:30 after a previous scenario ending at 14:00
						// gives 15:30.
						return lastScenarioEnds.HasValue ? lastScenarioEnds.Value.Add(waitTime) : DateTime.Now.Add(waitTime);
					default:
						throw new NotImplementedException();
				}
			}
			#endregion

            #region GetDataRowFromEntity
            internal static DeviceData_V11.ScenariosRow GetDataRowFromEntity(Scenario c)
            {
                var data = new DeviceData_V11();
                var row = data.Scenarios.NewScenariosRow();

                row.ScenarioActive = c.Active;
                row.ScenarioCanBeDeleted = c.CanBeDeleted;
                row.ScenarioID = c.ID;
                // A missing Index is stored as 0, not as NULL.
                row.ScenarioIndex = c.Index.HasValue ? c.Index.Value : 0;
                row.ScenarioAbbreviation = c.Abbreviation;
                row.ScenarioEnabled = c.Enabled;
                if (c.Name != null)
                    row.ScenarioName = c.Name;
                // The successor type is stored as the enum name. GetEntityFromDataRow parses it
                // back with Enum.Parse, so renaming an enum member breaks reading the rows already
                // stored.
                row.ScenarioNextScenarioType = c.NextScenarioType.ToString();
                if (c.NextScenario != null)
                    row.ScenarioNextScenarioID = c.NextScenario.ID;
                if (c.Parameters.Count > 0)
                    row.ScenarioParameters = ParameterHelper.GetParametersString(c, false);

                row.ScenarioReadOnly = c.ReadOnly;

				return row;
			}
			#endregion

			#region GetEntityFromDataRow
            /// <summary>
            /// Scenarios built here are full objects. NextScenario holds only an ID and is flagged
            /// lightweight, so callers must load it before reading its duration data.
            /// </summary>
            internal static Scenario GetEntityFromDataRow(DeviceData_V11.ScenariosRow dr)
			{
				var ret = new Scenario();
                ret.Active = dr.ScenarioActive;
                ret.CanBeDeleted = dr.ScenarioCanBeDeleted;
				ret.Abbreviation = dr.ScenarioAbbreviation;
				ret.Enabled = dr.ScenarioEnabled;
				ret.ID = dr.ScenarioID;
                if (!dr.IsScenarioIndexNull())
                    ret.Index = dr.ScenarioIndex;
                if (!dr.IsScenarioNameNull())
				    ret.Name = dr.ScenarioName;
                if (!dr.IsScenarioNextScenarioIDNull())
					ret.NextScenario = new Scenario { ID = dr.ScenarioNextScenarioID, IsLightweight = true };
				ret.NextScenarioType = (ScenarioSuccessor)Enum.Parse(typeof(ScenarioSuccessor), dr.ScenarioNextScenarioType);
                if (!dr.IsScenarioParametersNull())
                    ret.Parameters = ParameterHelper.Parse(dr.ScenarioParameters, ret, typeof(EntityParameter), false);
                ret.ReadOnly = dr.ScenarioReadOnly;

                ret.IsLightweight = false;

				return ret;
			}
			#endregion
        }
		#endregion

		#region ScenariosDevicesEntity
        /// <summary>
        /// Business access for the rows that connect a device to a scenario and say which state and
        /// dim level that device takes in that scenario.
        /// </summary>
        public sealed class ScenariosDevicesEntity : AbstractEntityAccess
        {
            #region Deviceconstants
            /// <summary>
            /// This stands for a connection row with no state ID.
            /// GetDeviceStateContainerByDeviceIdAndScenarioId returns it so callers can check
            /// IsUndefined instead of a null state.
            /// </summary>
            private static readonly DeviceState DeviceStateNotDefined = new DeviceState { ID = IdConstants.DeviceStateNotDefined, Name = "NotDefined", IsLightweight = true };
            #endregion

            #region SetDevicesDeviceModeTypeToEitherScheduleDrivenOrScheduleAndRuleDrivenByScenarioId
            /// <summary>
            /// Sets the device mode of a list of devices. If a device is related to rules and
            /// and enabled schedules, the new devicemode type will be either controlled by schedule or controlled by schedule and rule,
            /// otherwise just controlled by schedule.
            /// </summary>
            /// <param name="deviceIdsControllableByScenario">An enumeration of device id's. Only the devicemode of the provided id's will be altered. If a device id isnt part of this enum, it wont be changed.</param>
            /// <param name="scenarioId">Scenario id to get the devices to alter the devicemode for.</param>
            public void SetDevicesDeviceModeTypeToEitherScheduleDrivenOrScheduleAndRuleDrivenByScenarioId(IEnumerable<int> deviceIdsControllableByScenario, int scenarioId)
            {
                var deviceAccess = BusinessInstances.Device;
                var devices = GetDevicesByScenarioId(scenarioId, ref deviceAccess);
                // This join limits the change to connected devices that are also in the given id
                // list. Devices missing from either are left as they are.
                var devIdList = from deviceInScenario in devices
                                join deviceId in deviceIdsControllableByScenario on
                                    deviceInScenario.ID equals deviceId
                                select deviceInScenario;
                foreach (var device in devIdList)
                {
                    DeviceModeType mt;
                    if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(device.ID))
                        mt = DeviceModeType.ScheduleAndRuleDriven;
                    else
                        mt = DeviceModeType.ScheduleDriven;

                    // Clone the device.
                    Device d;
                    try
                    {
                        // The device is cloned before its mode is set, so the pooled Device
                        // instance passed to the ref call is not replaced. Any exception from
                        // cloning is wrapped with the device and scenario ids.
                        d = device.ShallowClone();
                    }
                    catch (Exception e)
                    {
                        var msg = string.Format("An attempt was made to set a device with id {2} tied to scenario {0} to device mode type {1} but a null value was returned.", scenarioId, mt, device.ID);
                        LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
                        if (e.InnerException != null)
                            throw new Exception(msg, e);
                        else
                            throw new Exception(msg, e);
                    }

                    deviceAccess.SetDeviceModeTypeByDeviceId(ref d, mt);
                }
            }
            #endregion

            #region SetDevicesDeviceModeTypeByScenarioId
            /// <summary>
            /// Sets the device mode of a list of devices.
            /// </summary>
            /// <param name="deviceIdsControllableByScenario">An enumeration of device id's. Only the devicemode of the provided id's will be altered. If a device id isnt part of this enum, it wont be changed.</param>
            /// <param name="scenarioId">Scenario id to get the devices to alter the devicemode for.</param>
            /// <param name="dmt">Devicemode type to set.</param>
            public void SetDevicesDeviceModeTypeByScenarioId(IEnumerable<int> deviceIdsControllableByScenario, int scenarioId, DeviceModeType dmt)
            {
                var deviceAccess = BusinessInstances.Device;
                var devices = GetDevicesByScenarioId(scenarioId, ref deviceAccess);
                var toAlter = from deviceInScenario in devices
                              join deviceId in deviceIdsControllableByScenario on
                                  deviceInScenario.ID equals deviceId
                              select deviceInScenario;
                foreach (var newObj in toAlter)
                {
                    if (newObj == null)
                    {
                        var msg = string.Format("An attempt was made to set a device tied to scenario {0} to device mode type {1} but a null value was returned.", scenarioId, dmt);
                        LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
                        throw new Exception(msg);
                    }

                    Device newDeviceObj;
                    try
                    {
                        newDeviceObj = newObj.ShallowClone();
                    }
                    catch (Exception e)
                    {
                        var msg = string.Format("An attempt was made to set a device with id {2} tied to scenario {0} to device mode type {1} but a null value was returned.", scenarioId, dmt, newObj.ID);
                        LogHelper.Logger.LogError("BusinessAccess - Scenarios", msg);
                        if (e.InnerException != null)
                            throw new Exception(msg, e);
                        else
                            throw new Exception(msg, e);
                    }

                    deviceAccess.SetDeviceModeTypeByDeviceId(ref newDeviceObj, dmt);
                }
            }
            #endregion

            #region GetDeviceScenarioStateForCurrentlyActiveScenario
            /// <summary>
            /// How a device relates to the active scenario. ConnectedToScenario decides whether the
            /// scenario governs the device.
            /// </summary>
            public struct DeviceScenarioState
            {
                public int DeviceId;
                public int DeviceModeId;
                public int ScenarioId;
                public bool ConnectedToScenario;

                public static readonly DeviceScenarioState False = new DeviceScenarioState { ConnectedToScenario = false };
            }

            public DeviceScenarioState GetDeviceScenarioStateForCurrentlyActiveScenario(int deviceId)
            {
                // The default reports the device as not connected, with scenario ALAutomatic. It
                // is returned when no scenario is active, when ALAutomatic is active, or when the
                // device is unknown.
                var ret = new DeviceScenarioState
                              {
                                  ConnectedToScenario = false,
                                  DeviceId = deviceId,
                                  DeviceModeId = -1,
                                  ScenarioId = IdConstants.ScenarioAllAutoId
                              };

                var active = BusinessInstances.Scenario.GetActiveScenario();
                if (active == null || active.ID == IdConstants.ScenarioAllAutoId)
                    return ret;

                var device = BusinessInstances.Device.GetDeviceById(deviceId);
                if (device == null)
                    return ret;

                ret.ScenarioId = active.ID;
                ret.DeviceId = deviceId;
                ret.DeviceModeId = device.Mode.ID;

                // In the manual scenario a device counts as connected only if its mode ID is 1.
                if (active.ID == IdConstants.ScenarioAllStoppedId)
                {
                    ret.ConnectedToScenario = device.Mode.ID == IdConstants.DeviceModeManualId;
                    ret.DeviceModeId = device.Mode.ID;
                    return ret;
                }

                // GetScenariosByDeviceId always adds scenarios 1 and 2, but the active scenario is
                // neither here, so only real connection rows decide the result.
                var ids = GetScenariosByDeviceId(deviceId);
                ret.ConnectedToScenario = ids.Any(scenario => scenario.ID == active.ID);

                return ret;
            }
            #endregion

            #region GetScenariosDevices
            /// <summary>
            /// Returns all objects.
            /// Access is read-through to the pool.
            /// </summary>
            /// <returns>An array of objects, never null.</returns>
            public ScenarioDevice[] GetScenariosDevices()
            {
                // Validating status. Marker from db will always be more current than the one in pool.
                if (PoolStatusProperties.ScenariosDevices.Equals(PoolStatus.Initializing) ||
                    PoolStatusProperties.ScenariosDevices.Equals(PoolStatus.Disabled) ||
                    PoolStatusProperties.ScenariosDevices.Equals(PoolStatus.Uninitialized)  ||
					!EntityMarkerValid(typeof(ScenarioDevice)))
                {
                    // Get from db.
                    var scenariosDevices = DataInstances.ScenariosDevices.GetScenariosDevices();
                    var ret = new ScenarioDevice[scenariosDevices.ScenariosDevices.Count];

                    // Convert to object.
                    for (int i = 0; i < ret.Length; i++)
                        ret[i] = GetEntityFromDataRow(scenariosDevices.ScenariosDevices[i]);

                    // Update pool and set status for pool.
                    PoolStatusProperties.ScenariosDevices = FlagAndUpdatePool(typeof(ScenarioDevice), ret, PoolStatusProperties.ScenariosDevices);

                    // Update intracommunication store.
                    if (!PoolStatusProperties.ScenariosDevices.Equals(PoolStatus.Disabled))
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScenarioDevice), GetEntityMarkerFromDB(typeof(ScenarioDevice)));

                    // Force recalc.
                    InvocationEvalStateHelper.ForceEval();

                    // Return data.
                    return ret;
                }
                // Read from pool.
                else
                {
                    // Like GetScenarios, the array is copied so callers get their own ordering.
                    // The elements are still the pooled instances.
                    var pool = EntityPool.GetAllFromPool(typeof(ScenarioDevice));
                    var ret = new ScenarioDevice[pool.Length];
                    pool.CopyTo(ret, 0);

                    return ret;
                }
            }
            #endregion

            #region DeleteDeviceScenarioConnection
            /// <summary>
            /// Deletes a connection between device and scenario. The device devicemode will be reset to either ControlledByScheduleAndEvaluation or ControlledBySchedule, depending on connected rules.
            /// Calling this method will reset the devicestate of the deviceid provided to it, so it doesnt implement the state of the scenario it's currently removed from.
            /// </summary>
            /// <param name="deviceId">Device id.</param>
            /// <param name="scenarioId">Scenario id.</param>
            /// <returns>True if operation succeeded, false otherwise.</returns>
            public bool DeleteDeviceScenarioConnection(int deviceId, int scenarioId)
            {
                var ret = false;

                // Cant alter the predefined scenarios.
                if (scenarioId == IdConstants.ScenarioAllAutoId || scenarioId == IdConstants.ScenarioAllStoppedId)
                {
                    var msg = string.Format("Attempted to delete a device {0} from scenario {1}. This scenario is a predefined scenario that doesn't allow device connections.", deviceId, scenarioId);
                    LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg);
                    return false;
                }

                try
                {
                    ret = DataInstances.ScenariosDevices.DeleteScenariosDevicesConnection(scenarioId, deviceId);
                    return ret;
                }
                finally
                {
                    if (ret)
                    {
                        // Get active scenario.
                        var activeScenario = new ScenarioEntity().GetActiveScenario();

                        // The device's mode changes only when the connection was removed from the
                        // scenario that is active right now. For any other scenario the device's
                        // current mode is still right.
                        if (activeScenario != null && scenarioId == activeScenario.ID && activeScenario.ID != IdConstants.ScenarioAllAutoId && activeScenario.ID != IdConstants.ScenarioAllStoppedId)
                        {
                            // Reset the device to either ControlledByScheduleAndEvaluation or ControlledBySchedule.
                            // Manual is left untouched since it's a special scenario not designed to have devices connected (shouldn't be possible).
                            if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(deviceId))
                                BusinessInstances.Device.SetDeviceModeTypeByDeviceId(deviceId, DeviceModeType.ScheduleAndRuleDriven);
                            else
                                BusinessInstances.Device.SetDeviceModeTypeByDeviceId(deviceId, DeviceModeType.ScheduleDriven);
                        }
                    }

                    // Update intracom marker.
                    IntraCommunicationStore.UpdateEntityMarker<ScenarioDevice>(EntityPoolDataAccessInstance);

                    // Force recalc.
                    InvocationEvalStateHelper.ForceEval();
                }
			}
			#endregion

            #region DeleteDeviceScenarioConnectionsByDeviceId
            /// <summary>
            /// Deletes all scenario connections of a device.
            /// Access is write-through.
            /// Attempts to delete connections for scenario with id 1 and 2 will
            /// be ignored and be treated as they didnt exist.
            /// </summary>
            /// <returns>True if the operation succeeded, false otherwise.</returns>
            public bool DeleteDeviceScenarioConnectionsByDeviceId(int deviceId)
            {
                var all = GetScenariosDevices();
                // The list is materialized before the deletes, so the finally block can still see
                // which connections existed.
                var allbyDevice = all.Where(sd => sd.DeviceId == deviceId).ToList();

                try
                {
                    var ret = true;
                    foreach (var obj in allbyDevice)
                    {
                        // Device can reside in scenario with id 1 and 2 but they cant
                        // be deleted. The basic request of deleting a connection for those
                        // scenarios will always fail in the businessaccess tier.
                        if (obj != null && obj.ScenarioId != IdConstants.ScenarioAllAutoId && obj.ScenarioId != IdConstants.ScenarioAllStoppedId)
                        {
                            // After the first failure, the short-circuit skips every remaining
                            // delete. The rest of the device's connections then stay in place.
                            ret = ret && DataInstances.ScenariosDevices.DeleteScenariosDevicesConnection(obj.ScenarioId, obj.DeviceId);
                        }
                    }
                    return ret;
                }
                finally
                {
                    // Get active scenario.
                    var activeScenario = new ScenarioEntity().GetActiveScenario();

                    // This runs even when the deletes failed. The device's mode is reset if it
                    // used to be connected to the active non-reserved scenario.
                    if (activeScenario != null && activeScenario.ID != IdConstants.ScenarioAllAutoId && activeScenario.ID != IdConstants.ScenarioAllStoppedId)
                    {
                        // Find what connection was removed.
                        foreach (var sd in allbyDevice)
                            if (sd != null && sd.ScenarioId == activeScenario.ID)
                            {
                                // Reset the device to either ControlledByScheduleAndEvaluation or ControlledBySchedule.
                                // Manual is left untouched since it's a special scenario that's not designed to have devices connected (shouldn't be possible).
                                var deviceAccess = BusinessInstances.Device;
                                if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(deviceId))
                                    deviceAccess.SetDeviceModeTypeByDeviceId(sd.DeviceId, DeviceModeType.ScheduleAndRuleDriven);
                                else
                                    deviceAccess.SetDeviceModeTypeByDeviceId(sd.DeviceId, DeviceModeType.ScheduleDriven);
                                break;
                            }
                    }

                    // Update intracom marker.
                    IntraCommunicationStore.UpdateEntityMarker<ScenarioDevice>(EntityPoolDataAccessInstance);

                    // Force recalc.
                    InvocationEvalStateHelper.ForceEval();
                }
            }
            #endregion

            #region DeleteDeviceScenarioConnectionsByScenarioId
            /// <summary>
            /// Deletes all device connections of a scenario.
            /// </summary>
            /// <returns>True if the operation succeeded, false otherwise.</returns>
            public bool DeleteDeviceScenarioConnectionsByScenarioId(int scenarioId)
            {
                // Cant alter predefined scenarios.
                if (scenarioId == IdConstants.ScenarioAllAutoId || scenarioId == IdConstants.ScenarioAllStoppedId)
                {
                    var msg = string.Format("Attempted to delete devices from scenario {0}. This scenario is a predefined scenario that doesn't allow device connections.", scenarioId);
                    LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg);
                    return false;
                }

                var all = GetScenariosDevices();
                // This query is deferred and runs against the array fetched above, so the deletes
                // do not change what it enumerates.
                var allbyScenario = all.Where(sd => sd.ScenarioId == scenarioId);

                try
                {
                    var ret = true;
                    foreach (var ent in allbyScenario)
                    {
                        if (ent != null)
                        {
                            // As above, deletion stops after the first failure.
                            ret = ret && DataInstances.ScenariosDevices.DeleteScenariosDevicesConnection(ent.ScenarioId, ent.DeviceId);
                        }
                        else
                            ret = false;
                    }
                    return ret;
                }
                finally
                {
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<ScenarioDevice>(EntityPoolDataAccessInstance);

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
                }
			}
			#endregion

            #region SaveDeviceScenarioConnection
			/// <summary>
			/// Creates a device connection towards a scenario.
			/// </summary>
			/// <param name="deviceId">Device id.</param>
			/// <param name="scenarioId">Scenario id.</param>
			/// <param name="deviceStateId">Device state id.</param>
            /// <param name="dimLvl">Dimlevel for the device state id.</param>
			/// <returns>True if the operation succeeded, false otherwise.</returns>
            public bool SaveDeviceScenarioConnection(int deviceId, int scenarioId, int deviceStateId, int? dimLvl)
			{
                var ret = false;

                // Cant alter the predefined scenarios.
                if (scenarioId == IdConstants.ScenarioAllAutoId || scenarioId == IdConstants.ScenarioAllStoppedId)
                {
                    var msg = string.Format("Attempted to tie device {0} to scenario {1} and state {2}. This scenario is a predefined scenario that doesn't allow device connections.", deviceId, scenarioId, deviceStateId);
                    LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg);
                    return false;
                }

                try
                {
                    var data = new DeviceData_V11();
                    var row = data.ScenariosDevices.NewScenariosDevicesRow();
                    // The dim level is optional and stored as NULL when it is absent. The state ID
                    // is always set.
                    row.DeviceStateID = deviceStateId;
                    row.DeviceID = deviceId;
                    row.ScenarioID = scenarioId;
                    if (dimLvl.HasValue)
                        row.DimLevel = dimLvl.Value;
                    else
                        row.SetDimLevelNull();

                    // Save.
                    ret = DataInstances.ScenariosDevices.SaveScenarioDeviceConnection(row);

                    return ret;
                }
                finally
                {
                    if (ret)
                    {
                        // Get active scenario.
                        var activeScenario = BusinessInstances.Scenario.GetActiveScenario();

                        // Operation succeeded, however if the new entry is tied to the currently active scenario, we need to act on this
                        // by activate the connection.
                        // Cant alter the predefined scenarios (except recursively).
                        if (activeScenario != null && scenarioId == activeScenario.ID && activeScenario.ID != IdConstants.ScenarioAllAutoId && activeScenario.ID != IdConstants.ScenarioAllStoppedId)
                        {
                            // Activate device.
                            BusinessInstances.Device.SetDeviceModeTypeByDeviceId(deviceId, DeviceModeType.ScenarioDriven);
                        }
                    }

                    // Update intracom marker.
                    IntraCommunicationStore.UpdateEntityMarker<ScenarioDevice>(EntityPoolDataAccessInstance);

                    // Force recalc.
                    InvocationEvalStateHelper.ForceEval();
                }
			}
			#endregion

			#region GetScenariosByDeviceId
			/// <summary>
			/// Returns scenarios tied to a device.
			/// </summary>
            /// <param name="deviceId">Id of the device to return scenarios for.</param>
			/// <returns>An array of Scenario containing scenarios tied to the device.</returns>
			public Scenario[] GetScenariosByDeviceId(int deviceId)
			{
				var scenarioAccess = new ScenarioEntity();
				return GetScenariosByDeviceId(deviceId, ref scenarioAccess);
			}
			#endregion

            #region GetDeviceStateContainerByDeviceIdAndScenarioId
			/// <summary>
			/// Returns the devicestatecontainer of the device inside the scenario provided to the method.
			/// </summary>
            /// <param name="deviceId">Device id.</param>
			/// <param name="scenarioId">Scenario id.</param>
			/// <returns>The DeviceStateContainer, or null if no state is found.</returns>
            public DeviceStateContainer? GetDeviceStateContainerByDeviceIdAndScenarioId(int deviceId, int scenarioId)
			{
				// The reserved scenarios have no per-device state, so null is returned for them.
				if (scenarioId == IdConstants.ScenarioAllAutoId || scenarioId == IdConstants.ScenarioAllStoppedId)
			        return null;

				var events = GetScenariosDevices().Where(sc => sc.ScenarioId == scenarioId && sc.DeviceId == deviceId).ToArray();
                if (!events.Any())
                    return null;

                // When several rows match, the first wins. A state ID that is missing or not
                // positive gives DeviceStateNotDefined.
                var stateId = events[0].DeviceStateId.HasValue ? events[0].DeviceStateId.Value : -1;
			    var state = stateId > 0 ? BusinessInstances.DeviceState.GetDeviceStateById(stateId) : DeviceStateNotDefined;

                // Forced is always true for scenario states.
                var ret = new DeviceStateContainer {DimLevel = events[0].DimLevel, Forced = true, GeneratedBy = new List<EntityMetadataContainer>(), State = state};

			    // Return devicestate.
                return ret;
			}
			#endregion

			#region GetDevicesByScenarioId
			/// <summary>
			/// Get devices by scenario id.
			/// </summary>
			/// <param name="scenarioId">Id of the scenario devices should be fetched from.</param>
			/// <returns>An array of Device containing devices inside the scenario, or all devices if scenario id 1 or 2 is provided (these are special scenarios).</returns>
			public Device[] GetDevicesByScenarioId(int scenarioId)
			{
				var deviceAccess = BusinessInstances.Device;
				return GetDevicesByScenarioId(scenarioId, ref deviceAccess);
			}

			/// <summary>
			/// A null deviceAccess is replaced, and the replacement is passed back to the caller
			/// through ref.
			/// </summary>
			internal Device[] GetDevicesByScenarioId(int scenarioId, ref DeviceAccess.DeviceEntity deviceAccess)
			{
				if (deviceAccess == null)
					deviceAccess = BusinessInstances.Device;

				// Scenario id 1 and 2 will always include all devices.
				if (scenarioId == IdConstants.ScenarioAllAutoId || scenarioId == IdConstants.ScenarioAllStoppedId)
					return deviceAccess.GetDevices();

				var results = GetScenariosDevices().Where(sc => sc.ScenarioId == scenarioId).GetEnumerator();
				var list = new List<Device>();

				while (results.MoveNext())
				{
					if (results.Current != null)
					{
						// The result can contain null entries if a connection row points to a
						// device that GetDeviceById does not find.
						var device = deviceAccess.GetDeviceById(results.Current.DeviceId);
						list.Add(device);
					}
				}

				return list.ToArray();
			}
			#endregion

			#region GetScenariosByDeviceId
			/// <summary>
			/// Returns the connected scenarios plus scenarios 1 and 2, which every device belongs
			/// to implicitly. The result is sorted by ID, so the reserved scenarios come first.
			/// </summary>
			internal Scenario[] GetScenariosByDeviceId(int deviceId, ref ScenarioEntity scenarioAccess)
			{
				if (scenarioAccess == null)
					scenarioAccess = new ScenarioEntity();

				var results = GetScenariosDevices().Where(sc => sc.DeviceId == deviceId).GetEnumerator();
				var list = new List<Scenario>();

				bool setManual = false, setAllAuto = false;
				while (results.MoveNext())
				{
					if (results.Current != null)
					{
						var scenarioId = results.Current.ScenarioId;

						if (scenarioId == IdConstants.ScenarioAllAutoId)
							setAllAuto = true;
						else if (scenarioId == IdConstants.ScenarioAllStoppedId)
							setManual = true;

						// A connection row pointing to an unknown scenario adds null. OrderBy
						// below then throws NullReferenceException.
						list.Add(scenarioAccess.GetScenarioById(results.Current.ScenarioId));
					}
				}

				// Add always bonded scenarios.
				if (!setAllAuto)
					list.Add(scenarioAccess.GetScenarioById(IdConstants.ScenarioAllAutoId));
				if (!setManual)
					list.Add(scenarioAccess.GetScenarioById(IdConstants.ScenarioAllStoppedId));

				// Sort on scenario id.
				return list.OrderBy(s => s.ID).ToArray();
			}
			#endregion

			#region GetDataRowFromEntity
			internal static DeviceData_V11.ScenariosDevicesRow GetDataRowFromEntity(ScenarioDevice c)
			{
				var data = new DeviceData_V11();
				var row = data.ScenariosDevices.NewScenariosDevicesRow();

				row.ScenarioID = c.ScenarioId;
				row.DeviceID = c.DeviceId;
                if (c.DeviceStateId.HasValue)
				    row.DeviceStateID = c.DeviceStateId.Value;
                else
                    row.SetDeviceStateIDNull();
                if (c.DimLevel.HasValue)
                    row.DimLevel = c.DimLevel.Value;
                else
                    row.SetDimLevelNull();

			    return row;
			}
			#endregion

			#region GetEntityFromDataRow
			internal static ScenarioDevice GetEntityFromDataRow(DeviceData_V11.ScenariosDevicesRow dr)
			{
				var ret = new ScenarioDevice();

				ret.DeviceId = dr.DeviceID;
                ret.DeviceStateId = !dr.IsDeviceStateIDNull() ? dr.DeviceStateID : (int?)null;
				ret.ScenarioId = dr.ScenarioID;
                ret.DimLevel = !dr.IsDimLevelNull() ? dr.DimLevel : (int?)null;
				// The composite ID "scenarioId_deviceId" identifies the row in the pool. Example:
				// scenario 5 with device 12 gives "5_12".
				ret.ID = string.Format("{0}_{1}", ret.ScenarioId.ToString(CultureInfo.InvariantCulture), ret.DeviceId.ToString(CultureInfo.InvariantCulture));

				ret.IsLightweight = false;

				return ret;
			}
			#endregion
        }
		#endregion

		#region ScheduledScenarioEntity
		/// <summary>
		/// Business access for the scheduled-scenario chain: the active scenario followed by its
		/// successors, each with a start and end time.
		/// </summary>
		public sealed class ScheduledScenarioEntity : AbstractEntityAccess
		{
			#region RecalcScheduledScenarios
			/// <summary>
			/// Recalculates the scheduled scenarios, starting from the currently active scenario.
			/// </summary>
			/// <param name="lastActiveScenario">The scenario that was active before scheduling. Used to store the start date and ending of the firstscenario. Can be null.</param>
			/// <param name="allScenarios">If null, scenarios are fetched from db. Set to null for the function to fetch the entire list of scenarios. The enum is what's used to set next scenario available in line.</param>
			public void RecalcScheduledScenarios(Scenario lastActiveScenario, Scenario[] allScenarios)
			{
			    if (allScenarios == null)
				{
					var scenarioAccess = BusinessInstances.Scenario;
					allScenarios = scenarioAccess.GetScenarios();
				}

				// lastActiveScenario needs to be fetched from list, since it might not be the same reference as the one fetched from db.
				// That way RecalcScheduledScenarios method can not match up against the
				// Active property set on the objects.
				if (lastActiveScenario != null)
				    lastActiveScenario = allScenarios.FirstOrDefault(s => s.ID == lastActiveScenario.ID);

				var activeScenario = allScenarios.FirstOrDefault(s => s.Active);

				// Always delete.
				DeleteScheduledScenarios(false);

				if (activeScenario == null)
					return;

				var ret = new List<ScheduledScenario>();

				// Generate 10 dates by default.
				var scenarioEntity = new ScenarioEntity();
				var thisLevel = new ScheduledScenario { Scenario = activeScenario, PreviousScenario = lastActiveScenario };
				// The recursion stops after depth 10, which caps the chain at 11 entries. This
				// also bounds cycles such as a scenario that names itself as next.
				ScheduleScenariosRecursive(thisLevel, true, true, null, lastActiveScenario, ref ret, ref allScenarios, ref scenarioEntity, 0, 10);

				// Special case, if calc contains no scheduled scenarios, scenario 1 would be the only available candidate.
				// Set dates to null.
				if (ret.Count == 1 && ret[0].ID == IdConstants.ScenarioAllAutoId)
					ret.Clear();

				// Save all.
				SaveScheduledScenarios(ret.ToArray());
			}
			#endregion

			#region ScheduleScenariosRecursive
			/// <summary>
			/// Appends toSchedule and then its successor chain to scheduled. The first call sets
			/// the start to now. Each later entry ends relative to the end time of the entry before
			/// it.
			/// </summary>
			private void ScheduleScenariosRecursive(ScheduledScenario toSchedule, bool firstScenarioIsNowScheduled, bool setToStarted, ScheduledScenario previouslyScheduledScenario, Scenario activeWhenSchedulationWasInitiated, ref List<ScheduledScenario> scheduled, ref Scenario[] allScenarios, ref ScenarioEntity access, int curDepth, int maxDepth)
			{
				// Check depth.
				if (curDepth > maxDepth)
				{
					var msg = string.Format("Recursive scenario schedulation has reached it's maximum depth. Maximum depth is {0}.", maxDepth);
					LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg);
				}
				else
				{
					Scenario current = toSchedule.Scenario;

					// Scenario enlightenment. Get full object if we need to.
					if (current.IsLightweight)
						current = access.GetScenarioById(current.ID);

					// Calculate ending time of this scenario.
					toSchedule.Ends = ScenarioEntity.CalcScheduledScenarioEndingTime(toSchedule.Scenario, null, previouslyScheduledScenario == null ? (DateTime?) null : previouslyScheduledScenario.Ends, true);

					// Setting previous scenario.
					if (firstScenarioIsNowScheduled)
						toSchedule.PreviousScenario = activeWhenSchedulationWasInitiated;
					else
					{
						if (previouslyScheduledScenario == null)
							throw new ArgumentException("Previously scheduled scenario is null");

						toSchedule.PreviousScenario = previouslyScheduledScenario.Scenario;
					}

					// Determine the next scenario.
					switch (current.NextScenarioType)
					{
						case ScenarioSuccessor.AllAutomatic:
							toSchedule.NextScenario = new Scenario {ID = IdConstants.ScenarioAllAutoId, IsLightweight = true};
							break;
						case ScenarioSuccessor.AllManual:
							toSchedule.NextScenario = new Scenario { ID = IdConstants.ScenarioAllStoppedId, IsLightweight = true };
							break;
						case ScenarioSuccessor.PreviousScenario:
							// Figure out what scenario was active when we first started scheduling.
							Scenario activeWhenFirstScenarioIsWoken = null;

							// For the first entry, the scenario to return to is the one that was
							// active before scheduling began.
							if (firstScenarioIsNowScheduled)
							{
								// If there are any scenario active in the first place, the PreviousScenario 
								// of this ScheduledScenario is the correct one.
								if (activeWhenSchedulationWasInitiated != null)
									activeWhenFirstScenarioIsWoken = activeWhenSchedulationWasInitiated;
							}
							else
							{
								// The PreviousScenario entry in the list of ScheduledScenarios of
								// the previous one bonded to this scenario is the one that was active when
								// the first scenario was woken.
								if (scheduled.Count > 0)
									activeWhenFirstScenarioIsWoken = scheduled[scheduled.Count - 1].PreviousScenario;
							}

							if (activeWhenFirstScenarioIsWoken == null)
							{
								var msg = string.Format("The scheduled scenario with id {0}, tied to scenario {1} is set to active the previously scenario once it's finished executing but no previously scheduled scenario was found. The scenario executed after scenario {1} will be AllAutomatic.", toSchedule.Scenario, current.ID);
								LogHelper.Logger.LogWarning("BusinessAccess - Scenarios", msg);
								// When there is nothing to return to, the chain falls back to
								// ALAutomatic.
								activeWhenFirstScenarioIsWoken = new Scenario {ID = IdConstants.ScenarioAllAutoId, IsLightweight = true};
							}

							toSchedule.NextScenario = activeWhenFirstScenarioIsWoken;
							break;
						case ScenarioSuccessor.SpecificScenario:
							// This yields null if the named successor is not in allScenarios, and
							// the chain then ends. It throws if current.NextScenario is null.
							var next = allScenarios.FirstOrDefault(s => s.ID == current.NextScenario.ID);
							toSchedule.NextScenario = next;
							break;
						case ScenarioSuccessor.NoSuccessor:
							toSchedule.NextScenario = null;
							break;
						default:
							// An unknown successor type throws, except on the reserved scenarios,
							// where it ends the chain.
							if (current.ID != IdConstants.ScenarioAllAutoId && current.ID != IdConstants.ScenarioAllStoppedId)
							{
								// Invalid argument.
								throw new ArgumentException(string.Format("Invalid argument to calc, {0}.", current.NextScenarioType));
							}
							else
							{
								toSchedule.NextScenario = null;
							}
							break;
					}

					// Setting started.
					if (firstScenarioIsNowScheduled && setToStarted)
						toSchedule.Started = DateTime.Now;

					// Add.
					scheduled.Add(toSchedule);

					// Further calc.
					if (toSchedule.NextScenario != null)
					{
						var newLevel = new ScheduledScenario { Scenario = toSchedule.NextScenario, PreviousScenario = toSchedule.Scenario };
						// Later levels pass false twice, so only the first entry gets a start
						// time.
						ScheduleScenariosRecursive(newLevel, false, false, toSchedule, activeWhenSchedulationWasInitiated, ref scheduled, ref allScenarios, ref access, curDepth + 1, maxDepth);
					}
				}
			}
			#endregion

			#region GetScheduledScenariosByScenarioId
			public ScheduledScenario[] GetScheduledScenariosByScenarioId(int id)
			{
				// Scenario is always set by GetEntityFromDataRow, so the lambda can read its ID
				// without a null check.
				return GetScheduledScenarios().Where(s => s.Scenario.ID == id).ToArray();
			}
			#endregion

			#region GetScheduledScenarios
			/// <summary>
			/// Returns all objects.
			/// Access is read-through to the pool.
			/// </summary>
			/// <returns>An array of objects, never null.</returns>
			public ScheduledScenario[] GetScheduledScenarios()
			{
				// Validating status. Marker from db will always be more current than the one in pool.
				if (PoolStatusProperties.ScheduledScenarios.Equals(PoolStatus.Initializing) ||
					PoolStatusProperties.ScheduledScenarios.Equals(PoolStatus.Disabled) ||
					PoolStatusProperties.ScheduledScenarios.Equals(PoolStatus.Uninitialized) ||
					!EntityMarkerValid(typeof(ScheduledScenario)))
				{
					// Get from db.
					var scheduledScenarios = DataInstances.ScheduledScenario.GetScheduledScenarios();
					var ret = new ScheduledScenario[scheduledScenarios.ScheduledScenarios.Count];

					// Convert to object.
					for (int i = 0; i < ret.Length; i++)
						ret[i] = GetEntityFromDataRow(scheduledScenarios.ScheduledScenarios[i]);

					// Order resultset on id.
					ret = ret.OrderBy(s => s.ID).ToArray();

					// Update pool and set status for pool.
					PoolStatusProperties.ScheduledScenarios = FlagAndUpdatePool(typeof(ScheduledScenario), ret, PoolStatusProperties.ScheduledScenarios);

					// Update intracommunication store.
					if (!PoolStatusProperties.ScheduledScenarios.Equals(PoolStatus.Disabled))
						EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(ScheduledScenario), GetEntityMarkerFromDB(typeof(ScheduledScenario)));

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();

					// Return data.
					return ret;
				}
				// Read from pool.
				else
				{
					var pool = EntityPool.GetAllFromPool(typeof(ScheduledScenario));
					var ret = new ScheduledScenario[pool.Length];
					pool.CopyTo(ret, 0);

					return ret;
				}
			}
			#endregion

			#region DeleteScheduledScenarios
			/// <summary>
			/// Deletes all scheduled scenarios and sets the active scenario to inactive.
			/// Access is write-through.
			/// </summary>
			/// <returns>The number of rows affected.</returns>
			public int DeleteScheduledScenarios()
			{
				// The public overload also deactivates the active scenario.
				// RecalcScheduledScenarios uses the private overload with false, because it must
				// keep the active scenario.
				return DeleteScheduledScenarios(true);
			}
			#endregion

			#region DeleteScheduledScenarioById
			/// <summary>
			/// Deletes a scheduled scenario.
			/// Access is write-through.
			/// </summary>
			/// <param name="id">Id of the scheduledscenario to delete.</param>
			/// <returns>True, if the scheduled scenario was deleted. False otherwise.</returns>
			public bool DeleteScheduledScenarioById(int id)
			{
				try
				{
					return DataInstances.ScheduledScenario.DeleteScheduledScenarioById(id);
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<ScheduledScenario>(EntityPoolDataAccessInstance);

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
				}
			}
			#endregion

			#region SaveScheduledScenario
		    /// <summary>
		    /// Saves a scheduled scenario.
		    /// </summary>
		    /// <param name="s">Scheduled scenario to save.</param>
		    /// <returns>Number of affected rows by this commmand.</returns>
		    public int SaveScheduledScenario(ScheduledScenario s)
			{
				// DataAccess class.
				var dra = GetDataRowFromEntity(s);

				try
				{
					return DataInstances.ScheduledScenario.SaveScheduledScenario(dra);
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<ScheduledScenario>(EntityPoolDataAccessInstance);

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
				}
			}
			#endregion

			#region SaveScheduledScenarios
			private void SaveScheduledScenarios(ScheduledScenario[] scenarios)
			{
				// DataAccess class.
				var dra = GetDataRowsFromEntity(scenarios);

				try
				{
					// The rows are saved one by one with no transaction. A failure part way leaves
					// a partial chain, and the marker is still bumped in finally.
					for (int i = 0; i < dra.Length; i++)
						DataInstances.ScheduledScenario.SaveScheduledScenario(dra[i]);
				}
				finally
				{
					// Update intracom marker.
					IntraCommunicationStore.UpdateEntityMarker<ScheduledScenario>(EntityPoolDataAccessInstance);

					// Force recalc.
					InvocationEvalStateHelper.ForceEval();
				}
			}
			#endregion

			#region DeleteScheduledScenarios
			private int DeleteScheduledScenarios(bool setActiveToInactive)
			{
				if (setActiveToInactive)
				{
					try
					{
						return DataInstances.ScheduledScenario.DeleteScheduledScenarios();
					}
					finally
					{
						// Update intracom marker.
						IntraCommunicationStore.UpdateEntityMarker<ScheduledScenario>(EntityPoolDataAccessInstance);

						// Set current active to inactive.
						var accessObj = new ScenarioEntity();
						// SetScenarioInactive ends by calling RecalcScheduledScenarios, which
						// deletes the table again and finds no active scenario, so the table stays
						// empty.
						var active = accessObj.GetActiveScenario();
						if (active != null)
							accessObj.SetScenarioInactive(active.ID);
					}
				}
				else
				{
					try
					{
						return DataInstances.ScheduledScenario.DeleteScheduledScenarios();
					}
					finally
					{
						// Update intracom marker.
						IntraCommunicationStore.UpdateEntityMarker<ScheduledScenario>(EntityPoolDataAccessInstance);
					}
				}
			}
			#endregion

			#region GetDataRowsFromEntity
			internal static DeviceData_V11.ScheduledScenariosRow[] GetDataRowsFromEntity(ScheduledScenario[] sc)
			{
				var data = new DeviceData_V11();
				var scheduled = new List<DeviceData_V11.ScheduledScenariosRow>();

				for (int i = 0; i < sc.Length; i++)
				{
					var row = data.ScheduledScenarios.NewScheduledScenariosRow();

					// Ends and Started are written directly, including default values. A reader
					// gets them back unchanged.
					row.ScheduledScenarioEnds = sc[i].Ends;
					row.ScheduledScenarioID = sc[i].ID;
					if (sc[i].NextScenario != null)
						row.ScheduledScenarioNextScenarioID = sc[i].NextScenario.ID;
					if (sc[i].PreviousScenario != null)
						row.ScheduledScenarioPreviousScenarioID = sc[i].PreviousScenario.ID;
					row.ScheduledScenarioScenarioID = sc[i].Scenario.ID;
					row.ScheduledScenarioStarted = sc[i].Started;

					scheduled.Add(row);
				}

				return scheduled.ToArray();
			}
			#endregion

			#region GetDataRowFromEntity
			internal static DeviceData_V11.ScheduledScenariosRow GetDataRowFromEntity(ScheduledScenario sc)
			{
				var data = new DeviceData_V11();
				var row = data.ScheduledScenarios.NewScheduledScenariosRow();

				row.ScheduledScenarioEnds = sc.Ends;
				row.ScheduledScenarioID = sc.ID;
				if (sc.NextScenario != null)
					row.ScheduledScenarioNextScenarioID = sc.NextScenario.ID;
				if (sc.PreviousScenario != null)
					row.ScheduledScenarioPreviousScenarioID = sc.PreviousScenario.ID;
				row.ScheduledScenarioScenarioID = sc.Scenario.ID;
				row.ScheduledScenarioStarted = sc.Started;

				return row;
			}
			#endregion

			#region GetEntityFromDataRow
			internal static ScheduledScenario GetEntityFromDataRow(DeviceData_V11.ScheduledScenariosRow dr)
			{
				var ret = new ScheduledScenario();
				
				ret.ID = dr.ScheduledScenarioID;
				if (!dr.IsScheduledScenarioEndsNull()) ret.Ends = dr.ScheduledScenarioEnds;
				if (!dr.IsScheduledScenarioNextScenarioIDNull()) ret.NextScenario = new Scenario {ID = dr.ScheduledScenarioNextScenarioID, IsLightweight = true};
				if (!dr.IsScheduledScenarioPreviousScenarioIDNull()) ret.PreviousScenario = new Scenario {ID = dr.ScheduledScenarioPreviousScenarioID, IsLightweight = true};
				// All scenario references read back are lightweight IDs. Callers must load them
				// before reading scenario data.
				ret.Scenario = new Scenario {ID = dr.ScheduledScenarioScenarioID, IsLightweight = true};
				if (!dr.IsScheduledScenarioStartedNull()) ret.Started = dr.ScheduledScenarioStarted;

				ret.IsLightweight = false;

				return ret;
			}
			#endregion
		}
		#endregion

		#region DataInstances
		/// <summary>
		/// Provides fast, uniform and lazy access to all underlying DataAccess classes, for this BusinessAccess class.
		/// </summary>
		internal sealed class DataInstances
		{
			private static WelreRel.Server.DataAccess.Scenarios.ScenarioDataAccess _scenarioDataAccess;
			private static WelreRel.Server.DataAccess.Scenarios.ScenariosDevicesDataAccess _scenariosDevicesDataAccess;
			private static WelreRel.Server.DataAccess.Scenarios.ScheduledScenarioDataAccess _scheduledScenariosDataAccess;

			#region ScenariosDevices
			internal static WelreRel.Server.DataAccess.Scenarios.ScenariosDevicesDataAccess ScenariosDevices
			{
				// These are created lazily without locking. Two threads that arrive together may
				// each build an instance, and one of them is then discarded.
				get { return _scenariosDevicesDataAccess ?? (_scenariosDevicesDataAccess = new WelreRel.Server.DataAccess.Scenarios.ScenariosDevicesDataAccess()); }
			}
			#endregion

			#region Scenarios
			internal static WelreRel.Server.DataAccess.Scenarios.ScenarioDataAccess Scenario
			{
				get { return _scenarioDataAccess ?? (_scenarioDataAccess = new WelreRel.Server.DataAccess.Scenarios.ScenarioDataAccess()); }
			}
			#endregion

			#region ScheduledScenarios
			internal static WelreRel.Server.DataAccess.Scenarios.ScheduledScenarioDataAccess ScheduledScenario
			{
				get { return _scheduledScenariosDataAccess ?? (_scheduledScenariosDataAccess = new WelreRel.Server.DataAccess.Scenarios.ScheduledScenarioDataAccess()); }
			}
			#endregion
		}
		#endregion

		#region PoolStatusProperties
		internal sealed class PoolStatusProperties
		{
			/// <summary>
			/// Volatile makes each status change visible to other threads at once. Check-then-set
			/// sequences on these fields are still not atomic.
			/// </summary>
			private static volatile PoolStatus _scenariosPoolStatus = PoolStatus.Uninitialized;
			private static volatile PoolStatus _scenariosDevicesPoolStatus = PoolStatus.Uninitialized;
			private static volatile PoolStatus _scheduledScenariosPoolStatus = PoolStatus.Uninitialized;

			internal static PoolStatus Scenarios
			{
				get { return _scenariosPoolStatus; }
				set
				{
					var current = _scenariosPoolStatus;
					_scenariosPoolStatus = value;
					// This resolves the class that declares the setter, so the log entry names
					// PoolStatusProperties.
					var type = MethodBase.GetCurrentMethod().DeclaringType;
					if (type != null)
					{
						LogPoolStatusSet(current, value, type.Name, typeof (Scenario));
					}
				}
			}

			internal static PoolStatus ScenariosDevices
			{
				get { return _scenariosDevicesPoolStatus; }
				set
				{
					var current = _scenariosDevicesPoolStatus;
					_scenariosDevicesPoolStatus = value;
					var type = MethodBase.GetCurrentMethod().DeclaringType;
					if (type != null)
					{
						LogPoolStatusSet(current, value, type.Name, typeof (ScenarioDevice));
					}
				}
			}

			internal static PoolStatus ScheduledScenarios
			{
				get { return _scheduledScenariosPoolStatus; }
				set
				{
					var current = _scheduledScenariosPoolStatus;
					_scheduledScenariosPoolStatus = value;
					var type = MethodBase.GetCurrentMethod().DeclaringType;
					if (type != null)
					{
						LogPoolStatusSet(current, value, type.Name, typeof (ScheduledScenario));
					}
				}
			}

			/// <summary>
			/// Resets only the per-entity statuses. ScenarioAccess's own collection status is left
			/// as it is, so InitializePools returns early until that status is also Uninitialized.
			/// </summary>
			internal static void SetAllToUninitialized()
			{
				Scenarios = PoolStatus.Uninitialized;
				ScenariosDevices = PoolStatus.Uninitialized;
				ScheduledScenarios = PoolStatus.Uninitialized;
			}
		}
		#endregion
	}
	#endregion
}
