/*
 * Caches and serves the device-related entities of the server's business layer: devices, groups,
 * modes, types, states and actions. It converts between typed dataset rows and entity objects in
 * both directions. A one-time pooling pass loads each enabled entity kind from the data layer into
 * EntityPool and records a per-kind PoolStatus that every accessor shares; the pass starts from
 * the static constructor or from any accessor constructor. Each nested accessor's list getter
 * serves from the pool only while its status is OpenForBusiness and the stored entity marker is
 * still valid; otherwise it rereads the data layer and refills the pool. Writes go through lazily
 * created data-access objects, then in finally blocks bump the entity marker so cached copies
 * count as stale; device writes also add entity log entries, notify plugins and force an
 * invocation re-evaluation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Server.DataAccess;
using WelreRel.Server.DataAccess.Devices;
using WelreRel.Server.DataAccess.Schemas;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Server;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Holds the process-wide pool state as static members and nests one accessor class per entity
    /// kind; apart from its constructors and InitializePools, it declares only static members.
    /// </summary>
    public sealed class DeviceAccess : AbstractAccess
    {
        /// <summary>
        /// Runs once, before the type is first used. Constructing the throwaway instance already
        /// calls InitializePools through the instance constructor. The explicit InitializePools
        /// call that follows then sees a status other than Uninitialized and returns at once.
        /// </summary>
        static DeviceAccess()
        {
            try
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                    new DeviceAccess().InitializePools();
            }
            catch (Exception ex)
            {
                // When an exception escapes a static constructor, the runtime wraps it in
                // TypeInitializationException and every later use of DeviceAccess in the same
                // application domain fails. For that reason the failure is logged as critical
                // before it is rethrown.
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling",
                                             "Failed to initialize pooling. Exception: " +
                                             LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>
        /// Repeats the lazy check, so an instance created while PoolCollectionStatus is
        /// Uninitialized starts a pooling pass. With Initializing, OpenForBusiness or Disabled,
        /// nothing happens here.
        /// </summary>
        public DeviceAccess()
        {
            try
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                    InitializePools();
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Pooling",
                                             "Failed to initialize pooling. Exception: " +
                                             LogHelper.BuildExceptionString(ex));
                throw;
            }
        }

        /// <summary>
        /// Status of the whole pooling pass, used as a re-entry guard. InitializePools moves it to
        /// Initializing before any accessor is reached, and each accessor constructor starts a pass
        /// only while the status is still Uninitialized.
        /// </summary>
        internal static PoolStatus PoolCollectionStatus { get; set; }

        /// <summary>
        /// Fills the pools in a fixed order, one block per entity kind: modes, types, states,
        /// actions, devices, groups. Each block either loads and opens its pool or marks it
        /// Disabled, so after the pass every per-kind status is OpenForBusiness or Disabled.
        /// </summary>
        protected override void InitializePools()
        {
            // Makes repeat calls no-ops. The static constructor path relies on this, because its
            // instance has already run the pass.
            if (PoolCollectionStatus != PoolStatus.Uninitialized)
                return;

            // Must come before the BusinessInstances lookups below. Any accessor constructed
            // during the pass then sees Initializing and does not start a nested pass that would
            // recurse back into this method.
            PoolCollectionStatus = PoolStatus.Initializing;

            // Used only in the debug log text.
            string accessType = GetType().Name;
            // Global switch, checked before any per-kind switch. When it is off, the else branch
            // disables all six kinds without reading the data layer.
            if (EntityPool.PoolingEnabled)
            {
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (DeviceMode)))
                {
                    // While the kind is Initializing, GetDeviceModes ignores the pool and reads
                    // the data layer. It also stores whatever FlagAndUpdatePool returns before the
                    // refill below runs.
                    PoolStatusProperties.DeviceModes = PoolStatus.Initializing;
                    DeviceModeEntity deviceModeEntity = BusinessInstances.DeviceMode;
                    DeviceMode[] deviceModes = deviceModeEntity.GetDeviceModes();
                    // An empty table skips the refill and the marker update. The guard also keeps
                    // the deviceModes[0] used in the log message in range.
                    if (deviceModes.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                deviceModes[0].GetType().Name));
                        // The pool is refilled first and only then marked with the marker read
                        // from the database. A later EntityMarkerValid check therefore compares
                        // against the state the pool was loaded from.
                        EntityPool.FreeAndRefillPool(deviceModes, typeof(DeviceMode));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(DeviceMode), GetEntityMarkerFromDB(typeof (DeviceMode)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      deviceModes[0].GetType().Name));
                    }
                    // Opened even when no rows were found; later reads then rely on
                    // EntityMarkerValid to choose between the pool and the data layer.
                    PoolStatusProperties.DeviceModes = PoolStatus.OpenForBusiness;
                }
                else
                {
                    // A Disabled status makes GetDeviceModes read the data layer on every call.
                    PoolStatusProperties.DeviceModes = PoolStatus.Disabled;
                }

                // Same load, refill, mark and open sequence as for modes, applied to device types.
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (DeviceType)))
                {
                    PoolStatusProperties.DeviceTypes = PoolStatus.Initializing;
                    DeviceTypeEntity deviceTypeEntity = BusinessInstances.DeviceType;
                    DeviceType[] deviceTypes = deviceTypeEntity.GetDeviceTypes();
                    if (deviceTypes.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                deviceTypes[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(deviceTypes, typeof(DeviceType));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(DeviceType), GetEntityMarkerFromDB(typeof (DeviceType)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      deviceTypes[0].GetType().Name));
                    }
                    PoolStatusProperties.DeviceTypes = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DeviceTypes = PoolStatus.Disabled;
                }

                // Same sequence for device states, which the device and action converters use for
                // their related rows.
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (DeviceState)))
                {
                    PoolStatusProperties.DeviceStates = PoolStatus.Initializing;
                    DeviceStateEntity deviceStateEntity = BusinessInstances.DeviceState;
                    DeviceState[] deviceStates = deviceStateEntity.GetDeviceStates();
                    if (deviceStates.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                deviceStates[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(deviceStates, typeof(DeviceState));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(DeviceState), GetEntityMarkerFromDB(typeof (DeviceState)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      deviceStates[0].GetType().Name));
                    }
                    PoolStatusProperties.DeviceStates = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DeviceStates = PoolStatus.Disabled;
                }

                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (DeviceAction)))
                {
                    PoolStatusProperties.DeviceActions = PoolStatus.Initializing;
                    // Constructed directly instead of through BusinessInstances. Its constructor
                    // sees PoolCollectionStatus already at Initializing and therefore does not
                    // start a nested pass.
                    DeviceActionEntity deviceActionEntity = new DeviceActionEntity();
                    DeviceAction[] deviceActions = deviceActionEntity.GetDeviceActions();
                    if (deviceActions.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                deviceActions[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(deviceActions, typeof(DeviceAction));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(DeviceAction), GetEntityMarkerFromDB(typeof (DeviceAction)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      deviceActions[0].GetType().Name));
                    }
                    PoolStatusProperties.DeviceActions = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DeviceActions = PoolStatus.Disabled;
                }

                // Devices load after modes, types, states and actions have their statuses set.
                // Because the device status is Initializing here, GetDevices takes its data-layer
                // path. That path also refreshes the StaticStore counters and forces an invocation
                // re-evaluation as a side effect.
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (Device)))
                {
                    PoolStatusProperties.Devices = PoolStatus.Initializing;
                    DeviceEntity deviceEntity = BusinessInstances.Device;
                    Device[] devices = deviceEntity.GetDevices();
                    if (devices.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                devices[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(devices, typeof(Device));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(Device), GetEntityMarkerFromDB(typeof (Device)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      devices[0].GetType().Name));
                    }
                    PoolStatusProperties.Devices = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.Devices = PoolStatus.Disabled;
                }

                // Same sequence for device groups, the last kind loaded.
                if (EntityPool.PoolingOfSpecificEntityEnabled(typeof (DeviceGroup)))
                {
                    PoolStatusProperties.DeviceGroups = PoolStatus.Initializing;
                    DeviceGroupEntity deviceGroupEntity = BusinessInstances.DeviceGroup;
                    DeviceGroup[] deviceGroups = deviceGroupEntity.GetDeviceGroups();
                    if (deviceGroups.Length > 0)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format("Initializing pooling for {0}, {1}.", accessType,
                                                                deviceGroups[0].GetType().Name));
                        EntityPool.FreeAndRefillPool(deviceGroups, typeof(DeviceGroup));
                        EntityPool.MarkPoolAndIntraComStoreUpdated(
                            typeof(DeviceGroup), GetEntityMarkerFromDB(typeof (DeviceGroup)));
                        LogHelper.Logger.LogDebug("BusinessAccess - Pooling",
                                                  string.Format(
                                                      "Initialization of pooling for {0}, {1} complete.", accessType,
                                                      deviceGroups[0].GetType().Name));
                    }
                    PoolStatusProperties.DeviceGroups = PoolStatus.OpenForBusiness;
                }
                else
                {
                    PoolStatusProperties.DeviceGroups = PoolStatus.Disabled;
                }

                // Reached only when pooling is globally enabled. The disabled branch leaves
                // PoolCollectionStatus at Initializing, which keeps accessor constructors from
                // starting another pass.
                PoolCollectionStatus = PoolStatus.OpenForBusiness;
            }
            else
            {
                // With pooling off, every getter sees Disabled and goes to the data layer on each
                // call. The order of these six assignments carries no meaning.
                PoolStatusProperties.DeviceTypes = PoolStatus.Disabled;
                PoolStatusProperties.DeviceModes = PoolStatus.Disabled;
                PoolStatusProperties.DeviceStates = PoolStatus.Disabled;
                PoolStatusProperties.DeviceActions = PoolStatus.Disabled;
                PoolStatusProperties.Devices = PoolStatus.Disabled;
                PoolStatusProperties.DeviceGroups = PoolStatus.Disabled;
                LogHelper.Logger.LogStatus("BusinessAccess - Pooling",
                                           string.Format(
                                               "Pooling is disabled for all objects handled by this access object. Pooling for {0} not engaged.",
                                               accessType));
            }
        }

        /// <summary>
        /// Per-kind pool statuses, written by InitializePools and by the getters from their
        /// FlagAndUpdatePool results. They are kept apart from PoolCollectionStatus so one kind can
        /// be Disabled while others are open.
        /// </summary>
        internal sealed class PoolStatusProperties
        {
            /// <summary>
            /// Volatile, so a status written on one thread is seen by getters on other threads. The
            /// start value Uninitialized routes reads to the data layer until pooling runs.
            /// </summary>
            private static volatile PoolStatus _deviceTypePoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _deviceModePoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _deviceStatePoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _devicePoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _deviceActionPoolStatus = PoolStatus.Uninitialized;
            private static volatile PoolStatus _deviceGroupPoolStatus = PoolStatus.Uninitialized;

            internal static PoolStatus DeviceTypes
            {
                get { return _deviceTypePoolStatus; }
                set { _deviceTypePoolStatus = value; }
            }

            internal static PoolStatus DeviceModes
            {
                get { return _deviceModePoolStatus; }
                set { _deviceModePoolStatus = value; }
            }

            internal static PoolStatus DeviceStates
            {
                get { return _deviceStatePoolStatus; }
                set { _deviceStatePoolStatus = value; }
            }

            internal static PoolStatus Devices
            {
                get { return _devicePoolStatus; }
                set { _devicePoolStatus = value; }
            }

            internal static PoolStatus DeviceActions
            {
                get { return _deviceActionPoolStatus; }
                set { _deviceActionPoolStatus = value; }
            }

            internal static PoolStatus DeviceGroups
            {
                get { return _deviceGroupPoolStatus; }
                set { _deviceGroupPoolStatus = value; }
            }

            /// <summary>
            /// Resets only the six per-kind statuses and leaves PoolCollectionStatus as it is. No
            /// accessor constructor starts a new pass as a result, while every getter falls back to
            /// its data-layer path because Uninitialized is one of its bypass conditions.
            /// </summary>
            internal static void SetAllToUninitialized()
            {
                DeviceActions = PoolStatus.Uninitialized;
                DeviceModes = PoolStatus.Uninitialized;
                Devices = PoolStatus.Uninitialized;
                DeviceStates = PoolStatus.Uninitialized;
                DeviceTypes = PoolStatus.Uninitialized;
                DeviceGroups = PoolStatus.Uninitialized;
            }
        }

        /// <summary>
        /// Business accessor for Device entities. It reads through the pool, converts rows to
        /// entities and back, and wraps each write with marker updates, entity log entries and
        /// invocation re-evaluation.
        /// </summary>
        public sealed class DeviceEntity : AbstractEntityAccess
        {
            /// <summary>
            /// Starts pooling lazily if no pass has begun yet; each of the other accessor
            /// constructors below follows the same pattern.
            /// </summary>
            internal DeviceEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            /// <summary>
            /// Filters after GetDevices, so the pool-or-data-layer choice and its side effects
            /// still happen. With false, the unfiltered array is returned as is.
            /// </summary>
            public Device[] GetDevices(bool onlyEnabledDevices)
            {
                if (onlyEnabledDevices)
                    return (from d in this.GetDevices() where d.Enabled select d).ToArray();
                else
                    return GetDevices();
            }

            public Device[] GetDevices()
            {
                // Any of the four conditions forces a data-layer read: pooling still loading,
                // switched off, never started, or an entity marker that no longer matches. Every
                // write in this class bumps that marker through UpdateEntityMarker<Device>.
                if (PoolStatusProperties.Devices == PoolStatus.Initializing ||
                    PoolStatusProperties.Devices == PoolStatus.Disabled ||
                    PoolStatusProperties.Devices == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof(Device)))
                {
                    // Each row becomes a Device through GetEntityFromDataRow. Related mode, type,
                    // state and group rows are converted when the dataset carries them and
                    // replaced by ID-only placeholders otherwise.
                    DeviceData_V11 devicesData = DataInstances.Device.GetDevices();
                    Device[] result = new Device[devicesData.Devices.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(devicesData.Devices[i]);
                    }
                    // FlagAndUpdatePool receives the current status and returns the one to keep,
                    // so a refresh decides afresh whether the device pool stays in use.
                    PoolStatusProperties.Devices = FlagAndUpdatePool(typeof (Device), result, PoolStatusProperties.Devices);
                    // The marker is recorded only for a pool that is not Disabled, so
                    // EntityMarkerValid on the next call compares against the freshly loaded
                    // state.
                    if (PoolStatusProperties.Devices != PoolStatus.Disabled)
                    {
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(Device),
                                                            GetEntityMarkerFromDB(typeof (Device)));   
                    }
                    // These counters change only on this data-layer path; pool hits leave them as
                    // they are. Example: three devices with Enabled true and one with
                    // DisabledByServer true give DevicesEnabled 3 and DisabledByServer 1. The two
                    // counts are taken independently, so one device can add to both.
                    StaticStore.DevicesJustRefreshedFromStore = true;
                    StaticStore.DevicesEnabled = result.Count(d => d.Enabled);
                    StaticStore.DisabledByServer = result.Count(d => d.DisabledByServer);
                    // Evaluation is forced after every fresh read, including the one made during
                    // InitializePools.
                    InvocationEvalStateHelper.ForceEval();
                        
                    return result;
                }
                // Pool path: the pooled object array is copied into a new typed array.
                // Array.CopyTo throws InvalidCastException if the pool holds an element that is
                // not a Device.
                object[] objectResult = EntityPool.GetAllFromPool(typeof(Device));
                Device[] returnValue = new Device[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            /// <summary>
            /// Keeps devices whose StateLockPeriod has a value, in the order GetDevices returned
            /// them.
            /// </summary>
            public Device[] GetDevicesWithStateLockPeriodSet()
            {
                return (from d in GetDevices() where d.StateLockPeriod.HasValue select d).ToArray();
            }

            /// <summary>
            /// Group ID -1 selects ungrouped devices: those with no Group or with a Group whose ID
            /// is -1. Any other ID matches only devices whose Group carries that ID; for example, 7
            /// returns the devices of group 7 and never ungrouped ones.
            /// </summary>
            public List<Device> GetDevicesByDeviceGroupId(int deviceGroupId)
            {
                var devices = GetDevices();
                if (devices == null)
                    return null;
                if (deviceGroupId == -1)
                    return devices.Where(d => d.Group == null || d.Group.ID == -1).ToList();
                return devices.Where(d => d.Group != null && d.Group.ID == deviceGroupId).ToList();
            }

            /// <summary>
            /// SingleOrDefault returns null for an unknown ID and throws InvalidOperationException
            /// if two devices share the ID.
            /// </summary>
            public Device GetDeviceById(int id)
            {
                var devices = GetDevices();
                if (devices == null)
                    return null;
                return devices.SingleOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Validates the device and the state, then writes the manual target through the data
            /// layer without saving the entity. The finally block runs on success and on a
            /// validation failure alike. The marker bump, a StateChanged log entry and ForceEval
            /// therefore also happen when ArgumentException is thrown.
            /// </summary>
            public bool SetDeviceManualTargetStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
            {
                try
                {
                    // GetDeviceById goes through GetDevices, so each validation can trigger a full
                    // data-layer read when the pool is stale.
                    if (GetDeviceById(deviceId) == null)
                    {
                        string messageToUser =
                            String.Format(
                                "Attempted to set the manual target state of a device that doesn't exist. Device {0} couldn't be set to target state {1}.",
                                deviceId, stateId);
                        LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                        throw new ArgumentException(messageToUser);
                    }
                    // The state is looked up through the state accessor's own pool, which has its
                    // own status and marker.
                    if (BusinessInstances.DeviceState.GetDeviceStateById(stateId) == null)
                    {
                        string messageToUser =
                            String.Format(
                                "Attempted to set the target state of a device to a state that doesn't exist. Device {0} couldn't be set to target state {1}.",
                                deviceId, stateId);
                        LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                        throw new ArgumentException(messageToUser);
                    }
                    DataInstances.Device.SetDeviceManualTargetStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                    return true;
                }
                finally
                {
                    // Marks cached devices stale before logging, so the next GetDevices call
                    // rereads the stored manual target.
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    var ela = BusinessInstances.EntityLogEntry;
                    // Logs the requested state ID and the dim level as invariant-culture text. For
                    // example, state 2 with dim 40 gives "2" and ["40"], while a null dim level is
                    // recorded as a one-element array holding null.
                    ela.SaveEntityLogEntry( 
                        new EntityLogEntry
                        {
                            EntityID = deviceId,
                            Date = DateTime.Now,
                            EntityType = typeof(Device).Name,
                            Operation = "StateChanged",
                            OperationRelatedID = stateId.ToString(CultureInfo.InvariantCulture),
                            OperationRelatedValues =
                                new[] { dimLvl.HasValue ? dimLvl.Value.ToString(CultureInfo.InvariantCulture) : null },
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                        });
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Unlike the state setters, this goes through SaveDevice. The dim level is therefore
            /// stored with all of SaveDevice's normalisation and its own Update log entry, followed
            /// by the StateChanged entry written here.
            /// </summary>
            public bool SetDeviceManualTargetDimLevelByDeviceId(int deviceId, int dimLevel)
            {
                try
                {
                    var d = GetDeviceById(deviceId);
                    if (d == null)
                    {
                        String messageToUser =
                            String.Format(
                                "Attempted to set the manual target dim level of a device that doesn't exist. Device {0} couldn't be set to dim level {1}.",
                                deviceId, dimLevel);
                        LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                        throw new ArgumentException(messageToUser);
                    }

                    //To avoid exceptions:
                    if (dimLevel < 0)
                        dimLevel = 0;
                    // Both bounds are applied before the entity is touched. For example, -5
                    // becomes 0 and 150 becomes 100.
                    if (dimLevel > 100)
                        dimLevel = 100;

                    // The value is set on the entity that GetDeviceById returned and is persisted
                    // by SaveDevice with platform-store handling switched off.
                    d.ManualTargetDimLevel = dimLevel;
                    SaveDevice(d, false);

                    return true;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    var ela = BusinessInstances.EntityLogEntry;
                    // OperationRelatedID holds the clamped level when the clamp ran, or the raw
                    // argument when the method threw before it.
                    ela.SaveEntityLogEntry( 
                        new EntityLogEntry
                        {
                            EntityID = deviceId,
                            Date = DateTime.Now,
                            EntityType = typeof(Device).Name,
                            Operation = "StateChanged",
                            OperationRelatedID = dimLevel.ToString(CultureInfo.InvariantCulture),
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                        });
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Sets the current (not the manual) state. After the data-layer write, the consumption
            /// tracker receives the device, the state, the dim level and a timestamp. If the write
            /// throws, no tracker event is stored, but the finally block still logs and
            /// re-evaluates.
            /// </summary>
            public bool SetDeviceStateAndDimLevelByDeviceId(int deviceId, int stateId, int? dimLvl)
            {
                try
                {
                    var d = GetDeviceById(deviceId);
                    if (d == null)
                    {
                        String messageToUser =
                            String.Format(
                                "Attempted to set the current state of a device that doesn't exist. Device {0} couldn't be set to state {1}.",
                                deviceId, stateId);
                        LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                        throw new ArgumentException(messageToUser);
                    }
                    if (BusinessInstances.DeviceState.GetDeviceStateById(stateId) == null)
                    {
                        string messageToUser =
                            String.Format(
                                "Attempted to set the current state of a device to a state that doesn't exist. Device {0} couldn't be set to state {1}.",
                                deviceId, stateId);
                        LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                        throw new ArgumentException(messageToUser);
                    }
                    // The write goes through the data layer by ID, so SaveDevice's reconciliation
                    // and plugin events do not run for this change.
                    DataInstances.Device.SetDeviceStateAndDimLevelByDeviceId(deviceId, stateId, dimLvl);
                    Invocation.BusinessInstances.ConsumptionTracker.StoreEvent(d, stateId, dimLvl, DateTime.Now);
                    return true;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    var ela = BusinessInstances.EntityLogEntry;
                    ela.SaveEntityLogEntry( 
                        new EntityLogEntry
                        {
                            EntityID = deviceId,
                            Date = DateTime.Now,
                            EntityType = typeof(Device).Name,
                            Operation = "StateChanged",
                            OperationRelatedID = stateId.ToString(CultureInfo.InvariantCulture),
                            OperationRelatedValues =
                                new[]{dimLvl.HasValue ? dimLvl.Value.ToString(CultureInfo.InvariantCulture) : null},
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                        });
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Resolves the ID to an entity and throws ArgumentException for an unknown device. It
            /// then hands over to the internal ref overload, which makes the change and saves.
            /// </summary>
            public bool SetDeviceModeTypeByDeviceId(int deviceId, DeviceModeType modeType)
            {
                Device d = GetDeviceById(deviceId);
                if (d == null)
                {
                    var messageToUser =
                        String.Format(
                            "Attempted to set the device mode type for a device that doesn't exist. Device {0} couldn't be set to device mode type {1}.",
                            deviceId, modeType);
                    LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                    throw new ArgumentException(messageToUser);
                }
                return SetDeviceModeTypeByDeviceId(ref d, modeType);
            }

            /// <summary>
            /// Only bumps the Device entity marker, the same step every write here performs, so
            /// GetDevices stops trusting its pool. No data changes.
            /// </summary>
            public void FlagDevicesInNeedOfUpdate()
            {
                IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("BusinessAccess - Devices", "Device Entity Marker flagged as in need of update.");
                }
            }

            /// <summary>
            /// Takes one device out of semi-auto. It clears semi-auto on the entity and sets a
            /// lightweight Auto mode. The mode type switches to ScenarioDriven when the active
            /// scenario includes the device and the device accepts scenario control. The device is
            /// then saved without platform-store changes.
            /// </summary>
            public void CancelSemiAutoModeByDeviceId(int deviceId)
            {
                var d = GetDeviceById(deviceId);
                d.CancelSemiAutoMode();
                // Only the ID is set, so the placeholder is marked lightweight;
                // GetDataRowFromEntity reads nothing but Mode.ID from it.
                d.Mode = new DeviceMode {ID = IdConstants.DeviceModeAutoId, IsLightweight = true};
                var scenState = BusinessInstances.ScenariosDevices
                                                 .GetDeviceScenarioStateForCurrentlyActiveScenario(d.ID);

                if (scenState.ConnectedToScenario && d.CanBeControlledBy(DeviceStateControllerType.Scenario))
                {
                    d.ModeType = DeviceModeType.ScenarioDriven;
                }

                // SaveDevice then reconciles ModeType and Mode against the stored copy, which can
                // override the values set above.
                this.SaveDevice(d, false);
            }

            /// <summary>
            /// Applies the steps of CancelSemiAutoModeByDeviceId to each device in the group,
            /// saving one device at a time. Group ID -1 covers ungrouped devices, as in
            /// GetDevicesByDeviceGroupId.
            /// </summary>
            public void CancelSemiAutoModeByDeviceGroupId(int deviceGroupId)
            {
                List<Device> devices = this.GetDevicesByDeviceGroupId(deviceGroupId);
                for (int i = 0; i < devices.Count; i++)
                {
                    var d = devices[i];
                    d.CancelSemiAutoMode();
                    d.Mode = new DeviceMode {ID = IdConstants.DeviceModeAutoId, IsLightweight = true};
                    var scenState = BusinessInstances.ScenariosDevices
                                                     .GetDeviceScenarioStateForCurrentlyActiveScenario(d.ID);

                    if (scenState.ConnectedToScenario && d.CanBeControlledBy(DeviceStateControllerType.Scenario))
                    {
                        d.ModeType = DeviceModeType.ScenarioDriven;
                    }

                    this.SaveDevice(d, false);
                }
            }

            /// <summary>
            /// Normalises the feature list before saving. A device with CustomGui gets exactly
            /// CustomGui, StateLock and StateFadeIn. Any other device gets the features of its
            /// type's category, replacing whatever the client sent.
            /// </summary>
            private void HandleSupportedFeatures(Device d)
            {
                var devType = d.Type;
                // A lightweight type holds only its ID, so the full type is fetched to reach
                // Category.
                if (devType.IsLightweight) devType = BusinessInstances.DeviceType.GetDeviceTypeById(d.Type.ID);
                //Make sure features matches category
                var featuresOfCategory = devType.Category.GetFeatures().ToList();
                if (d.Features.Contains(DeviceFeature.CustomGui))
                {
                    d.Features = new[]
                        {DeviceFeature.CustomGui, DeviceFeature.StateLock, DeviceFeature.StateFadeIn};
                }
                else
                {
                    d.Features = featuresOfCategory.ToArray();
                }
            }

            /// <summary>
            /// Saves the device identified by the argument <paramref name="d"/>.
            /// Depending on the value of the argument <paramref name="modifyExternalDeviceStoreAccordingly"/> the value
            /// retrieved from <see cref="RegistryAccess.AddDeviceToPlatformStore"/> is used as <see cref="Device.NativeID"/> for <paramref name="d"/>.
            /// </summary>
            /// <param name="d">Device to act on.</param>
            /// <param name="modifyExternalDeviceStoreAccordingly">If set to true and the device materialized
            /// by the argument <paramref name="d"/> is new, the device will be added to the active PlatformStore with <see cref="RegistryAccess.AddDeviceToPlatformStore"/>,
            /// if  the argument <paramref name="d"/> identifies an already existing device, <see cref="RegistryAccess.ModifyDeviceInPlatformStore"/>
            /// will be used instead.</param>
            public int SaveDevice(Device d, bool modifyExternalDeviceStoreAccordingly)
            {
                // IDs below 1 (0 or negative) mark an unsaved device. This flag selects
                // platform-store add versus modify, the Add versus Update log entry, and whether
                // mode reconciliation runs.
                bool isNew = (d.ID < 1);
                bool devModeChanged = false;
                bool devModeTypeChanged = false;
                // Stays -1 if the save throws, so the finally block then logs EntityID -1 and
                // passes -1 to the plugin event.
                int result = -1;
                int modeId = -1;
                DeviceModeType devModeType = 0;
                Device helperDev = null;

                // Stamps a fixed marker string into the created or the updated field, depending on
                // isNew.
                if (isNew) d.CreatedInVersion = "3.2.1.0";
                else
                    d.UpdatedInVersion = "3.2.1.0";

                // Features are normalised before the row is built from the entity.
                HandleSupportedFeatures(d);
                // The row is a snapshot. Every later change to d below is mirrored onto dr by hand
                // (enabled flag, native ID, mode, parameters); otherwise the change would not
                // reach the save.
                DeviceData_V11.DevicesRow dr = GetDataRowFromEntity(d);
                try
                {
                    // Server-side disabling wins: a device the client tries to enable while
                    // DisabledByServer is set is saved disabled, on both the entity and the row.
                    if (d.Enabled && d.DisabledByServer)
                    {
                        d.Enabled = false;
                        dr.DeviceEnabled = false;
                    }
                    // With false, the platform store is not touched and whatever native ID the
                    // entity carries is saved as is.
                    if (modifyExternalDeviceStoreAccordingly)
                    {
                        if (isNew)
                        {
                            // A new device must not bring its own native ID, because the store
                            // assigns it; the ArgumentException names "d" as the parameter.
                            if (!string.IsNullOrEmpty(d.NativeID))
                            {
                                string messageToUser =
                                    string.Format(
                                        "A request was made to save a new device, {0}, and add data to the registry, but the device already had a native id, {1}. Native ids should be generated by the service - not by the client.",
                                        d.ID, d.NativeID);

                                if (LogHelper.DebugLogging)
                                {
                                    LogHelper.Logger.LogDebug("BusinessAccess - Devices", messageToUser);
                                }
                                throw new ArgumentException(messageToUser, "d");
                            }
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                          string.Format(
                                                              "Adding device with id {0}, name {1}, type {2} to registry.",
                                                              d.ID,
                                                              d.Name,
                                                              d.Type.ID));
                            }
                            // Unsupported types are refused before anything reaches the store.
                            if (d.IsUnsupported())
                            {
                                throw new InvalidOperationException(
                                    string.Format(
                                        "Attempted to save a device with an unsupported device type to the store."));
                            }
                            // A lightweight or nameless type is replaced by the full type from the
                            // type accessor, so the store receives complete type data.
                            if (d.Type.IsLightweight || d.Type.Name == null) d.Type = BusinessInstances.DeviceType.GetDeviceTypeById(d.Type.ID);
                            // The returned native ID is written only to the row below, as
                            // invariant-culture text; d.NativeID keeps its empty value for the
                            // rest of this call, including the plugin event.
                            var nativeID = BusinessInstances.Registry.AddDeviceToPlatformStore(d.Name, d.DeviceCode, d.Type);
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                          string.Format(
                                                              "Device with id {0}, name {1}, type {2} was added to registry. Native ID was set to {3}.",
                                                              d.ID,
                                                              d.Name,
                                                              d.Type.ID,
                                                              nativeID));
                            }
                            dr.DeviceNativeID = nativeID.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                          string.Format(
                                                              "Updating registry settings for device with id {0}, name {1}, type {2}.",
                                                              d.ID,
                                                              d.Name,
                                                              d.Type.ID));
                            }
                            if (d.Type.IsLightweight || d.Type.Name == null)
                            {
                                d.Type = BusinessInstances.DeviceType.GetDeviceTypeById(d.Type.ID);
                            }

                            // Existing supported devices are added to or updated in the store.
                            // Unsupported ones are saved to the database only, with a warning.
                            if (!d.IsUnsupported())
                            {
                                HandleRegistryModificationPriorToSave(d, dr);
                            }
                            else
                            {
                                // The warning is written only when AllowanceBag allows it for this
                                // device's type and ID. SignalizeLogged then records that it was
                                // written.
                                if (LogHelper.AllowanceBag.AllowedToLog(d.GetType(), d.ID))
                                {
                                    LogHelper.Logger.LogWarning("BusinessAccess - Devices",
                                        string.Format("Device with name {0}, id {1} and native id {2} is unsupported.",
                                            d.Name, d.ID, d.NativeID));
                                    LogHelper.AllowanceBag.SignalizeLogged(d.GetType(), d.ID);
                                }
                            }

                            if (LogHelper.DebugLogging)
                            {
                                LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                          string.Format(
                                                              "Device with id {0}, name {1}, type {2} was modified in registry. Native ID was set to {3}.",
                                                              d.ID,
                                                              d.Name,
                                                              d.Type.ID,
                                                              d.NativeID));
                            }
                        }
                    }

                    // Mode reconciliation runs only for existing devices, comparing against the
                    // stored copy read through GetDevices.
                    if (!isNew)
                    {
                        helperDev = GetDeviceById(d.ID);
                        // A mode change is detected by ID; for example, stored mode 1 with
                        // incoming mode 2 gives true. modeId keeps the incoming ID for the
                        // ModeChanged log entry.
                        devModeChanged = helperDev.Mode.ID != d.Mode.ID;
                        modeId = d.Mode.ID;

                        // May rewrite d.ModeType and the row's parameter string. The return value
                        // says whether the mode type counts as changed.
                        devModeTypeChanged = HandleModeTypePriorToSave(d, helperDev, dr);

                        // The mode is reconciled only when the mode type changed and the client
                        // did not change the mode itself. HandleModePriorToSave can then move a
                        // SemiAuto mode ID to Auto.
                        if (devModeTypeChanged && !devModeChanged)
                        {
                            devModeChanged = HandleModePriorToSave(d, dr);
                        }

                        // Captured after reconciliation, so the ModeTypeChanged entry records the
                        // value that was actually saved.
                        devModeType = d.ModeType;
                    }

                    // Runs on the finished row, just before the database write.
                    HandleCurrentStateAndDimLevelPriorToSave(dr);
                    result = DataInstances.Device.SaveDevice(dr);

                    return result;
                }
                finally
                {
                    // Runs whether the save succeeded or threw. It bumps the marker and logs Add
                    // or Update; for existing devices it adds mode and mode-type entries; then it
                    // notifies plugins, may schedule a recalc and forces evaluation.
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    var eleService = BusinessInstances.EntityLogEntry;
                    // One timestamp is shared by all entries of this save.
                    var dateTime = DateTime.Now;
                    eleService.SaveEntityLogEntry(
                        new EntityLogEntry
                        {
                            EntityID = result,
                            Date = dateTime,
                            EntityType = d.GetType().Name,
                            Operation = isNew ? "Add" : "Update",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                        });
                    if (!isNew)
                    {
                        if (devModeChanged) eleService.SaveEntityLogEntry(
                            new EntityLogEntry
                            {
                                EntityID = d.ID,
                                Date = dateTime,
                                EntityType = typeof(Device).Name,
                                Operation = "ModeChanged",
                                OperationRelatedID = modeId.ToString(CultureInfo.InvariantCulture),
                                AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                            });
                        if (devModeTypeChanged) eleService.SaveEntityLogEntry(
                            new EntityLogEntry
                            {
                                EntityID = d.ID,
                                Date = dateTime,
                                EntityType = typeof(Device).Name,
                                Operation = "ModeTypeChanged",
                                OperationRelatedID = devModeType.ToString(),
                                AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                            });
                    }
                    // Plugins receive the device, the saved ID (or -1 after a failure), whether
                    // the device was new, and whether the store was asked to change.
                    PluginHost.DeviceEvents.OnDeviceSaved(d, result, isNew, modifyExternalDeviceStoreAccordingly);
                    // New devices always schedule a recalc, because the || short-circuits before
                    // NeedRecalcAfterSave. Existing ones schedule one only when that method finds
                    // a relevant difference from the stored copy.
                    if (isNew || NeedRecalcAfterSave(d, helperDev))
                    {
                        IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
                    }
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Clears the current dim level only when the row says Off at dim 100. For example, Off
            /// with 100 is saved as Off with null, while Off with 40 or On with 100 are saved
            /// unchanged.
            /// </summary>
            private void HandleCurrentStateAndDimLevelPriorToSave(DeviceData_V11.DevicesRow dr)
            {
                /*
                 * If state is OFF (and devices supporting dim have been turned off) the 
                 * DeviceCurrentDimLevel should be null.
                 */
                if (!dr.IsDeviceCurrentDimLevelNull() && dr.DeviceCurrentDimLevel == 100 && dr.DeviceCurrentDeviceStateID == IdConstants.DeviceStateOffId) dr.SetDeviceCurrentDimLevelNull();
            }

            /// <summary>
            /// A device without a native ID is added to the store and gets the new ID on both the
            /// entity and the row. Otherwise the existing store entry is modified.
            /// </summary>
            private void HandleRegistryModificationPriorToSave(Device modifiedDevice, DeviceData_V11.DevicesRow dr)
            {
                RegistryAccess registryAccess = BusinessInstances.Registry;
                if (modifiedDevice.NativeID == null)
                {
                    modifiedDevice.NativeID = registryAccess.AddDeviceToPlatformStore(modifiedDevice.Name, modifiedDevice.DeviceCode, modifiedDevice.Type).ToString(CultureInfo.InvariantCulture);
                    dr.DeviceNativeID = modifiedDevice.NativeID;
                }
                else
                {
                    // int.Parse requires the stored native ID to be integer text. Anything else
                    // throws FormatException and aborts the save before the database write.
                    registryAccess.ModifyDeviceInPlatformStore(modifiedDevice.Name, int.Parse(modifiedDevice.NativeID), modifiedDevice.DeviceCode, modifiedDevice.Type);
                }
            }

            /// <summary>
            /// Reconciles the client's ModeType with InSemiAutoMode and the stored ModeType, then
            /// applies the schedule rule check. After each rewrite of ModeType, the row's parameter
            /// string is rebuilt from the entity. Returns whether the mode type counts as changed,
            /// which SaveDevice uses for logging and for deciding on mode reconciliation.
            /// </summary>
            private bool HandleModeTypePriorToSave(Device modifiedDevice, Device savedDevice, DeviceData_V11.DevicesRow drToRepopulate)
            {
                var attemptedModeType = modifiedDevice.ModeType;
                var savedModeType = savedDevice.ModeType;
                bool hasBeenModified = false;

                // First case: the device is in semi-auto, but neither the incoming nor the stored
                // mode type is SemiAuto. The entity and row are refreshed with attemptedModeType,
                // and hasBeenModified makes the two cases below skip.
                if (modifiedDevice.InSemiAutoMode &&
                    attemptedModeType != DeviceModeType.SemiAuto &&
                    savedModeType != DeviceModeType.SemiAuto)
                {
                    LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                        string.Format(
                            "Modified device has wrong mode type. Overriding mode type for device {0}. DeviceModeType {1} passed on by client has been affected by override. New mode type is {2}.",
                            modifiedDevice.ID, modifiedDevice.ModeType, DeviceModeType.SemiAuto));
                    modifiedDevice.ModeType = attemptedModeType;
                    RepopulateDataRowWithEntityParameters(ref modifiedDevice, ref drToRepopulate);
                    hasBeenModified = true;
                }

                if (!hasBeenModified)
                {
                    // The two clauses together match any stored mode type: a device not in
                    // semi-auto is not saved with mode type SemiAuto.
                    if ((!modifiedDevice.InSemiAutoMode &&
                         attemptedModeType == DeviceModeType.SemiAuto &&
                         savedModeType != DeviceModeType.SemiAuto)
                        ||
                        (!modifiedDevice.InSemiAutoMode &&
                         attemptedModeType == DeviceModeType.SemiAuto &&
                         savedModeType == DeviceModeType.SemiAuto))
                    {
                        LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                                                 string.Format(
                                                     "Modified device has wrong mode type. Overriding mode type for device {0}. DeviceModeType {1} passed on by client has been affected by override. New mode type is {2}.",
                                                     modifiedDevice.ID, modifiedDevice.ModeType, DeviceModeType.SemiAuto));
                        // The replacement is Manual unless the mode is the manual mode ID, which
                        // yields ScheduleDriven. For example, the Auto mode ID gives Manual, and
                        // so does any mode ID not named here.
                        attemptedModeType = DeviceModeType.Manual;
                        if (modifiedDevice.Mode.ID == IdConstants.DeviceModeAutoId) attemptedModeType = DeviceModeType.Manual;
                        else if (modifiedDevice.Mode.ID == IdConstants.DeviceModeManualId) attemptedModeType = DeviceModeType.ScheduleDriven;
                        modifiedDevice.ModeType = attemptedModeType;
                        RepopulateDataRowWithEntityParameters(ref modifiedDevice, ref drToRepopulate);
                        hasBeenModified = true;
                    }
                }

                /*
                 * By design the client is able to save Device entities during semi auto mode.
                 * This simpifies multi client gui synchronization.
                 */
                if (!hasBeenModified)
                {
                    // The device is in semi-auto and stored as SemiAuto, but the client sent
                    // another type. The row is refreshed and false is returned, so no
                    // ModeTypeChanged entry is logged and the schedule checks are skipped.
                    if (modifiedDevice.InSemiAutoMode &&
                        attemptedModeType != DeviceModeType.SemiAuto &&
                        savedModeType == DeviceModeType.SemiAuto)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Devices",
                                                    string.Format(
                                                        "Client may be out of synk since modified device has wrong mode type. Overriding mode type for device {0}. DeviceModeType {1} passed on by client has been affected by override. New mode type is {2}.",
                                                        modifiedDevice.ID, modifiedDevice.ModeType,
                                                        DeviceModeType.SemiAuto));
                        modifiedDevice.ModeType = attemptedModeType;
                        RepopulateDataRowWithEntityParameters(ref modifiedDevice, ref drToRepopulate);
                        return false;
                    }
                }

                if (!hasBeenModified)
                {
                    // Entity, client and store already agree on SemiAuto, so nothing changes and
                    // no change is reported.
                    if (modifiedDevice.InSemiAutoMode && attemptedModeType == DeviceModeType.SemiAuto &&
                        savedModeType == DeviceModeType.SemiAuto)
                    {
                        // Well. We're all set. Smile now.
                        return false;
                    }
                }

                // Baseline change flag; for example, stored Manual with incoming ScheduleDriven
                // gives true before the schedule checks below.
                var actualModeTypeHasBeenModified = savedModeType != attemptedModeType;

                // Manual turns into ScheduleDriven when the device belongs to an enabled schedule
                // bound to rules. ScheduleDriven without such a schedule turns into Manual. Other
                // mode types pass through unchanged.
                if (attemptedModeType == DeviceModeType.Manual)
                {
                    if (RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(modifiedDevice.ID))
                    {
                        attemptedModeType = DeviceModeType.ScheduleDriven;
                        if (savedDevice.ModeType == DeviceModeType.Manual)
                        {
                            // When the stored type is already Manual, the change flag is replaced
                            // by hasBeenModified. For example, stored Manual, incoming Manual and
                            // a bound schedule: ModeType becomes ScheduleDriven, and the result is
                            // whatever the earlier cases set.
                            actualModeTypeHasBeenModified = hasBeenModified;
                            LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                                                     string.Format(
                                                         "Overrides mode type for device {0}. DeviceModeType {1} passed on by client has been affected by override.",
                                                         modifiedDevice.ID, modifiedDevice.ModeType));
                        }
                        modifiedDevice.ModeType = attemptedModeType;
                        RepopulateDataRowWithEntityParameters(ref modifiedDevice, ref drToRepopulate);
                    }
                }
                else if (attemptedModeType == DeviceModeType.ScheduleDriven)
                {
                    if (!RuleRelationsPool.DeviceIsRelatedToAnEnabledScheduleBoundToRules(modifiedDevice.ID))
                    {
                        attemptedModeType = DeviceModeType.Manual;
                        // Same replacement of the flag when the stored type is Manual. For
                        // example, stored Manual and incoming ScheduleDriven without a bound
                        // schedule: ModeType becomes Manual and the flag falls back to
                        // hasBeenModified.
                        if (savedDevice.ModeType == DeviceModeType.Manual)
                        {
                            actualModeTypeHasBeenModified = hasBeenModified;
                            LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                                                     string.Format(
                                                         "Overrides mode type for device {0}. DeviceModeType {1} passed on by client has been affected by override.",
                                                         modifiedDevice.ID, modifiedDevice.ModeType));
                        }
                        modifiedDevice.ModeType = attemptedModeType;
                        RepopulateDataRowWithEntityParameters(ref modifiedDevice, ref drToRepopulate);
                    }
                }
                return actualModeTypeHasBeenModified;
            }

            /// <summary>
            /// Moves a device whose mode ID is SemiAuto, but which is not in semi-auto, to a
            /// lightweight Auto mode on both the entity and the row, and reports whether it did.
            /// </summary>
            private bool HandleModePriorToSave(Device modifiedDevice, DeviceData_V11.DevicesRow drToRepopulate)
            {
                var hasBeenModified = false;

                if (!modifiedDevice.InSemiAutoMode && modifiedDevice.Mode.ID == IdConstants.DeviceModeSemiAutoId)
                {
                    //Client likely out of synk
                    var mode = new DeviceMode
                        {
                            ID = IdConstants.DeviceModeAutoId, IsLightweight = true
                        };
                    LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                                             string.Format(
                                                 "Modified device has wrong mode. Overriding mode for device {0}. DeviceMode {1} passed on by client has been affected by override. New mode is {2}.",
                                                 modifiedDevice.ID, modifiedDevice.Mode.ID, mode.ID));
                    modifiedDevice.Mode = mode;
                    // The row is patched directly because it was built before this change.
                    drToRepopulate.DeviceModeID = mode.ID;
                    hasBeenModified = true;
                }

                return hasBeenModified;
            }

            /// <summary>
            /// Deletes a device.
            /// </summary>
            /// <param name="id">ID of device to delete.</param>
            /// <param name="removeFromRegistry">If set to true, the device will be removed from the registry.</param>
            public bool DeleteDeviceById(int id, bool removeFromRegistry)
            {
                // Reads the device first so the store call and the plugin event can use it, then
                // deletes the database record. The finally block always bumps the marker; logging,
                // the plugin event, recalc and ForceEval follow only when the data layer reported
                // success.
                bool result = false;
                Device deviceToDelete = null;
                try
                {
                    deviceToDelete = GetDeviceById(id);
                    if (removeFromRegistry)
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                      string.Format(
                                                          "Deleting device with id {0}, native id {1}, name {2}, type {3} from registry.",
                                                          deviceToDelete.ID,
                                                          deviceToDelete.NativeID ?? "NULL",
                                                          deviceToDelete.Name,
                                                          deviceToDelete.Type == null ? -1 : deviceToDelete.Type.ID));
                        }
                        // A device without a native ID has no store entry, so the store call is
                        // skipped; the database delete below still runs.
                        if (deviceToDelete.NativeID != null)
                        { 
                            BusinessInstances.Registry.DeleteDeviceFromPlatformStore(deviceToDelete.NativeID);
                        }
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                string.Format(
                                    "Deleted device with id {0}, native id {1}, name {2}, type {3} from registry.",
                                    deviceToDelete.ID,
                                    deviceToDelete.NativeID ?? "NULL",
                                    deviceToDelete.Name,
                                    deviceToDelete.Type == null ? -1 : deviceToDelete.Type.ID));
                        }
                    }
                    // result stays false if this throws or reports failure, which suppresses the
                    // success-only steps in finally.
                    result = DataInstances.Device.DeleteDeviceById(id);
                    return result;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    if (result)
                    {
                        var eleService = BusinessInstances.EntityLogEntry;
                        eleService.SaveEntityLogEntry( 
                        new EntityLogEntry
                        {
                            EntityID = id,
                            Date = DateTime.Now,
                            EntityType = typeof(Device).Name,
                            Operation = "Delete",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name
                        });
                        // Plugins get the entity read before the delete, along with whether the
                        // store entry was removed.
                        PluginHost.DeviceEvents.OnDeviceDeleted(deviceToDelete, removeFromRegistry);
                        IntraCommunicationStore.SetNextRecalcOccasionToVeryNearFuture();
                        InvocationEvalStateHelper.ForceEval();
                    }
                }
            }

            /// <summary>
            /// Removes dependent data according to the option flags, then the device itself. result
            /// is combined with &amp;&amp; throughout, so after the first failing step every later
            /// call is skipped, including the final device delete. For example, a failed schedule
            /// delete leaves the scenario links and the device in place and returns false.
            /// </summary>
            public bool DeleteDeviceByIdWithOptions(int deviceId, DeletionOption option)
            {
                bool result = true;

                // Tested with a bit mask, so this branch also runs when
                // ParentEntitiesBecomingChildless is combined with other flags.
                if ((option & DeletionOption.ParentEntitiesBecomingChildless) == DeletionOption.ParentEntitiesBecomingChildless)
                {
                    var scheduleDeviceEntity = BusinessInstances.ScheduleDevice;
                    var scheduleEntity = BusinessInstances.Schedule;
                    var groupScheduleEntity = BusinessInstances.GroupSchedule;

                    var schedules = scheduleEntity.GetSchedulesByOwnerDeviceId(deviceId);
                    var groupSchedules = groupScheduleEntity.GetSchedulesByDeviceId(deviceId);

                    // Schedules owned by the device are deleted when the device is their only
                    // member and converted to group schedules when other devices remain. For
                    // example, a schedule shared with two other devices is converted, while one
                    // holding only this device is deleted with the same options.
                    foreach (var schedule in schedules)
                    {
                        var relatedDevices = scheduleEntity.GetDevicesByScheduleId(schedule.ID);
                        var otherRelatedDeviceCount = relatedDevices.Count(device => device.ID != deviceId);
                        if (otherRelatedDeviceCount == 0)
                        {
                            result = result && scheduleEntity.DeleteScheduleByIdWithOptions(schedule.ID, option);
                        }
                        else
                        {
                            groupScheduleEntity.ConvertToGroupSchedule(schedule);
                        }
                    }
                    // Then the device's links to group schedules are removed, using the list read
                    // before the conversions.
                    foreach (var groupSchedule in groupSchedules)
                    {
                        result = result && scheduleDeviceEntity.DeleteScheduleDeviceConnection(groupSchedule.ID, deviceId);
                    }
                    // Re-read after the conversions, so schedules converted above are included
                    // when the remaining device links are removed.
                    schedules = scheduleEntity.GetSchedulesByDeviceId(deviceId);
                    foreach (var schedule in schedules)
                    {
                        result = result && scheduleDeviceEntity.DeleteScheduleDeviceConnection(schedule.ID, deviceId);
                    }
                }
                // Any option other than None removes scenario links, even without the schedule
                // flag.
                if (option != DeletionOption.None)
                {
                    result = result && BusinessInstances.ScenariosDevices.DeleteDeviceScenarioConnectionsByDeviceId(deviceId);
                }
                // The PlatformStore flag decides whether the device is also removed from the
                // platform store.
                result = result && this.DeleteDeviceById(deviceId, (option & DeletionOption.PlatformStore) == DeletionOption.PlatformStore);
                return result;
            }

            /// <summary>
            /// Processes IDs in array order with the same &amp;&amp; chaining, so after the first
            /// failed device the rest are left untouched. An empty array returns true.
            /// </summary>
            public bool DeleteDevicesByIdWithOptions(int[] deviceIds, DeletionOption option)
            {
                bool result = true;
                foreach (int deviceId in deviceIds)
                {
                    result = result && this.DeleteDeviceByIdWithOptions(deviceId, option);
                }
                return result;
            }

            /// <summary>
            /// Decides whether a saved device differs from the stored copy in any field that
            /// affects recalc: day rule, server and client enablement, ID, sunrise and sunset
            /// offsets, and the sunrise and sunset switches. A null input, or any exception, counts
            /// as needing recalc.
            /// </summary>
            private bool NeedRecalcAfterSave(Device editedDevice, Device dbDevice)
            {
                try
                {
                    if (editedDevice == null || dbDevice == null)
                        return true;
                    // DayRule is compared with Equals; the other fields are compared with !=.
                    if (!editedDevice.DayRule.Equals(dbDevice.DayRule))
                        return true;
                    if (editedDevice.DisabledByServer != dbDevice.DisabledByServer)
                        return true;
                    if (editedDevice.Enabled != dbDevice.Enabled)
                        return true;
                    if (editedDevice.ID != dbDevice.ID)
                        return true;
                    if (editedDevice.SunriseOffset != dbDevice.SunriseOffset)
                        return true;
                    if (editedDevice.SunsetOffset != dbDevice.SunsetOffset)
                        return true;
                    if (editedDevice.TurnOffAtSunrise != dbDevice.TurnOffAtSunrise)
                        return true;
                    if (editedDevice.TurnOnAtSunset != dbDevice.TurnOnAtSunset)
                        return true;

                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug("BusinessAccess - Devices",
                                                  string.Format("{0} caused no recalc need.", LogHelper.BuildDeviceString(editedDevice)));
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError("BusinessAccess - Devices",
                                              string.Format(
                                                  "{0} failed determination if recalc is necessary after saving device. Error: {1}",
                                                  LogHelper.BuildDeviceString(editedDevice),
                                                  LogHelper.BuildExceptionString(ex)));
                    // When the decision cannot be made, the error is logged and true is returned,
                    // so a recalc is scheduled.
                    return true;
                }
            }

            /// <summary>
            /// Returns false without saving when the type is unchanged. Otherwise it sets the new
            /// type, cancels semi-auto when the device is in it and the new type is not SemiAuto,
            /// and saves. SaveDevice's reconciliation may still override the requested type.
            /// </summary>
            internal bool SetDeviceModeTypeByDeviceId(ref Device d, DeviceModeType modeType)
            {
                if (d == null)
                {
                    var messageToUser =
                        String.Format(
                            "Attempted to set the device mode type for a device that is null.");
                    LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                    throw new ArgumentException(messageToUser);
                }

                var currentType = d.ModeType;

                if (currentType == modeType)
                    return false;

                d.ModeType = modeType;
                if (d.InSemiAutoMode && modeType != DeviceModeType.SemiAuto)
                {
                    LogHelper.Logger.LogInfo("BusinessAccess - Devices",
                                             string.Format(
                         "{0} is currently in semi auto mode but change of mode type was requested. Semi auto mode is cancelled and mode is switched {1}.", LogHelper.BuildDeviceString(d), modeType));
                    d.CancelSemiAutoMode(modeType);
                }
                
                this.SaveDevice(d, false);
                return true;
            }

            /// <summary>
            /// Rebuilds only the row's parameter string: non-empty parameters are serialised, and
            /// an empty list sets the column to null.
            /// </summary>
            internal static void RepopulateDataRowWithEntityParameters(ref Device d, ref DeviceData_V11.DevicesRow dr)
            {
                if (d.Parameters.Count > 0)
                    dr.DeviceParameters = ParameterHelper.GetParametersString(d, false);
                else
                {
                    dr.SetDeviceParametersNull();
                }
            }

            /// <summary>
            /// Builds a detached row in a new dataset from the entity, filling defaults where the
            /// entity is incomplete. d.Type must be set, because its ID is read unconditionally.
            /// </summary>
            internal static DeviceData_V11.DevicesRow GetDataRowFromEntity(Device d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DevicesRow dr = result.Devices.NewDevicesRow();
                dr.DeviceID = d.ID;
                // A device without a current state is saved as Off.
                if (d.CurrentState != null)
                    dr.DeviceCurrentDeviceStateID = d.CurrentState.ID;
                else
                    dr.DeviceCurrentDeviceStateID = IdConstants.DeviceStateOffId;
                // Without a manual target state, the column keeps its default.
                if (d.ManualTargetState != null)
                    dr.DeviceManualTargetDeviceStateID = d.ManualTargetState.ID;

                if (d.Description != null)
                    dr.DeviceDescription = d.Description;
                if (d.DeviceCode != null)
                    dr.DeviceCode = d.DeviceCode;
                // A missing mode defaults to the Auto mode ID.
                if (d.Mode != null)
                    dr.DeviceModeID = d.Mode.ID;
                else
                {
                    dr.DeviceModeID = IdConstants.DeviceModeAutoId;
                }
                if (d.Group != null)
                    dr.DeviceGroupID = d.Group.ID;
                else
                    dr.SetDeviceGroupIDNull();

                dr.DeviceName = d.Name;

                if (d.NativeID != null)
                    dr.DeviceNativeID = d.NativeID;

                // Empty parameters leave the column at its default here, whereas
                // RepopulateDataRowWithEntityParameters sets it to null.
                if (d.Parameters.Count > 0)
                    dr.DeviceParameters = ParameterHelper.GetParametersString(d, false);

                dr.DeviceTypeID = d.Type.ID;

                dr.DeviceEnabled = d.Enabled;

                // Stored as the enum name, which GetEntityFromDataRow reads back with Enum.Parse.
                dr.DeviceDayRule = d.DayRule.ToString();

                if (d.ManualTargetDimLevel.HasValue)
                    dr.DeviceManualTargetDimLevel = d.ManualTargetDimLevel.Value;
                else
                    dr.SetDeviceManualTargetDimLevelNull();

                if (d.CurrentDimLevel.HasValue)
                    dr.DeviceCurrentDimLevel = d.CurrentDimLevel.Value;
                else
                    dr.SetDeviceCurrentDimLevelNull();

                // State controllers are stored as integer text, except 0, which is stored as the
                // name text of DeviceStateControllerType.All. For example, a flags value of 3 is
                // stored as "3". GetEntityFromDataRow accepts both forms.
                var sc = Convert.ToInt32(d.StateControllers);
                if (sc == 0)
                    dr.DeviceStateControllers = Convert.ToString(DeviceStateControllerType.All);
                else
                    dr.DeviceStateControllers = sc.ToString(CultureInfo.InvariantCulture);

                return dr;
            }

            /// <summary>
            /// Converts a device row into a Device marked lightweight. Related mode, type, state,
            /// manual target state and group come from the dataset's related rows when present;
            /// otherwise ID-only placeholders are created.
            /// </summary>
            internal static Device GetEntityFromDataRow(DeviceData_V11.DevicesRow dr)
            {
                Device result = new Device();
                DeviceMode mode =
                    dr.DeviceModesRow == null ? null : DeviceModeEntity.GetEntityFromDataRow(dr.DeviceModesRow);
                DeviceType type =
                    dr.DeviceTypesRow == null ? null : DeviceTypeEntity.GetEntityFromDataRow(dr.DeviceTypesRow);
                DeviceState state =
                    dr.DeviceStatesRow == null ? null : DeviceStateEntity.GetEntityFromDataRow(dr.DeviceStatesRow);
                DeviceState manuTargetState =
                    dr.DeviceStatesRowByDeviceStates_Devices1 == null
                        ? null
                        : DeviceStateEntity.GetEntityFromDataRow(dr.DeviceStatesRowByDeviceStates_Devices1);
                DeviceGroup deviceGroup =
                    dr.DeviceGroupsRow == null ? null : DeviceGroupEntity.GetEntityFromDataRow(dr.DeviceGroupsRow);

                result.ID = dr.DeviceID;
                // A missing state row yields a placeholder holding only the stored state ID.
                result.CurrentState = state ?? new DeviceState {ID = dr.DeviceCurrentDeviceStateID};
                // The manual target state is set only when its ID column is not null.
                if (!dr.IsDeviceManualTargetDeviceStateIDNull())
                    result.ManualTargetState = manuTargetState ?? new DeviceState
                        {
                            ID = dr.DeviceManualTargetDeviceStateID
                        };
                if (!dr.IsDeviceDescriptionNull())
                    result.Description = dr.DeviceDescription;
                if (!dr.IsDeviceCodeNull())
                    result.DeviceCode = dr.DeviceCode;

                result.Mode = mode ?? new DeviceMode {ID = dr.DeviceModeID};

                // With no group row and a null group ID, the device has no group. A group ID
                // without a row gives a lightweight placeholder.
                result.Group = deviceGroup ?? (!dr.IsDeviceGroupIDNull()
                                                   ? new DeviceGroup {ID = dr.DeviceGroupID, IsLightweight = true}
                                                   : null);


                // A null day rule reads as Normal. Otherwise the stored name is parsed, and an
                // unknown name makes Enum.Parse throw ArgumentException.
                result.DayRule = dr.IsDeviceDayRuleNull()
                                     ? DayRule.Normal
                                     : (DayRule)
                                       Enum.Parse(typeof(DayRule), dr.DeviceDayRule);

                result.Name = dr.DeviceName;

                // Type ID -1 maps to DeviceType.Unsupported, which further down forces the device
                // disabled.
                result.Type = type ?? (dr.DeviceTypeID != -1
                                           ? new DeviceType {ID = dr.DeviceTypeID, IsLightweight = true}
                                           : DeviceType.Unsupported);
                result.Enabled = dr.DeviceEnabled;

                if (dr.IsDeviceCurrentDimLevelNull())
                    result.CurrentDimLevel = null;
                else
                    result.CurrentDimLevel = dr.DeviceCurrentDimLevel;

                if (dr.IsDeviceManualTargetDimLevelNull())
                    result.ManualTargetDimLevel = null;
                else
                    result.ManualTargetDimLevel = dr.DeviceManualTargetDimLevel;
                if (!dr.IsDeviceNativeIDNull())
                    result.NativeID = dr.DeviceNativeID;

                int controllerParseResult;
                // Null or empty text means All. Integer text is cast, with 0 read as All; for
                // example, "0" gives All and "5" gives flags value 5. Non-numeric text is parsed
                // as enum names, so the "All" text written by GetDataRowFromEntity reads back.
                if (!dr.IsDeviceStateControllersNull()
                    && !string.IsNullOrEmpty(dr.DeviceStateControllers))
                {
                    if (int.TryParse(dr.DeviceStateControllers, out controllerParseResult))
                    {
                        var scValue = Convert.ToInt32(dr.DeviceStateControllers);
                        if (scValue == 0)
                            result.StateControllers = DeviceStateControllerType.All;
                        else
                            result.StateControllers = (DeviceStateControllerType)scValue;
                    }
                    else
                    {
                        result.StateControllers = (DeviceStateControllerType) Enum.Parse(typeof(DeviceStateControllerType),
                                                                                dr.DeviceStateControllers);
                    }
                }
                else
                {
                    result.StateControllers = DeviceStateControllerType.All;
                }

                // Parameters are parsed with the new device as their owner.
                if (!dr.IsDeviceParametersNull())
                {
                    result.Parameters = ParameterHelper.Parse(dr.DeviceParameters, result, typeof(EntityParameter), false);
                }
                
                // An unsupported device is returned disabled, whatever its stored flag says.
                if (result.IsUnsupported()) result.Enabled = false;
                // Marked lightweight even when related data was filled in from rows.
                result.IsLightweight = true;
                return result;
            }

            /// <summary>
            /// For each listed ID that matches an existing device, copies the current state and dim
            /// level into the manual fields in the data layer and logs a StateChanged entry. IDs
            /// with no matching device are skipped without error. The finally block bumps the
            /// marker and forces evaluation even after a failure mid-way, leaving earlier copies in
            /// place.
            /// </summary>
            internal void CopyDevicesCurrentStateToManualState(IEnumerable<int> deviceIds)
            {
                var devicesInList = from d in GetDevices()
                                    where deviceIds.Contains(d.ID)
                                    select d;
                var ela = BusinessInstances.EntityLogEntry;
                
                try
                {
                    foreach (Device d in devicesInList)
                    {
                        DataInstances.Device.CopyCurrentStateAndDimLevelToManualStateAndDimLevelByDeviceId(d.ID);
                        var deviceId = d.ID;
                        // The entry records the Off state ID and the dim level the device had when
                        // GetDevices returned it.
                        ela.SaveEntityLogEntry(
                            new EntityLogEntry
                                {
                                    EntityID = deviceId,
                                    Date = DateTime.Now,
                                    EntityType = typeof(Device).Name,
                                    Operation = "StateChanged",
                                    OperationRelatedID = IdConstants.DeviceStateOffId.ToString(CultureInfo.InvariantCulture),
                                    OperationRelatedValues =
                                        new[]
                                            {d.CurrentDimLevel.HasValue ? d.CurrentDimLevel.Value.ToString(CultureInfo.InvariantCulture) : null},
                                    AdditionalInfo = "Executing "+MethodBase.GetCurrentMethod().Name,
                                });
                        
                    }
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    InvocationEvalStateHelper.ForceEval();
                }
            }

            /// <summary>
            /// Sets one mode on several devices. Each device and the mode are validated inside the
            /// loop, so an invalid ID throws after earlier devices were already changed; finally
            /// still bumps the marker and forces evaluation. The write goes through the data layer
            /// by ID, so SaveDevice's reconciliation does not run.
            /// </summary>
            internal void SetDevicesToDeviceMode(IEnumerable<int> deviceIds, int deviceModeId)
            {
                var dmService = BusinessInstances.DeviceMode;
                var ela = BusinessInstances.EntityLogEntry;
                try
                {
                    foreach (int deviceId in deviceIds)
                    {
                        if (GetDeviceById(deviceId) == null)
                        {
                            String messageToUser =
                                String.Format(
                                    "Attempted to set the current mode of a device that doesn't exist. Device {0} couldn't be set to mode {1}.",
                                    deviceId, deviceModeId);
                            LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                            throw new ArgumentException(messageToUser);
                        }
                        if (dmService.GetDeviceModeById(deviceModeId) == null)
                        {
                            String messageToUser =
                                String.Format(
                                    "Attempted to set the current mode of a device to a mode that doesn't exist. Device {0} couldn't be set to state {1}.",
                                    deviceId, deviceModeId);
                            LogHelper.Logger.LogError("BusinessAccess - Devices", messageToUser);
                            throw new ArgumentException(messageToUser);
                        }
                        bool result = DataInstances.Device.SetDeviceModeByDeviceId(deviceId, deviceModeId);
                        
                        // A false from the data layer aborts the loop with
                        // InvalidOperationException, again leaving earlier devices changed.
                        if(!result) throw new InvalidOperationException("Failed to set device mode");
                        var id = deviceId;
                        ela.SaveEntityLogEntry(
                            new EntityLogEntry
                                {
                                    EntityID = id,
                                    Date = DateTime.Now,
                                    EntityType = typeof(Device).Name,
                                    Operation = "ModeChanged",
                                    OperationRelatedID = deviceModeId.ToString(CultureInfo.InvariantCulture),
                                    AdditionalInfo = "Executing " + MethodBase.GetCurrentMethod().Name,
                                });
                    }
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<Device>(EntityPoolDataAccessInstance);
                    InvocationEvalStateHelper.ForceEval();
                }
            }
        }

        /// <summary>
        /// Accessor for DeviceGroup entities. Reads follow the same pool-or-data-layer pattern as
        /// devices, without the device-specific counters and evaluation.
        /// </summary>
        public sealed class DeviceGroupEntity : AbstractEntityAccess
        {
            internal DeviceGroupEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            public DeviceGroup[] GetDeviceGroups()
            {
                // Same four bypass conditions as GetDevices, applied to the group status and
                // marker.
                if (PoolStatusProperties.DeviceGroups == PoolStatus.Initializing ||
                    PoolStatusProperties.DeviceGroups == PoolStatus.Disabled ||
                    PoolStatusProperties.DeviceGroups == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof (DeviceGroup)))
                {
                    DeviceData_V11 deviceGroupsData = DataInstances.DeviceGroup.GetDeviceGroups();
                    DeviceGroup[] result = new DeviceGroup[deviceGroupsData.DeviceGroups.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(deviceGroupsData.DeviceGroups[i]);
                    }
                    PoolStatusProperties.DeviceGroups = FlagAndUpdatePool(typeof (DeviceGroup), result,
                                                                      PoolStatusProperties.DeviceGroups);
                    if (PoolStatusProperties.DeviceGroups != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(DeviceGroup),
                                                            GetEntityMarkerFromDB(typeof (DeviceGroup)));
                    return result;
                }
                // Pool path: copies the pooled objects into a new typed array.
                object[] objectResult = EntityPool.GetAllFromPool(typeof (DeviceGroup));
                DeviceGroup[] returnValue = new DeviceGroup[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            public DeviceGroup GetDeviceGroupById(int id)
            {
                var deviceGroups = GetDeviceGroups();
                if (deviceGroups == null)
                    return null;
                // SingleOrDefault returns null for an unknown ID and throws when two groups share
                // one.
                return deviceGroups.SingleOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Saves the DeviceGroup identified by the argument <paramref name="d"/> and
            /// returns ID of saved DeviceGroup.
            /// </summary>
            /// <param name="d">DeviceGroup to save.</param>
            public int SaveDeviceGroup(DeviceGroup d)
            {
                // An ID below 1 marks a new group. The row is saved, then finally bumps the group
                // marker and logs Add or Update with the returned ID, or with -1 if the save
                // threw.
                bool isNew = (d.ID < 1);
                int result = -1;
                DeviceData_V11.DeviceGroupsRow dr = GetDataRowFromEntity(d);
                try
                {
                    result = DataInstances.DeviceGroup.SaveDeviceGroup(dr);
                    
                    return result;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceGroup>(EntityPoolDataAccessInstance);
                    var eleService = BusinessInstances.EntityLogEntry;
                    var dateTime = DateTime.Now;
                    eleService.SaveEntityLogEntry( 
                    new EntityLogEntry
                    {
                        EntityID = result,
                        Date = dateTime,
                        EntityType = d.GetType().Name,
                        Operation = isNew ? "Add" : "Update",
                        OperationRelatedID = null,
                        AdditionalInfo = "Executing "+MethodBase.GetCurrentMethod().Name
                    });
                }
            }

            /// <summary>
            /// Deletes a DeviceGroup.
            /// </summary>
            /// <param name="id">ID of DeviceGroup to delete.</param>
            public bool DeleteDeviceGroupById(int id)
            {
                // The marker is bumped in every case; a Delete entry is logged only when the data
                // layer reports success.
                bool result = false;
                try
                {
                    result = DataInstances.DeviceGroup.DeleteDeviceGroupById(id);
                    return result;
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceGroup>(EntityPoolDataAccessInstance);
                    var eleService = BusinessInstances.EntityLogEntry;
                    if (result)
                    {
                        eleService.SaveEntityLogEntry( 
                        new EntityLogEntry
                        {
                            EntityID = id,
                            Date = DateTime.Now,
                            EntityType = typeof(DeviceGroup).Name,
                            Operation = "Delete",
                            OperationRelatedID = null,
                            AdditionalInfo = "Executing "+MethodBase.GetCurrentMethod().Name
                        });
                    }
                }
            }

            /// <summary>
            /// Builds a full (non-lightweight) group; a null description stays null.
            /// </summary>
            internal static DeviceGroup GetEntityFromDataRow(DeviceData_V11.DeviceGroupsRow dr)
            {
                DeviceGroup result = new DeviceGroup();

                result.ID = dr.DeviceGroupID;
                result.Name = dr.DeviceGroupName;
                result.Description = dr.IsDeviceGroupDescriptionNull()
                                         ? null
                                         : dr.DeviceGroupDescription;

                if (!dr.IsDeviceGroupParametersNull())
                {
                    result.Parameters = ParameterHelper.Parse(dr.DeviceGroupParameters, result, typeof(EntityParameter), false);
                }
                result.IsLightweight = false;
                return result;
            }

            /// <summary>
            /// A null description and empty parameters leave their columns at their defaults.
            /// </summary>
            internal static DeviceData_V11.DeviceGroupsRow GetDataRowFromEntity(DeviceGroup d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DeviceGroupsRow dr = result.DeviceGroups.NewDeviceGroupsRow();

                dr.DeviceGroupID = d.ID;
                dr.DeviceGroupName = d.Name;
                if (d.Description != null) dr.DeviceGroupDescription = d.Description;

                if (d.Parameters.Count > 0)
                    dr.DeviceGroupParameters = ParameterHelper.GetParametersString(d, false);
                return dr;
            }
        }

        /// <summary>
        /// Accessor for DeviceMode entities. Its writes only bump the marker and log nothing.
        /// </summary>
        public sealed class DeviceModeEntity : AbstractEntityAccess
        {
            internal DeviceModeEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            public DeviceMode[] GetDeviceModes()
            {
                if (PoolStatusProperties.DeviceModes == PoolStatus.Initializing ||
                    PoolStatusProperties.DeviceModes == PoolStatus.Disabled ||
                    PoolStatusProperties.DeviceModes == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof(DeviceMode)))
                {
                    DeviceData_V11 deviceModesData = DataInstances.DeviceMode.GetDeviceModes();
                    DeviceMode[] result = new DeviceMode[deviceModesData.DeviceModes.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(deviceModesData.DeviceModes[i]);
                    }
                    PoolStatusProperties.DeviceModes = FlagAndUpdatePool(typeof(DeviceMode), result, PoolStatusProperties.DeviceModes);
                    if (PoolStatusProperties.DeviceModes != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(DeviceMode),
                                                            GetEntityMarkerFromDB(typeof(DeviceMode)));
                    return result;
                }
                object[] objectResult = EntityPool.GetAllFromPool(typeof(DeviceMode));
                DeviceMode[] returnValue = new DeviceMode[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            public DeviceMode GetDeviceModeById(int id)
            {
                var deviceModes = GetDeviceModes();
                if (deviceModes == null)
                    return null;
                return deviceModes.SingleOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Name matching is exact and case-sensitive; two modes with the same name make
            /// SingleOrDefault throw.
            /// </summary>
            public DeviceMode GetDeviceModeByName(string name)
            {
                var deviceModes = GetDeviceModes();
                if (deviceModes == null)
                    return null;
                return deviceModes.SingleOrDefault(ut => ut.Name == name);
            }

            /// <summary>
            /// The marker is bumped even when the save throws.
            /// </summary>
            public int SaveDeviceMode(DeviceMode d)
            {
                DeviceData_V11.DeviceModesRow dr = GetDataRowFromEntity(d);
                try
                {
                    return DataInstances.DeviceMode.SaveDeviceMode(dr);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceMode>(EntityPoolDataAccessInstance);
                }
            }

            public bool DeleteDeviceModeById(int id)
            {
                try
                {
                    return DataInstances.DeviceMode.DeleteDeviceModeById(id);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceMode>(EntityPoolDataAccessInstance);
                }
            }

            /// <summary>
            /// Only ID and name are mapped, and the result is a full entity.
            /// </summary>
            internal static DeviceMode GetEntityFromDataRow(DeviceData_V11.DeviceModesRow dr)
            {
                DeviceMode result = new DeviceMode();

                result.ID = dr.DeviceModeID;
                result.Name = dr.DeviceModeName;
                result.IsLightweight = false;
                return result;
            }

            internal static DeviceData_V11.DeviceModesRow GetDataRowFromEntity(DeviceMode d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DeviceModesRow dr = result.DeviceModes.NewDeviceModesRow();

                dr.DeviceModeID = d.ID;
                dr.DeviceModeName = d.Name;

                return dr;
            }
        }

        /// <summary>
        /// Accessor for DeviceType entities. Its lookups use FirstOrDefault, so duplicate IDs,
        /// models or names return the first match in array order instead of throwing.
        /// </summary>
        public sealed class DeviceTypeEntity : AbstractEntityAccess
        {
            internal DeviceTypeEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            public DeviceType[] GetDeviceTypes()
            {
                if (PoolStatusProperties.DeviceTypes == PoolStatus.Initializing ||
                    PoolStatusProperties.DeviceTypes == PoolStatus.Disabled ||
                    PoolStatusProperties.DeviceTypes == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof(DeviceType)))
                {
                    DeviceData_V11 deviceTypesData = DataInstances.DeviceType.GetDeviceTypes();
                    DeviceType[] result = new DeviceType[deviceTypesData.DeviceTypes.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(deviceTypesData.DeviceTypes[i]);
                    }
                    PoolStatusProperties.DeviceTypes = FlagAndUpdatePool(typeof(DeviceType), result, PoolStatusProperties.DeviceTypes);
                    if (PoolStatusProperties.DeviceTypes != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof(DeviceType),
                                                            GetEntityMarkerFromDB(typeof(DeviceType)));
                    return result;
                }
                object[] objectResult = EntityPool.GetAllFromPool(typeof(DeviceType));
                DeviceType[] returnValue = new DeviceType[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            public DeviceType GetDeviceTypeById(int id)
            {
                var deviceTypes = GetDeviceTypes();
                if (deviceTypes == null)
                    return null;
                return deviceTypes.FirstOrDefault(ut => ut.ID == id);
            }

            public DeviceType GetDeviceTypeByModel(string model)
            {
                var deviceTypes = GetDeviceTypes();
                if (deviceTypes == null)
                    return null;
                return deviceTypes.FirstOrDefault(ut => ut.Model == model);
            }

            public DeviceType GetDeviceTypeByName(string name)
            {
                var deviceTypes = GetDeviceTypes();
                if (deviceTypes == null)
                    return null;
                return deviceTypes.FirstOrDefault(ut => ut.Name == name);
            }

            public int SaveDeviceType(DeviceType d)
            {
                DeviceData_V11.DeviceTypesRow dr = GetDataRowFromEntity(d);
                try
                {
                    return DataInstances.DeviceType.SaveDeviceType(dr);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceType>(EntityPoolDataAccessInstance);
                }
            }

            public bool DeleteDeviceTypeById(int id)
            {
                try
                {
                    return DataInstances.DeviceType.DeleteDeviceTypeById(id);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceType>(EntityPoolDataAccessInstance);
                }
            }

            /// <summary>
            /// Builds a full type. Protocol and category are parsed from their stored names, and
            /// parameters from their string when present.
            /// </summary>
            internal static DeviceType GetEntityFromDataRow(DeviceData_V11.DeviceTypesRow dr)
            {
                DeviceType result = new DeviceType();

                result.ID = dr.DeviceTypeID;
                result.Name = dr.DeviceTypeName;
                result.Model = dr.DeviceTypeModel;
                // Parsed ignoring case; an unknown protocol name throws, and the whole type list
                // read fails with it.
                result.Protocol = (DeviceTypeProtocol)Enum.Parse(typeof(DeviceTypeProtocol), dr.DeviceTypeProtocol, true);
                result.Manufacturer = dr.DeviceTypeManufacturer;
                try
                {
                    result.Category =
                        (DeviceTypeCategory)
                        Enum.Parse(typeof(DeviceTypeCategory),
                                   dr.DeviceTypeCategory);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.LogError("BusinessAccess - Devices",
                                              string.Format(
                                                  "Failed to get category from DeviceType row. Category for DeviceType is set to CodeSwitch. Error: {0}",
                                                  LogHelper.BuildExceptionString(ex)));
                    // An unreadable category is logged and replaced by CodeSwitch, so the row
                    // still yields a type.
                    result.Category = DeviceTypeCategory.CodeSwitch;
                }
                if (!dr.IsDeviceTypeParametersNull())
                {
                    result.Parameters = ParameterHelper.Parse(dr.DeviceTypeParameters, result, typeof(EntityParameter), false);
                }
                result.IsLightweight = false;
                return result;
            }

            internal static DeviceData_V11.DeviceTypesRow GetDataRowFromEntity(DeviceType d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DeviceTypesRow dr = result.DeviceTypes.NewDeviceTypesRow();

                dr.DeviceTypeID = d.ID;
                dr.DeviceTypeName = d.Name;
                dr.DeviceTypeModel = d.Model;
                dr.DeviceTypeProtocol = d.Protocol.ToString();
                dr.DeviceTypeCategory = d.Category.ToString();
                // A null or empty manufacturer is stored as "Unknown".
                dr.DeviceTypeManufacturer = d.Manufacturer != null && !d.Manufacturer.Equals(string.Empty) ? d.Manufacturer : "Unknown";
                

                return dr;
            }
        }

        /// <summary>
        /// Accessor for DeviceState entities. The device setters use it for validation, and the
        /// device and action converters call its row converter.
        /// </summary>
        public sealed class DeviceStateEntity : AbstractEntityAccess
        {
            internal DeviceStateEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            public DeviceState[] GetDeviceStates()
            {
                if (PoolStatusProperties.DeviceStates == PoolStatus.Initializing ||
                    PoolStatusProperties.DeviceStates == PoolStatus.Disabled ||
                    PoolStatusProperties.DeviceStates == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof(DeviceState)))
                {
                    DeviceData_V11 deviceStatesData = DataInstances.DeviceState.GetDeviceStates();
                    DeviceState[] result = new DeviceState[deviceStatesData.DeviceStates.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(deviceStatesData.DeviceStates[i]);
                    }
                    PoolStatusProperties.DeviceStates = FlagAndUpdatePool(typeof(DeviceState), result, PoolStatusProperties.DeviceStates);
                    if (PoolStatusProperties.DeviceStates != PoolStatus.Disabled)
                        EntityPool.MarkPoolUpdated(typeof (DeviceState),
                                                   GetEntityMarkerFromDB(typeof (DeviceState)));
                    
                    return result;
                }
                object[] objectResult = EntityPool.GetAllFromPool(typeof(DeviceState));
                DeviceState[] returnValue = new DeviceState[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            public DeviceState GetDeviceStateById(int id)
            {
                var deviceStates = GetDeviceStates();
                if (deviceStates == null)
                    return null;
                // SingleOrDefault returns null for an unknown ID and throws when two states share
                // one.
                return deviceStates.SingleOrDefault(ut => ut.ID == id);
            }

            public DeviceState GetDeviceStateByName(string name)
            {
                var deviceStates = GetDeviceStates();
                if (deviceStates == null)
                    return null;
                return deviceStates.SingleOrDefault(ut => ut.Name == name);
            }

            public int SaveDeviceState(DeviceState d)
            {
                DeviceData_V11.DeviceStatesRow dr = GetDataRowFromEntity(d);
                try
                {
                    return DataInstances.DeviceState.SaveDeviceState(dr);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceState>(EntityPoolDataAccessInstance);
                }
            }

            public bool DeleteDeviceStateById(int id)
            {
                try
                {
                    return DataInstances.DeviceState.DeleteDeviceStateById(id);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceState>(EntityPoolDataAccessInstance);
                }
            }

            /// <summary>
            /// Builds a full state, with parameters parsed when the column is not null.
            /// </summary>
            internal static DeviceState GetEntityFromDataRow(DeviceData_V11.DeviceStatesRow dr)
            {
                DeviceState result = new DeviceState();

                result.ID = dr.DeviceStateID;
                result.Name = dr.DeviceStateName;

                if (!dr.IsDeviceStateParametersNull())
                {
                    result.Parameters = ParameterHelper.Parse(dr.DeviceStateParameters, result, typeof(EntityParameter), false);
                }
                result.IsLightweight = false;
                return result;
            }

            internal static DeviceData_V11.DeviceStatesRow GetDataRowFromEntity(DeviceState d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DeviceStatesRow dr = result.DeviceStates.NewDeviceStatesRow();

                dr.DeviceStateID = d.ID;
                dr.DeviceStateName = d.Name;

                if (d.Parameters.Count > 0)
                    dr.DeviceStateParameters = ParameterHelper.GetParametersString(d, false);

                return dr;
            }
        }

        /// <summary>
        /// Accessor for DeviceAction entities, with guards against saving read-only actions and
        /// deleting actions that cannot be deleted.
        /// </summary>
        public sealed class DeviceActionEntity : AbstractEntityAccess
        {
            internal DeviceActionEntity()
            {
                if (PoolCollectionStatus == PoolStatus.Uninitialized)
                {
                    DeviceAccess dAccess = new DeviceAccess();
                    dAccess.InitializePools();
                }
            }

            /// <summary>
            /// Returns all of the <see cref="DeviceAction"/> entities that are present in the current <see cref="PlatformAccess"/>.
            /// </summary>
            /// <returns>Returns all of the <see cref="DeviceAction"/> entities that are present in the current <see cref="PlatformAccess"/>.</returns>
            public DeviceAction[] GetDeviceActions()
            {
                if (PoolStatusProperties.DeviceActions == PoolStatus.Initializing ||
                    PoolStatusProperties.DeviceActions == PoolStatus.Disabled ||
                    PoolStatusProperties.DeviceActions == PoolStatus.Uninitialized ||
                    !EntityMarkerValid(typeof(DeviceAction)))
                {
                    DeviceData_V11 deviceActionsData = DataInstances.DeviceAction.GetDeviceActions();
                    DeviceAction[] result = new DeviceAction[deviceActionsData.DeviceActions.Count];
                    for (int i = 0; i < result.Length; i++)
                    {
                        result[i] = GetEntityFromDataRow(deviceActionsData.DeviceActions[i]);
                    }
                    PoolStatusProperties.DeviceActions = FlagAndUpdatePool(typeof(DeviceAction), result, PoolStatusProperties.DeviceActions);
                    // The pool is marked with the value from
                    // EntityPoolDataAccessInstance.GetEntityMarker, where the other accessors call
                    // GetEntityMarkerFromDB.
                    if (PoolStatusProperties.DeviceActions != PoolStatus.Disabled)
                        EntityPool.MarkPoolAndIntraComStoreUpdated(typeof (DeviceAction),
                                                            EntityPoolDataAccessInstance.GetEntityMarker(typeof (DeviceAction)));
                    
                    return result;
                }
                object[] objectResult = EntityPool.GetAllFromPool(typeof(DeviceAction));
                DeviceAction[] returnValue = new DeviceAction[objectResult.Length];
                objectResult.CopyTo(returnValue, 0);
                return returnValue;
            }

            /// <summary>
            /// Returns an array of <see cref="DeviceAction">DeviceActions</see> given the ID of a <see cref="DeviceState"/>
            /// </summary>
            /// <param name="id">ID of a <see cref="DeviceState"/> that should be used to filter <see cref="DeviceAction">DeviceActions</see></param>
            public DeviceAction[] GetDeviceActionsByResultingStateId(int id)
            {
                // Keeps actions whose resulting state has the given ID, ordered by Index
                // ascending.
                var deviceActions = GetDeviceActions();
                return (from action in deviceActions
                        where action.ResultingState.ID == id
                        orderby action.Index
                        select action).ToArray();
            }

            /// <summary>
            /// Returns a <see cref="DeviceAction"/> entity with the identifier given by the argument <paramref name="id"/> if it exists in the <see cref="PlatformAccess"/>, otherwise null.
            /// </summary>
            /// <param name="id">Unique identifier of a device action to retrieve.</param>
            /// <returns>A <see cref="DeviceAction"/> entity with the identifier given by the argument <paramref name="id"/> if it exists in the <see cref="PlatformAccess"/>, otherwise null.</returns>
            public DeviceAction GetDeviceActionById(int id)
            {
                var deviceActions = GetDeviceActions();
                if (deviceActions == null)
                    return null;
                return deviceActions.FirstOrDefault(ut => ut.ID == id);
            }

            /// <summary>
            /// Returns a <see cref="DeviceAction"/> entity with the Name given by the argument <paramref name="name"/> if it exists in the <see cref="PlatformAccess"/>, otherwise null.
            /// </summary>
            /// <param name="name">Name of a device action to retrieve.</param>
            /// <returns>A <see cref="DeviceAction"/> entity with the Name given by the argument <paramref name="name"/> if it exists in the <see cref="PlatformAccess"/>, otherwise null.</returns>
            public DeviceAction GetDeviceActionByName(string name)
            {
                var deviceActions = GetDeviceActions();
                if (deviceActions == null)
                    return null;
                return deviceActions.FirstOrDefault(ut => ut.Name == name);
            }

            /// <summary>
            /// Saves the <see cref="DeviceAction"/> entity given by the argument <paramref name="d"/> in the active <see cref="PlatformAccess"/> and returns the ID of the saved instance.
            /// </summary>
            /// <param name="d"><see cref="DeviceAction"/> entity to save.</param>
            /// <returns>ID of the saved <see cref="DeviceAction"/> instance</returns>
            public int SaveDeviceAction(DeviceAction d)
            {
                // Only positive IDs are checked. The read-only flag of the stored copy decides,
                // whatever the caller sent; an unknown ID passes the check.
                if (d.ID > 0)
                {
                    DeviceAction cachedRepresentation = GetDeviceActionById(d.ID);
                    if (cachedRepresentation != null && cachedRepresentation.ReadOnly)
                        throw new InvalidOperationException(String.Format("Action with id {0} is readonly. Action can not be saved.", cachedRepresentation.ID));
                }
                DeviceData_V11.DeviceActionsRow dr = GetDataRowFromEntity(d);
                try
                {
                    return DataInstances.DeviceAction.SaveDeviceAction(dr);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceAction>(EntityPoolDataAccessInstance);
                }
            }

            /// <summary>
            /// Deletes a <see cref="DeviceAction"/> instance given by the argument <paramref name="id"/> from the
            /// current <see cref="PlatformAccess"/>. The operation is canceled if <see cref="DeviceAction.CanBeDeleted"/> is not set for
            /// the device action intitially retrieved through the unique identifier specified by the argument <paramref name="id"/>.
            /// </summary>
            /// <param name="id">Unique identifier of the device action to delete.</param>
            public bool DeleteDeviceActionById(int id)
            {
                // The stored copy's CanBeDeleted decides. IDs of 0 or below, and unknown IDs, go
                // straight to the data layer. The marker is bumped even when the guard throws.
                try
                {
                    if (id > 0)
                    {
                        DeviceAction cachedRepresentation = GetDeviceActionById(id);
                        if (cachedRepresentation != null && !cachedRepresentation.CanBeDeleted)
                            throw new InvalidOperationException(String.Format("Action with id {0} can not be deleted.", cachedRepresentation.ID));
                    }
                    return DataInstances.DeviceAction.DeleteDeviceActionById(id);
                }
                finally
                {
                    IntraCommunicationStore.UpdateEntityMarker<DeviceAction>(EntityPoolDataAccessInstance);
                }
            }

            /// <summary>
            /// The resulting state comes from the related row when present, falls back to a
            /// lightweight placeholder when only the ID is set, and stays null when the ID column
            /// is null.
            /// </summary>
            internal static DeviceAction GetEntityFromDataRow(DeviceData_V11.DeviceActionsRow dr)
            {
                DeviceAction result = new DeviceAction();
                DeviceState resultingState =
                    dr.DeviceStatesRow == null
                        ? null
                        : DeviceStateEntity.GetEntityFromDataRow(
                            dr.DeviceStatesRow);

                result.ID = dr.DeviceActionID;
                result.CanBeDeleted = dr.DeviceActionCanBeDeleted;
                result.Index = dr.DeviceActionIndex;
                result.Name = dr.DeviceActionName;
                result.ReadOnly = dr.DeviceActionReadOnly;
                if (!dr.IsDeviceActionResultingDeviceStateIDNull())
                    result.ResultingState = resultingState ?? new DeviceState
                        {
                            ID = dr.DeviceActionResultingDeviceStateID,
                            IsLightweight = true
                        };
                if (!dr.IsDeviceActionParametersNull())
                {
                    result.Parameters = ParameterHelper.Parse(dr.DeviceActionParameters, result, typeof(EntityParameter), false);
                }
                result.IsLightweight = false;
                return result;
            }

            /// <summary>
            /// Unlike the device converter, empty or null parameters and a missing resulting state
            /// are written as explicit nulls.
            /// </summary>
            internal static DeviceData_V11.DeviceActionsRow GetDataRowFromEntity(DeviceAction d)
            {
                DeviceData_V11 result = new DeviceData_V11();
                DeviceData_V11.DeviceActionsRow dr = result.DeviceActions.NewDeviceActionsRow();

                dr.DeviceActionID = d.ID;
                dr.DeviceActionCanBeDeleted = d.CanBeDeleted;
                dr.DeviceActionIndex = d.Index;
                dr.DeviceActionName = d.Name;
                dr.DeviceActionReadOnly = d.ReadOnly;
                if (d.Parameters == null || d.Parameters.Count == 0)
                    dr.SetDeviceActionParametersNull();
                else
                    dr.DeviceActionParameters = ParameterHelper.GetParametersString(d, false);

                if (d.ResultingState == null)
                    dr.SetDeviceActionResultingDeviceStateIDNull();
                else
                    dr.DeviceActionResultingDeviceStateID = d.ResultingState.ID;

                return dr;
            }
        }

        /// <summary>
        /// One lazily created data-access object per entity kind, shared by all accessors. Each
        /// property creates its object on first use and returns the stored instance afterwards.
        /// </summary>
        private static class DataInstances
        {
            private static DeviceTypeDataAccess _deviceTypeDataAccess;
            private static DeviceModeDataAccess _deviceModeDataAccess;
            private static DeviceStateDataAccess _deviceStateDataAccess;
            private static DeviceDataAccess _deviceDataAccess;
            private static DeviceActionDataAccess _deviceActionDataAccess;
            private static DeviceGroupDataAccess _deviceGroupDataAccess;

            internal static DeviceStateDataAccess DeviceState
            {
                get { return _deviceStateDataAccess ?? (_deviceStateDataAccess = new DeviceStateDataAccess()); }
            }

            internal static DeviceTypeDataAccess DeviceType
            {
                get { return _deviceTypeDataAccess ?? (_deviceTypeDataAccess = new DeviceTypeDataAccess()); }
            }

            internal static DeviceModeDataAccess DeviceMode
            {
                get { return _deviceModeDataAccess ?? (_deviceModeDataAccess = new DeviceModeDataAccess()); }
            }

            internal static DeviceDataAccess Device
            {
                get { return _deviceDataAccess ?? (_deviceDataAccess = new DeviceDataAccess()); }
            }

            internal static DeviceActionDataAccess DeviceAction
            {
                get { return _deviceActionDataAccess ?? (_deviceActionDataAccess = new DeviceActionDataAccess()); }
            }

            internal static DeviceGroupDataAccess DeviceGroup
            {
                get { return _deviceGroupDataAccess ?? (_deviceGroupDataAccess = new DeviceGroupDataAccess()); }
            }
        }
    }
}
