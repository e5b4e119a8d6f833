/*
 * Loads plugin instances from a set of assemblies into static lists, one per plugin interface, and
 * dispatches server events, interceptions and loop ticks to them. Assigning PluginAssemblies does
 * the loading: each interface is queried in a fixed order through PluginLoader.GetPlugIns, and a
 * growing filter of instances already placed is passed along each time. The nested static classes
 * share those lists as their only state. Depending on the event kind, they either notify every
 * plugin in turn or stop at the first plugin that answers. Each plugin call sits in its own try,
 * so a plugin's exception is logged and the next plugin is tried instead of the exception reaching
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities.RESTSimplified;
using WelreRel.Common.Serialization;
using WelreRel.Server.Plugins;
using WelreRel.Server.Plugins.Interfaces;
using D = WelreRel.Server.Plugins.Interfaces.ActionRequests;
using WelreRel.Common.EntityMapping;
using WelreRel.Common.EntityMapping.Telldus;

namespace WelreRel.Server.BusinessAccess.Plugins
{
    /// <summary>
    /// All members are static, so one set of loaded plugins serves the whole process. The nested
    /// classes below never load anything themselves; they only read the lists that the
    /// PluginAssemblies setter last assigned.
    /// </summary>
    public static class PluginHost
    {
        #region Fields
        /// <summary>
        /// Backing store for PluginAssemblies. After an assignment it is either null or a list with
        /// at least one non-null assembly, because the setter filters out nulls and turns an empty
        /// result into null.
        /// </summary>
        private static List<Assembly> _pluginAssemblies;
        /// <summary>
        /// The listener and interceptor lists from here to _systemModePlugins are written only by
        /// the PluginAssemblies setter and read only by the nested dispatcher classes. A list holds
        /// the plugins in the order GetPlugIns returned them, and that order is the order in which
        /// dispatchers call them.
        /// </summary>
        private static List<IDeviceEventListener> _deviceEventPlugins;
        /// <summary>
        /// Read by RESTInterceptor, where the first plugin that returns without throwing answers
        /// for the whole list.
        /// </summary>
        private static List<IRESTInterceptor> _restInterceptorPlugins;
        private static List<IInvocationLoopListener> _invocationLoopPlugins;
        /// <summary>
        /// Read by CommandInterceptor, where every plugin runs and the intercepted results are
        /// combined.
        /// </summary>
        private static List<ICommandInterceptor> _commandInterceptorPlugins;
        private static List<IDataSourceValueEventListener> _dataSourceValueEventPlugins;
        private static List<ITelldusEventListener> _telldusEventPlugins;
        /// <summary>
        /// One list serves all three monitored-event kinds, so the same instances are asked about
        /// sensor, raw and device events through three different interface methods.
        /// </summary>
        private static List<IMonitoredEventInterceptor> _monitoredEventPlugins;
        private static List<IScenarioEventListener> _scenarioEventPlugins;
        private static List<ISystemModeEventListener> _systemModePlugins;

        /// <summary>
        /// The requestor lists are internal rather than private so that other classes in this
        /// assembly can read them directly. Within PluginHost they are only assigned during loading
        /// and are never read.
        /// </summary>
        internal static List<D.IActionRequestorBase> ActionRequestorPlugins;
        internal static List<D.IScenarioActionRequestor> ScenarioActionRequestorPlugins;
        internal static List<D.ITelldusActionRequestor> TelldusActionRequestorPlugins;
        internal static List<D.IDataSourceActionRequestor>DataSourceActionRequestorPlugins;
        internal static List<D.IDataSourceValueActionRequestor> DataSourceValueActionRequestorPlugins;
        #endregion

        #region Properties
        /// <summary>
        /// The getter returns the stored list itself, so a caller that adds to or removes from that
        /// list changes what PluginAssemblies reports, but no plugin is reloaded. Only an
        /// assignment runs the loading below.
        /// </summary>
        public static List<Assembly> PluginAssemblies
        {
            get { return _pluginAssemblies; }
            set
            {
                // Assigning null or an all-null list leaves _pluginAssemblies null, and the plugin
                // lists below are then not rebuilt. Lists loaded by an earlier assignment stay
                // active.
                _pluginAssemblies = value;

                // Where is used instead of RemoveAll, so the filtered result is a new list and the
                // caller's list is left as it was, with its null entries still in it.
                if (value != null)
                {
                    // Null entries are removed before the empty check, so a list of nothing but
                    // nulls counts as no assemblies.
                    _pluginAssemblies = _pluginAssemblies.Where(assembly => assembly != null).ToList();
                }

                if (_pluginAssemblies != null && _pluginAssemblies.Count == 0) _pluginAssemblies = null;

                // Fourteen GetPlugIns calls follow, nine for listener and interceptor interfaces
                // and five for requestor interfaces, and each one scans the same assembly list.
                // Because each list field is reassigned here, a list that was non-null from an
                // earlier load becomes null when the new assemblies contain no plugin for that
                // interface.
                if (_pluginAssemblies != null)
                {
                    // Instances that have already been loaded are collected into this filter and
                    // passed to each later GetPlugIns call. This way an instance found for one
                    // interface is not loaded again for a later interface, which is why the order
                    // of the blocks below decides which list a multi-interface plugin ends up in.
                    // The capacity of 3 is only an initial size.
                    List<object> filter = new List<object>(3);

                    #region Device events
                    // Device listeners are queried first. For example, a class that implements
                    // both IDeviceEventListener and IScenarioEventListener is placed here, and
                    // when the scenario block runs it is already in the filter, so with the filter
                    // applied scenario events never reach that instance.
                    _deviceEventPlugins = PluginLoader.GetPlugIns<IDeviceEventListener>(_pluginAssemblies, filter);
                    // An empty result is stored as null, so every dispatcher only has to test for
                    // null before looping.
                    if (_deviceEventPlugins != null && _deviceEventPlugins.Count == 0) _deviceEventPlugins = null;
                    else if (_deviceEventPlugins != null) filter.AddRange(_deviceEventPlugins.ToArray());
                    #endregion

                    #region Rest interceptors
                    // REST interceptors are queried second. An instance already taken as a device
                    // listener is in the filter by this point.
                    _restInterceptorPlugins = PluginLoader.GetPlugIns<IRESTInterceptor>(_pluginAssemblies, filter);
                    if (_restInterceptorPlugins != null && _restInterceptorPlugins.Count == 0) _restInterceptorPlugins = null;
                    else if (_restInterceptorPlugins != null) filter.AddRange(_restInterceptorPlugins.ToArray());
                    #endregion

                    #region Invocation loops
                    // Invocation loop listeners come third. Their list feeds
                    // InvocationLoop.OnLoop, which calls every instance on each tick.
                    _invocationLoopPlugins = PluginLoader.GetPlugIns<IInvocationLoopListener>(_pluginAssemblies, filter);
                    if (_invocationLoopPlugins != null && _invocationLoopPlugins.Count == 0) _invocationLoopPlugins = null;
                    else if (_invocationLoopPlugins != null) filter.AddRange(_invocationLoopPlugins.ToArray());
                    #endregion

                    #region Command interceptors
                    // Command interceptors come fourth. Every one of them is called for each
                    // command, so the order only matters for which list a multi-interface plugin
                    // lands in.
                    _commandInterceptorPlugins = PluginLoader.GetPlugIns<ICommandInterceptor>(_pluginAssemblies, filter);
                    if (_commandInterceptorPlugins != null && _commandInterceptorPlugins.Count == 0) _commandInterceptorPlugins = null;
                    else if (_commandInterceptorPlugins != null) filter.AddRange(_commandInterceptorPlugins.ToArray());
                    #endregion

                    #region Datasource value events
                    // Data source value listeners come fifth. Their load order is also the order
                    // in which OnDataSourceValueSaving lets them change a value one after another.
                    _dataSourceValueEventPlugins = PluginLoader.GetPlugIns<IDataSourceValueEventListener>(_pluginAssemblies, filter);
                    if (_dataSourceValueEventPlugins != null && _dataSourceValueEventPlugins.Count == 0) _dataSourceValueEventPlugins = null;
                    else if (_dataSourceValueEventPlugins != null) filter.AddRange(_dataSourceValueEventPlugins.ToArray());
                    #endregion

                    #region Telldus events
                    // Listeners for the TelldusEvents dispatchers come sixth. That class serves
                    // four event kinds from this one list.
                    _telldusEventPlugins = PluginLoader.GetPlugIns<ITelldusEventListener>(_pluginAssemblies, filter);
                    if (_telldusEventPlugins != null && _telldusEventPlugins.Count == 0) _telldusEventPlugins = null;
                    else filter.AddRange(_telldusEventPlugins.ToArray());
                    #endregion

                    #region Monitored events
                    // Monitored-event interceptors come seventh. In the MonitoredEventInterceptor
                    // methods, list order decides which interceptor gets the first chance to
                    // intercept.
                    _monitoredEventPlugins = PluginLoader.GetPlugIns<IMonitoredEventInterceptor>(_pluginAssemblies, filter);
                    if (_monitoredEventPlugins != null && _monitoredEventPlugins.Count == 0) _monitoredEventPlugins = null;
                    else filter.AddRange(_monitoredEventPlugins.ToArray());
                    #endregion

                    #region Scenario event
                    // Scenario listeners are loaded late in the sequence, so by now the filter
                    // holds every instance placed in the seven lists above.
                    _scenarioEventPlugins = PluginLoader.GetPlugIns<IScenarioEventListener>(_pluginAssemblies, filter);
                    if (_scenarioEventPlugins != null && _scenarioEventPlugins.Count == 0) _scenarioEventPlugins = null;
                    else filter.AddRange(_scenarioEventPlugins.ToArray());
                    #endregion

                    #region Schedule mode event
                    // The region name speaks of schedule mode, but this list feeds
                    // ModeEvents.OnScheduleModeChanged, which calls OnSystemModeChanged on each
                    // plugin.
                    _systemModePlugins = PluginLoader.GetPlugIns<ISystemModeEventListener>(_pluginAssemblies, filter);
                    if (_systemModePlugins != null && _systemModePlugins.Count == 0) _systemModePlugins = null;
                    else filter.AddRange(_systemModePlugins.ToArray());
                    #endregion

                    #region Action requests
                    // This base requestor interface is loaded before the specific requestor
                    // interfaces. Because of the filter, a plugin that implements both lands only
                    // in ActionRequestorPlugins.
                    ActionRequestorPlugins = PluginLoader.GetPlugIns<D.IActionRequestorBase>(_pluginAssemblies, filter);
                    // If no base requestors are found, ActionRequestorPlugins becomes null and the
                    // filter is not extended. The specific requestor interfaces are then queried
                    // against the filter as it stood after the listener blocks.
                    if (ActionRequestorPlugins != null && ActionRequestorPlugins.Count == 0) ActionRequestorPlugins = null;
                    else filter.AddRange(ActionRequestorPlugins.ToArray());

                    // The specific requestor interfaces are loaded in the order Telldus, scenario,
                    // data source, data source value. A plugin implementing more than one of them
                    // is placed only in the first of these lists.
                    TelldusActionRequestorPlugins = PluginLoader.GetPlugIns<D.ITelldusActionRequestor>(_pluginAssemblies, filter);
                    if (TelldusActionRequestorPlugins != null && TelldusActionRequestorPlugins.Count == 0) TelldusActionRequestorPlugins = null;
                    else filter.AddRange(TelldusActionRequestorPlugins.ToArray());

                    // Scenario requestors are queried after Telldus requestors, against a filter
                    // that now also holds those.
                    ScenarioActionRequestorPlugins = PluginLoader.GetPlugIns<D.IScenarioActionRequestor>(_pluginAssemblies, filter);
                    if (ScenarioActionRequestorPlugins != null && ScenarioActionRequestorPlugins.Count == 0) ScenarioActionRequestorPlugins = null;
                    else filter.AddRange(ScenarioActionRequestorPlugins.ToArray());

                    // Data source requestors come next and are filtered against every instance
                    // placed so far.
                    DataSourceActionRequestorPlugins = PluginLoader.GetPlugIns<D.IDataSourceActionRequestor>(_pluginAssemblies, filter);
                    if (DataSourceActionRequestorPlugins != null && DataSourceActionRequestorPlugins.Count == 0) DataSourceActionRequestorPlugins = null;
                    else filter.AddRange(DataSourceActionRequestorPlugins.ToArray());

                    // Data source value requestors are the last interface queried. Whatever they
                    // add to the filter is not used again, since the filter is a local that goes
                    // out of scope when the setter returns.
                    DataSourceValueActionRequestorPlugins = PluginLoader.GetPlugIns<D.IDataSourceValueActionRequestor>(_pluginAssemblies, filter);
                    if (DataSourceValueActionRequestorPlugins != null && DataSourceValueActionRequestorPlugins.Count == 0) DataSourceValueActionRequestorPlugins = null;
                    else filter.AddRange(DataSourceValueActionRequestorPlugins.ToArray());
                    #endregion
                }
            }
        }
        #endregion

        #region Classes
        /// <summary>
        /// Scenario notifications come in three overloads that all funnel into the (id, name, data)
        /// overload, which is the only one that calls plugins. The internal overload looks the
        /// scenario up, the Scenario overload builds the data, and the primitive overload
        /// dispatches.
        /// </summary>
        public static class ScenarioEvents
        {
            /// <summary>
            /// This currently returns an empty dictionary. Plugins receive it as the data argument
            /// and should not expect any keys in it.
            /// </summary>
            private static Dictionary<string, object> GetScenarioData(Scenario scenario)
            {
                return new Dictionary<string, object>(5);
            }

            public static void OnScenarioChanged(Scenario s)
            {
                // The listener check comes before the data dictionary is built, so nothing is
                // allocated when no scenario listeners are loaded. A null scenario is ignored
                // without logging.
                if (_scenarioEventPlugins != null && s != null)
                {
                    Dictionary<string, object> data = GetScenarioData(s);

                    OnScenarioChanged(s.ID, s.Name, data);
                }
            }

            /// <summary>
            /// Public so that callers holding only an ID and a name can raise the event directly.
            /// Every plugin receives the same data dictionary instance, so a plugin that changes it
            /// passes those changes on to the plugins after it.
            /// </summary>
            public static void OnScenarioChanged(int scenarioId, string scenarioName, Dictionary<string, object> data)
            {
                if (_scenarioEventPlugins != null)
                {
                    // Plugins are called in list order, which is load order. A throwing plugin
                    // does not stop the loop.
                    for (int i = 0; i < _scenarioEventPlugins.Count; i++)
                    {
                        try
                        {
                            _scenarioEventPlugins[i].OnScenarioChanged(scenarioId, scenarioName, data);
                        }
                        catch (Exception errorDetails)
                        {
                            // Logging is wrapped a second time so that a failure while formatting
                            // the plugin's ToString or the exception text can never escape into
                            // the event source. This nested pattern repeats for every dispatcher
                            // in this file.
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _scenarioEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                // This fallback records only the logging failure. The plugin's
                                // name and its original exception are not in this entry.
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// GetScenarioById is called only when scenario listeners are loaded. A null result is
            /// dropped silently by the Scenario overload.
            /// </summary>
            internal static void OnScenarioChanged(BusinessAccess.ScenarioAccess.ScenarioEntity scenarioEntity, int id)
            {
                if (_scenarioEventPlugins != null)
                {
                    // The scenarioEntity argument is dereferenced without a null check, and this
                    // call sits outside any try, so an exception from the lookup reaches the
                    // caller instead of being logged.
                    Scenario scenario = scenarioEntity.GetScenarioById(id);

                    OnScenarioChanged(scenario);
                }
            }
        }

        /// <summary>
        /// Device notifications for enqueued actions, sent signals, saves and deletes. Each
        /// Device-taking overload builds the common data dictionary, adds keys for its own
        /// operation, and forwards to a primitive overload that loops over _deviceEventPlugins.
        /// </summary>
        public static class DeviceEvents
        {
            /// <summary>
            /// These keys are shared by every device event. DeviceCode may be null. Callers add
            /// keys for specific operations on top.
            /// </summary>
            private static Dictionary<string, object> GetDeviceData(Device d)
            {
                // ModeType is sent as its ToString text, while InSemiAutoMode stays a boxed bool.
                // The capacity of 5 is only an initial size; with the one key that a save or
                // delete adds, a dictionary holds four entries at most.
                return new Dictionary<string, object>(5)
                {
                    { "InSemiAutoMode", d.InSemiAutoMode },
                    { "ModeType", d.ModeType.ToString() },
                    { "DeviceCode", d.DeviceCode }
                };
            }

            /// <summary>
            /// A must not be null, because its Name and ID are read without a check. When Name is
            /// null, the action ID is formatted with the invariant culture, for example 3 becomes
            /// "3".
            /// </summary>
            public static void OnDeviceEventEnqueued(Device d, DeviceAction a, int? dimLvl)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    // The data is built only after both guards pass, so a null device never
                    // reaches GetDeviceData, which reads the device without a check.
                    Dictionary<string, object> data = GetDeviceData(d);
                    
                    int deviceId = d.ID;
                    string deviceNativeId = d.NativeID;
                    string deviceName = d.Name;
                    // These reads happen outside the plugin try blocks, so an exception thrown
                    // while reading the action reaches the caller rather than being logged.
                    string deviceActionName = a.Name;

                    if (deviceActionName == null)
                    {
                        deviceActionName = a.ID.ToString(
                            System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // dimLvl is passed on unchanged and stays null for actions that have no dim
                    // level.
                    OnDeviceEventEnqueued(deviceId, deviceNativeId, deviceName, deviceActionName, dimLvl, data);
                }
            }

            /// <summary>
            /// Each plugin receives the same data dictionary instance. This overload is public, so
            /// callers that already hold the primitive values can skip the Device-based overload.
            /// </summary>
            public static void OnDeviceEventEnqueued(int deviceId, string deviceNativeId, string deviceName, string deviceActionName, int? deviceActionDimLevel, Dictionary<string, object> data)
            {
                if (_deviceEventPlugins != null)
                {
                    for (int i = 0; i < _deviceEventPlugins.Count; i++)
                    {
                        try
                        {
                            _deviceEventPlugins[i].OnDeviceEventEnqueued(deviceId, deviceNativeId, deviceName, deviceActionName, deviceActionDimLevel, data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _deviceEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The _Dim, _On and _Off wrappers differ only in the signal name and dim level they
            /// pass. Each rebuilds the common data from the device, so the keys plugins see match
            /// those of the other device events.
            /// </summary>
            public static void OnDeviceSignalSent_Dim(Device d, int dimLvl)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    Dictionary<string, object> data = GetDeviceData(d);

                    // dimLvl is widened to int? here, so Dim always passes a non-null level, while
                    // On and Off pass null.
                    OnDeviceSignalSent(d.ID, d.NativeID, d.Name, "Dim", dimLvl, data);
                }
            }

            public static void OnDeviceSignalSent_On(Device d)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    Dictionary<string, object> data = GetDeviceData(d);

                    // The literal "On" is the signal name here, and "Off" in the next wrapper;
                    // neither is read by OnDeviceSignalSent.
                    OnDeviceSignalSent(d.ID, d.NativeID, d.Name, "On", null, data);
                }
            }

            public static void OnDeviceSignalSent_Off(Device d)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    Dictionary<string, object> data = GetDeviceData(d);

                    OnDeviceSignalSent(d.ID, d.NativeID, d.Name, "Off", null, data);
                }
            }

            /// <summary>
            /// The signal name and dim level are accepted but never passed on, because the plugin
            /// call takes only ID, native ID, name and data. Listeners cannot tell On, Off and Dim
            /// apart through this call.
            /// </summary>
            public static void OnDeviceSignalSent(int deviceId, string deviceNativeId, string deviceName, string deviceSignalName, int? deviceDimLevel, Dictionary<string, object> data)
            {
                if (_deviceEventPlugins != null)
                {
                    for (int i = 0; i < _deviceEventPlugins.Count; i++)
                    {
                        try
                        {
                            // Only the ID, native ID, name and data are passed to the plugin; the
                            // two remaining parameters of this method end at this call.
                            _deviceEventPlugins[i].OnDeviceSignalSent(deviceId, deviceNativeId, deviceName, data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _deviceEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The deviceId argument is passed on instead of d.ID. For a newly saved device the ID
            /// given by the caller can be the only valid one.
            /// </summary>
            public static void OnDeviceSaved(Device d, int deviceId, bool deviceIsNew, bool modifyExternalDeviceStore)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    Dictionary<string, object> data = GetDeviceData(d);
                    // ModifyExternalDeviceStore is added as a boxed bool next to the three common
                    // keys, so save listeners see four keys. Add throws if the key is already
                    // there, which with the keys GetDeviceData builds cannot happen.
                    data.Add("ModifyExternalDeviceStore", modifyExternalDeviceStore);

                    // deviceId comes from the argument, but NativeID and Name are still read from
                    // d, so they reflect the device object as the caller passed it.
                    OnDeviceSaved(deviceId, d.NativeID, d.Name, deviceIsNew, data);
                }
            }

            public static void OnDeviceSaved(int deviceId, string deviceNativeId, string deviceName, bool deviceIsNew, Dictionary<string, object> data)
            {
                // Same loop pattern as the other device dispatchers; deviceIsNew is passed through
                // unchanged so listeners can tell inserts from updates.
                if (_deviceEventPlugins != null)
                {
                    for (int i = 0; i < _deviceEventPlugins.Count; i++)
                    {
                        try
                        {
                            _deviceEventPlugins[i].OnDeviceSaved(deviceId, deviceNativeId, deviceName, deviceIsNew, data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _deviceEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }

            public static void OnDeviceDeleted(Device d, bool removeFromExternalDeviceStore)
            {
                if (_deviceEventPlugins != null && d != null)
                {
                    Dictionary<string, object> data = GetDeviceData(d);
                    // RemoveFromExternalDeviceStore plays the same role for deletes that
                    // ModifyExternalDeviceStore plays for saves, and it is likewise a boxed bool.
                    data.Add("RemoveFromExternalDeviceStore", removeFromExternalDeviceStore);

                    // Unlike OnDeviceSaved, the device's own ID is sent here, so a deleted device
                    // is reported with the ID stored on the object.
                    OnDeviceDeleted(d.ID, d.NativeID, d.Name, data);
                }
            }

            public static void OnDeviceDeleted(int deviceId, string deviceNativeId, string deviceName, Dictionary<string, object> data)
            {
                // As with the other dispatchers, every listener is called even if an earlier one
                // threw.
                if (_deviceEventPlugins != null)
                {
                    for (int i = 0; i < _deviceEventPlugins.Count; i++)
                    {
                        try
                        {
                            _deviceEventPlugins[i].OnDeviceDeleted(deviceId, deviceNativeId, deviceName, data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _deviceEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Offers native sensor, raw and device events to interceptor plugins as string-keyed
        /// dictionaries. When a plugin reports interception, its edited dictionary is written back
        /// onto the event object. The PARAM_NAME constants are the keys shared by the dictionary
        /// builders and the write-back methods, so a key renamed in one place must be renamed in
        /// both.
        /// </summary>
        public static class MonitoredEventInterceptor
        {
            #region Parameter names
            /// <summary>
            /// Only device and sensor keys are defined here. Raw events use whatever parameter
            /// names the event itself carries.
            /// </summary>
            public const string PARAM_NAME__DEVICE_TYPE_NAME = "DeviceTypeName";
            public const string PARAM_NAME__DEVICE_TYPE_ID = "DeviceTypeID";
            public const string PARAM_NAME__DEVICE_TYPE_MANUFACTURER = "DeviceTypeManufacturer";
            public const string PARAM_NAME__DEVICE_TYPE_CATEGORY = "DeviceTypeCategory";
            public const string PARAM_NAME__DEVICE_TYPE_DEVICE_TYPE_PROTOCOL = "DeviceTypeProtocol";
            public const string PARAM_NAME__DEVICE_TYPE_MODEL = "DeviceTypeModel";
            /// <summary>
            /// DimLevel and Event are added only when the event has a value for them. Because a
            /// missing DimLevel clears the value on write-back, an event without a dim level comes
            /// back without one too.
            /// </summary>
            public const string PARAM_NAME__FEATURED_DIM_LEVEL = "DimLevel";
            public const string PARAM_NAME__FEATURED_EVENT = "Event";
            /// <summary>
            /// ExistingDevice is offered to plugins but never read back, so a plugin's edits to it
            /// have no effect on the event.
            /// </summary>
            public const string PARAM_NAME__EXISTING_DEVICE = "ExistingDevice";
            public const string PARAM_NAME__OPERATION = "Operation";
            public const string PARAM_NAME__SOURCE = "Source";
            public const string PARAM_NAME__TIMESTAMP = "Timestamp";
            public const string PARAM_NAME__DEVICE_NAME = "DeviceName";
            public const string PARAM_NAME__DEVICE_ID = "DeviceId";
            public const string PARAM_NAME__DEVICE_NATIVE_ID = "DeviceNativeId";
            public const string PARAM_NAME__DEVICE_CODE = "DeviceCode";
            /// <summary>
            /// The five sensor keys are always all present in a sensor dictionary; Value and
            /// SensorID correspond to the event's Value and NativeID fields.
            /// </summary>
            public const string PARAM_NAME__SENSOR_VALUE = "Value";
            public const string PARAM_NAME__SENSOR_MODEL = "Model";
            public const string PARAM_NAME__SENSOR_PROTOCOL = "Protocol";
            public const string PARAM_NAME__SENSOR_ID = "SensorID";
            public const string PARAM_NAME__SENSOR_TYPE = "SensorType";
            #endregion

            /// <summary>
            /// Plugins are asked in load order, and the first that reports interception ends the
            /// loop and the method returns true. A fresh parameter dictionary is built for each
            /// plugin, so changes made by a plugin that did not intercept are thrown away and never
            /// reach the next one.
            /// </summary>
            public static bool OnMonitoredSensorEvent(NativeSensorEvent s)
            {
                // A null event returns false at once, the same result as "no plugin intercepted",
                // so the caller cannot tell the two apart.
                if (_monitoredEventPlugins != null && s != null)
                {
                    for (int i = 0; i < _monitoredEventPlugins.Count; i++)
                    {
                        try
                        {
                            IDictionary<string, object> paramDict = CreateParamDict(s);

                            // The plugin may add, change or remove keys in paramDict. Whatever is
                            // in it when the call returns is what the write-back reads.
                            bool intercepted = _monitoredEventPlugins[i].OnSensorEventReceived(paramDict);

                            if (intercepted)
                            {
                                // Only an intercepting plugin's edits are written back onto the
                                // event, and that happens in place on the caller's object.
                                HandleModifiedData(s, paramDict);
                                return true;
                            }
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _monitoredEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                // False means no plugin intercepted: none were loaded, the event was null, or
                // every plugin declined or threw.
                return false;
            }

            /// <summary>
            /// Events whose RawData is null are never offered to plugins. Interception works the
            /// same way as for sensor events: the first plugin to intercept wins.
            /// </summary>
            public static bool OnMonitoredRawEvent(NativeRawEvent r)
            {
                if (_monitoredEventPlugins != null && r != null && r.RawData != null)
                {
                    for (int i = 0; i < _monitoredEventPlugins.Count; i++)
                    {
                        try
                        {
                            // The dictionary is rebuilt from r.Parameters for each plugin, so
                            // every attempt starts from the event's original parameters.
                            IDictionary<string, object> paramDict = CreateParamDict(r);

                            bool intercepted = _monitoredEventPlugins[i].OnRawEventReceived(paramDict);

                            if (intercepted)
                            {
                                HandleModifiedData(r, paramDict);
                                return true;
                            }
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _monitoredEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// The device event must carry a Device, because CreateParamDict reads Device and
            /// Device.Type members without null checks.
            /// </summary>
            public static bool OnMonitoredDeviceEvent(NativeDeviceEvent d)
            {
                // Only Device is checked. A null Device.Type throws inside CreateParamDict, and
                // that is logged once for each plugin.
                if (_monitoredEventPlugins != null && d != null && d.Device != null)
                {
                    for (int i = 0; i < _monitoredEventPlugins.Count; i++)
                    {
                        try
                        {
                            IDictionary<string, object> paramDict = CreateParamDict(d);

                            bool intercepted = _monitoredEventPlugins[i].OnDeviceEventReceived(paramDict);

                            if (intercepted)
                            {
                                // The intercepting plugin's dictionary is applied to d before true
                                // is returned, so on return the caller already sees the changed
                                // event.
                                HandleModifiedData(d, paramDict);
                                return true;
                            }
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _monitoredEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                return false;
            }

            #region Help methods...
            /// <summary>
            /// This writes a plugin's edited dictionary back onto the device event. Absent keys are
            /// treated in two ways. Missing DimLevel and Source clear the existing value to null.
            /// Every other missing key leaves its field as it was. A value that does not parse
            /// throws, and the caller's catch then logs this plugin as failed and goes on to the
            /// next plugin. Fields assigned before the failing key keep their new values, so the
            /// event can be left partly changed.
            /// </summary>
            private static void HandleModifiedData(NativeDeviceEvent d, IDictionary<string, object> paramDict)
            {
                #region Dim value
                // Parsing goes through ToString, so both the boxed int that CreateParamDict put in
                // and a string from a plugin work. For example, "40" sets FeaturedDimLevel to 40,
                // while removing the key sets it to null.
                if (paramDict.ContainsKey(PARAM_NAME__FEATURED_DIM_LEVEL))
                    d.FeaturedDimLevel = int.Parse(paramDict[PARAM_NAME__FEATURED_DIM_LEVEL].ToString());
                else d.FeaturedDimLevel = null;
                #endregion

                #region Featured event
                // Enum.Parse here is case-sensitive and accepts either a member name or a numeric
                // string. A name that DeviceFeature does not define throws.
                if (paramDict.ContainsKey(PARAM_NAME__FEATURED_EVENT))
                    d.FeaturedEvent = (DeviceFeature)Enum.Parse(typeof(DeviceFeature), paramDict[PARAM_NAME__FEATURED_EVENT].ToString());
                #endregion

                #region Event type
                // Operation was added as the enum value itself, so if the plugin leaves it alone,
                // its ToString gives the member name and Enum.Parse returns the same value.
                if (paramDict.ContainsKey(PARAM_NAME__OPERATION))
                    d.Operation = (EntityOperationType)Enum.Parse(typeof(EntityOperationType), paramDict[PARAM_NAME__OPERATION].ToString());
                #endregion

                #region Source
                if (paramDict.ContainsKey(PARAM_NAME__SOURCE))
                    d.Source = paramDict[PARAM_NAME__SOURCE].ToString();
                else d.Source = null;
                #endregion

                #region Timestamp
                // DateTime.Parse uses the current culture. Because the text carries an offset, the
                // result is converted to the machine's local time with Kind set to Local, whatever
                // the Kind of the original Timestamp.
                if (paramDict.ContainsKey(PARAM_NAME__TIMESTAMP))
                    d.Timestamp = DateTime.Parse(paramDict[PARAM_NAME__TIMESTAMP].ToString());
                #endregion

                #region Device type id
                if (paramDict.ContainsKey(PARAM_NAME__DEVICE_TYPE_ID))
                {
                    // For example, if a plugin leaves DeviceTypeID at the current type's ID, say
                    // 7, nothing is looked up. If it changes the ID to 9, Device.Type is replaced
                    // by whatever GetDeviceTypeById returns for 9.
                    int id = int.Parse(paramDict[PARAM_NAME__DEVICE_TYPE_ID].ToString());

                    // The device type is looked up again only when the ID actually changes. Edits
                    // a plugin makes to the other DeviceType* keys are never read back, so this ID
                    // is the only way to change the type.
                    if (id != d.Device.Type.ID)
                    {
                        d.Device.Type = WelreRel.Server.BusinessAccess.BusinessInstances.DeviceType.GetDeviceTypeById(id);
                    }
                }
                #endregion

                #region Device name
                // The name is written onto d.Device. If a later Device code step replaces
                // d.Device, this new name stays on the object that was replaced.
                if (paramDict.ContainsKey(PARAM_NAME__DEVICE_NAME))
                    d.Device.Name = paramDict[PARAM_NAME__DEVICE_NAME].ToString();
                #endregion

                #region Device code
                if (paramDict.ContainsKey(PARAM_NAME__DEVICE_CODE))
                {
                    // When the event device has no code, the Equals test is false and a lookup is
                    // always made. This step runs before DeviceId and DeviceNativeId, so if the
                    // event is handed on, those two values are then written onto the object
                    // GetDevices returned, not onto the event's original device.
                    string code = paramDict[PARAM_NAME__DEVICE_CODE].ToString();
                    // An event handed on to another code becomes the event of the stored device
                    // with that code, which is how the server finds the device it concerns.
                    Device handedOnTo = code.Equals(d.Device.DeviceCode) ? null : WelreRel.Server.BusinessAccess.BusinessInstances.Device.GetDevices().FirstOrDefault(dev => code.Equals(dev.DeviceCode));
                    // If no stored device has the new code, the code is set on the event's own
                    // device object instead, and no other device changes.
                    if (handedOnTo != null) d.Device = handedOnTo;
                    else d.Device.DeviceCode = code;
                }
                #endregion

                #region Device id
                // A DeviceId the plugin left alone is the boxed int from CreateParamDict; its
                // ToString parses back to the same number.
                if (paramDict.ContainsKey(PARAM_NAME__DEVICE_ID))
                    d.Device.ID = int.Parse(paramDict[PARAM_NAME__DEVICE_ID].ToString());
                #endregion

                #region Device native id
                if (paramDict.ContainsKey(PARAM_NAME__DEVICE_NATIVE_ID))
                    d.Device.NativeID = paramDict[PARAM_NAME__DEVICE_NATIVE_ID].ToString();
                #endregion
            }

            /// <summary>
            /// Sensor events are written back strictly: every key that is missing resets its field
            /// to an empty string, or to SensorType.Unknown for the type, so a plugin that
            /// intercepts must return every key it wants to keep.
            /// </summary>
            private static void HandleModifiedData(NativeSensorEvent d, IDictionary<string, object> paramDict)
            {
                #region Value
                // Value, protocol, model and native ID are stored as ToString text whatever type
                // the plugin put in, so a number placed under Value becomes its string form.
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_VALUE))
                    d.Value = paramDict[PARAM_NAME__SENSOR_VALUE].ToString();
                else d.Value = string.Empty;
                #endregion

                #region Protocol
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_PROTOCOL))
                    d.Protocol = paramDict[PARAM_NAME__SENSOR_PROTOCOL].ToString();
                else d.Protocol = string.Empty;
                #endregion

                #region Model
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_MODEL))
                    d.Model = paramDict[PARAM_NAME__SENSOR_MODEL].ToString();
                else d.Model = string.Empty;
                #endregion

                #region Model
                // This block repeats the Model assignment above and gives the same result.
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_MODEL))
                    d.Model = paramDict[PARAM_NAME__SENSOR_MODEL].ToString();
                else d.Model = string.Empty;
                #endregion
                
                #region Id
                // SensorID maps back to NativeID, mirroring how CreateParamDict filled it.
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_ID))
                    d.NativeID = paramDict[PARAM_NAME__SENSOR_ID].ToString();
                else d.NativeID = string.Empty;
                #endregion

                #region DataType
                // Type was offered as its member name, so an untouched value parses back to the
                // same SensorType. A name that SensorType does not define throws, and the earlier
                // fields stay rewritten.
                if (paramDict.ContainsKey(PARAM_NAME__SENSOR_TYPE))
                    d.Type = (SensorType)Enum.Parse(typeof(SensorType), paramDict[PARAM_NAME__SENSOR_TYPE].ToString());
                else d.Type = SensorType.Unknown;
                #endregion
            }

            /// <summary>
            /// The raw event's parameters are replaced entirely by the plugin's dictionary. Keys
            /// the plugin removed are gone, and every value is turned into a string with ToString,
            /// with null kept as null.
            /// </summary>
            private static void HandleModifiedData(NativeRawEvent d, IEnumerable<KeyValuePair<string, object>> paramDict)
            {
                // Clear runs before the loop, so if a value's ToString throws partway through, the
                // event is left with only the parameters added up to that point.
                d.Parameters.Clear();

                foreach (KeyValuePair<string, object> kvp in paramDict)
                {
                    // Each pair becomes a new EntityParameter, and the parameters come out in the
                    // dictionary's enumeration order rather than the event's original order.
                    d.Parameters.Add(new EntityParameter() 
                    { 
                        Name = kvp.Key, 
                        Value = kvp.Value == null ? null : kvp.Value.ToString()
                    });
                }
            }

            /// <summary>
            /// The keys in this dictionary are the contract for device-event plugins. Value types
            /// differ between keys: Operation and DeviceId are added as the raw enum and int, not
            /// as strings, and the handler parses them back through ToString.
            /// </summary>
            private static IDictionary<string, object> CreateParamDict(NativeDeviceEvent d)
            {
                // Keys are added with Add in a fixed sequence. Each key appears at most once, so
                // none of these Add calls can collide.
                Dictionary<string, object> paramDict = new Dictionary<string, object>();

                #region Dim level
                // Adding the nullable boxes its value, so the dictionary holds a boxed int rather
                // than an int?.
                if (d.FeaturedDimLevel.HasValue) paramDict.Add(PARAM_NAME__FEATURED_DIM_LEVEL, d.FeaturedDimLevel);
                #endregion

                #region Featured event
                // The feature is offered as its member name text, which the Enum.Parse in the
                // write-back accepts.
                if (d.FeaturedEvent.HasValue) paramDict.Add(PARAM_NAME__FEATURED_EVENT, d.FeaturedEvent.Value.ToString());
                #endregion

                paramDict.Add(PARAM_NAME__EXISTING_DEVICE, d.ExistingDevice);

                #region Operation
                paramDict.Add(PARAM_NAME__OPERATION, d.Operation);
                #endregion

                #region Source
                // Source is always added, even when null. A plugin that wants the write-back to
                // set Source to null must remove the key.
                paramDict.Add(PARAM_NAME__SOURCE, d.Source);
                #endregion

                #region Timestamp
                // The format keeps a ten-thousandth of a second and the UTC offset, so that
                // HandleModifiedData can parse the value back. The custom pattern still takes its
                // separators from the current culture, so the text and the later parse must run
                // under compatible cultures.
                paramDict.Add(PARAM_NAME__TIMESTAMP, d.Timestamp.ToString(@"yyyy-MM-dd HH:mm:ss.ffffzzz"));
                #endregion

                #region Device details
                paramDict.Add(PARAM_NAME__DEVICE_NAME, d.Device.Name);
                paramDict.Add(PARAM_NAME__DEVICE_CODE, d.Device.DeviceCode);
                // DeviceId goes in as a boxed int, while name, code and native ID are strings that
                // may be null.
                paramDict.Add(PARAM_NAME__DEVICE_ID, d.Device.ID);
                paramDict.Add(PARAM_NAME__DEVICE_NATIVE_ID, d.Device.NativeID);
                #endregion

                #region Device type
                // Category, model, name and manufacturer are added as they come from Device.Type,
                // the ID as a boxed int, and only Protocol is turned into text here.
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_CATEGORY, d.Device.Type.Category);
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_MODEL, d.Device.Type.Model);
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_NAME, d.Device.Type.Name);
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_MANUFACTURER, d.Device.Type.Manufacturer);
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_ID, d.Device.Type.ID);
                paramDict.Add(PARAM_NAME__DEVICE_TYPE_DEVICE_TYPE_PROTOCOL, d.Device.Type.Protocol.ToString());
                #endregion

                return paramDict;
            }

            /// <summary>
            /// Duplicate parameter names make Add throw. The calling loop treats that as this
            /// plugin failing and tries the same thing for the next plugin.
            /// </summary>
            private static IDictionary<string, object> CreateParamDict(NativeRawEvent r)
            {
                Dictionary<string, object> paramDict = new Dictionary<string, object>();

                // Values are kept as the stored strings, null included, so a raw plugin always
                // sees string or null values unless it puts in something else itself.
                foreach (EntityParameter param in r.Parameters)
                {
                    paramDict.Add(param.Name, param.Value);
                }

                return paramDict;
            }

            /// <summary>
            /// Every sensor key is always present. This matches the strict write-back, which treats
            /// a missing key as a deliberate reset.
            /// </summary>
            private static IDictionary<string, object> CreateParamDict(NativeSensorEvent s)
            {
                Dictionary<string, object> paramDict = new Dictionary<string, object>()
                { 
                    #region Value
                    { PARAM_NAME__SENSOR_VALUE, s.Value },
                    #endregion

                    #region Protocol
                    { PARAM_NAME__SENSOR_PROTOCOL, s.Protocol },
                    #endregion

                    #region Model
                    { PARAM_NAME__SENSOR_MODEL, s.Model },
                    #endregion
               
                    #region Id
                    { PARAM_NAME__SENSOR_ID, s.NativeID },
                    #endregion
               
                    #region Type
                    { PARAM_NAME__SENSOR_TYPE, s.Type.ToString() }
                    #endregion
                };

                return paramDict;
            }
            #endregion
        }

        /// <summary>
        /// Passes a schedule mode change to mode listeners as IDs, names and abbreviations of the
        /// new and the previous mode, after looking both up through the given ScheduleModeEntity.
        /// </summary>
        public static class ModeEvents
        {
            /// <summary>
            /// The new mode is looked up without a null check and its members are read inside the
            /// plugin loop. If the lookup returns null, the NullReferenceException is caught and
            /// logged once for each plugin. The previous mode is optional, and each of its fields
            /// becomes null when there is none.
            /// </summary>
            public static void OnScheduleModeChanged(BusinessAccess.ModeAccess.ScheduleModeEntity scheduleModeAccess, int newScheduleModeId, int? previousScheduleModeId)
            {
                if (_systemModePlugins != null)
                {
                    // Both lookups run once, before the loop and outside any try, so an exception
                    // thrown by a lookup reaches the caller rather than being logged.
                    ScheduleMode newScheduleMode = scheduleModeAccess.GetScheduleModeById(newScheduleModeId);
                    // The previous mode is looked up only when an ID was given; otherwise it stays
                    // null.
                    ScheduleMode previousScheduleMode = previousScheduleModeId.HasValue ? scheduleModeAccess.GetScheduleModeById(previousScheduleModeId.Value) : null;

                    for (int i = 0; i < _systemModePlugins.Count; i++)
                    {
                        try
                        {
                            // The ?. reads make the previous mode's ID an int? and its name and
                            // abbreviation null when there is no previous mode.
                            _systemModePlugins[i].OnSystemModeChanged(
                                newScheduleMode.ID,
                                newScheduleMode.Name,
                                newScheduleMode.Abbreviation,
                                previousScheduleMode?.ID,
                                previousScheduleMode?.Name,
                                previousScheduleMode?.Abbreviation);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _systemModePlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the callbacks to _telldusEventPlugins. For device and sensor events, numeric
        /// method and data-type codes are turned into names through TelldusEntityMapper once per
        /// event, before the plugin loop.
        /// </summary>
        public static class TelldusEvents
        {
            #region Device event
            public static void OnDeviceEvent(int deviceId, int method, string data)
            {
                // A null data string drops the event before any mapping, and nothing is logged.
                if (_telldusEventPlugins != null && data != null)
                {
                    // Method codes that do not map to a feature are passed on as the literal
                    // "NoMethodMatch" rather than being dropped.
                    Common.Entities.DeviceFeature? feature = TelldusEntityMapper.GetFeatureByMethod(method);

                    // For a mapped method, ToString on the nullable gives the DeviceFeature member
                    // name. An unmapped code gives "NoMethodMatch", so every listener receives a
                    // non-null feature string.
                    string strFeature = !feature.HasValue ?
                        "NoMethodMatch" : feature.ToString();

                    for (int i = 0; i < _telldusEventPlugins.Count; i++)
                    {
                        try
                        {
                            _telldusEventPlugins[i].OnDeviceEventReceived(deviceId, strFeature, data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _telldusEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
            #endregion

            #region Device change event
            /// <summary>
            /// Change events are passed on with their raw numeric codes and no mapping. Since no
            /// argument can be null, they are sent whenever listeners are loaded.
            /// </summary>
            public static void OnDeviceChangeEvent(int deviceId, int changeEvent, int changeType)
            {
                if (_telldusEventPlugins != null)
                {
                    for (int i = 0; i < _telldusEventPlugins.Count; i++)
                    {
                        try
                        {
                            _telldusEventPlugins[i].OnDeviceChangeEventReceived(deviceId, changeEvent, changeType);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _telldusEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
            #endregion

            #region Raw event
            /// <summary>
            /// Raw event text is passed on as received; only a null string is dropped.
            /// </summary>
            public static void OnRawEvent(string data)
            {
                if (_telldusEventPlugins != null && data != null)
                {
                    for (int i = 0; i < _telldusEventPlugins.Count; i++)
                    {
                        try
                        {
                            _telldusEventPlugins[i].OnRawEventReceived(data);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _telldusEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
            #endregion

            #region Sensor event
            /// <summary>
            /// Events with a null value, protocol or model are never dispatched. An unmapped data
            /// type is sent as "NoTypeMatch". The timestamp is converted once, outside the plugin
            /// loop.
            /// </summary>
            public static void OnSensorEvent(string protocol, string model, int id, int dataType, string val, int timestamp)
            {
                if (_telldusEventPlugins != null && val != null && protocol != null && model != null)
                {
                    // The mapping runs only after all four guards pass. An unmapped code gives
                    // "NoTypeMatch", while a mapped one gives the SensorType member name.
                    Common.Entities.Monitoring.SensorType? type = TelldusEntityMapper.GetSensorTypeByDataType(dataType);

                    string strType = !type.HasValue ?
                        "NoTypeMatch" : type.ToString();

                    // ts is computed once from the integer timestamp and is the same value for
                    // every plugin.
                    DateTime ts = TelldusEntityMapper.ToDate(timestamp);

                    for (int i = 0; i < _telldusEventPlugins.Count; i++)
                    {
                        try
                        {
                            _telldusEventPlugins[i].OnSensorEventReceived(protocol, model, id, strType, val, ts);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _telldusEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Lets data source value listeners change a value before it is saved and informs them
        /// after it is saved. Both calls pass the data source's name to plugins in
        /// customParameters.
        /// </summary>
        public static class DataSourceValueEvents
        {
            /// <summary>
            /// Key under which the data source's name is sent in customParameters.
            /// </summary>
            private const string DataSourceName = "DataSourceName";

            /// <summary>
            /// Plugins run in load order, and each one sees the value as changed by the plugins
            /// before it, because an intercepting plugin's out values are written straight onto
            /// dsv. If the data source is not found, customParameters stays null rather than empty.
            /// </summary>
            public static void OnDataSourceValueSaving(DataSourceValue dsv)
            {
                if (_dataSourceValueEventPlugins != null && dsv != null)
                {
                    List<object> customParameters = null;

                    // The data source is looked up once, before the loop. If a plugin then changes
                    // DataSourceID, later plugins still receive the original data source's name.
                    DataSource ds = BusinessAccess.DataCollection.BusinessInstances.DataSource.GetDataSourceById(dsv.DataSourceID, false);

                    if (ds != null)
                    {
                        // The list holds one KeyValuePair object with settable Key and Value,
                        // typed as object, rather than a dictionary.
                        customParameters = new List<object>()
                        {
                            new KeyValuePair()
                            {
                                Key = DataSourceName,
                                Value = ds.Name
                            }
                        };
                    }

                    for (int i = 0; i < _dataSourceValueEventPlugins.Count; i++)
                    {
                        try
                        {
                            // Uninitialized out locals are fine here, because the plugin call must
                            // assign every out parameter before it returns.
                            int outDataSourceID;
                            string outValue;
                            DateTime outTimestamp;
                            DateTime outLocalTimestamp;
                            DateTime outExpires;
                            bool outIsFailureValue;

                            bool intercepted = _dataSourceValueEventPlugins[i].OnDataSourceValueSaving(
                                dsv.DataSourceID, 
                                dsv.Value, 
                                dsv.Timestamp, 
                                dsv.LocalTimestamp,
                                dsv.Expires,
                                dsv.IsFailureValue,
                                customParameters,
                                out outDataSourceID,
                                out outValue,
                                out outTimestamp,
                                out outLocalTimestamp,
                                out outExpires,
                                out outIsFailureValue);

                            // When a plugin returns false its out values are ignored and dsv keeps
                            // what earlier plugins set. For example, if the first plugin
                            // intercepts and sets Value to "21.5" and the second declines, the
                            // saved value is "21.5".
                            if (intercepted)
                            {
                                // All six fields are overwritten together, so an intercepting
                                // plugin must return every field, including the ones it does not
                                // mean to change.
                                dsv.DataSourceID = outDataSourceID;
                                dsv.Expires = outExpires;
                                dsv.IsFailureValue = outIsFailureValue;
                                dsv.LocalTimestamp = outLocalTimestamp;
                                dsv.Timestamp = outTimestamp;
                                dsv.Value = outValue;
                            }
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _dataSourceValueEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Same lookup and customParameters as the saving event, but plugins cannot change
            /// anything here; each one sees the value exactly as it was saved.
            /// </summary>
            public static void OnDataSourceValueSaved(DataSourceValue dsv)
            {
                if (_dataSourceValueEventPlugins != null && dsv != null)
                {
                    List<object> customParameters = null;

                    // The data source is looked up again rather than taken from the saving call,
                    // because the two events are raised through separate calls.
                    DataSource ds = BusinessAccess.DataCollection.BusinessInstances.DataSource.GetDataSourceById(dsv.DataSourceID, false);

                    if (ds != null)
                    {
                        customParameters = new List<object>()
                        {
                            new KeyValuePair()
                            {
                                Key = DataSourceName,
                                Value = ds.Name
                            }
                        };
                    }

                    for (int i = 0; i < _dataSourceValueEventPlugins.Count; i++)
                    {
                        try
                        {
                            _dataSourceValueEventPlugins[i].OnDataSourceValueSaved(
                                dsv.DataSourceID, 
                                dsv.Value, 
                                dsv.Timestamp, 
                                dsv.LocalTimestamp,
                                dsv.Expires,
                                dsv.IsFailureValue,
                                customParameters);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _dataSourceValueEventPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks every command interceptor about a device action before it is performed, and reports
        /// through the out flag whether any of them intercepted it.
        /// </summary>
        public static class CommandInterceptor
        {
            /// <summary>
            /// Unlike the REST interceptors, every command interceptor runs. Intercepted becomes
            /// true if any plugin sets it and can never be reset to false by a later one. Device
            /// and deviceAction are read without null checks, so a null throws inside the try and
            /// is logged as a failure of each plugin.
            /// </summary>
            public static void InterceptPerformAction(Device device, DeviceAction deviceAction, int? dimLevel, string eventSource, out bool intercepted)
            {
                // Set before the null check, so the out parameter is false when no command
                // interceptors are loaded.
                intercepted = false;

                if (_commandInterceptorPlugins != null)
                {
                    for (int i = 0; i < _commandInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            bool inter;

                            _commandInterceptorPlugins[i].OnCommand(
                                device.ID, 
                                device.Name,
                                deviceAction.ID, 
                                deviceAction.Name, 
                                dimLevel, 
                                eventSource, 
                                out inter);

                            // For example, with three plugins answering false, true, false,
                            // intercepted ends true. A plugin that throws contributes nothing to
                            // the result.
                            if (inter) intercepted = true;
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _commandInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands REST reads and commands to interceptor plugins and falls back to the server's own
        /// value when none answers. The list and RESTCommand methods exchange entities as bytes
        /// through EntitySerializer, and the string methods pass their arguments straight through.
        /// </summary>
        public static class RESTInterceptor
        {
            /// <summary>
            /// Only the first REST interceptor that returns without throwing decides the result:
            /// the loop returns on its first success, so later interceptors run only if earlier
            /// ones threw. The list is serialized to bytes and deserialized back, so what comes
            /// back is a new list, not the instance passed in.
            /// </summary>
            public static List<RESTDevice> InterceptGetDevices(List<RESTDevice> collectedByServer)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Serialization happens inside the try, so a failure to serialize
                            // collectedByServer, or to deserialize a plugin's answer, is logged as
                            // that plugin's failure and the next plugin gets a freshly serialized
                            // list.
                            return WelreRel.Common.Serialization.EntitySerializer.FromByteArray<List<RESTDevice>>(
                                _restInterceptorPlugins[i].InterceptGetDevices(
                                    WelreRel.Common.Serialization.EntitySerializer.ToByteArray(collectedByServer)));
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                // Reached when no interceptors are loaded or every one threw; the server's own
                // list is passed through unchanged.
                return collectedByServer;
            }

            /// <summary>
            /// Same first-success rule and byte round trip as InterceptGetDevices, for data source
            /// lists.
            /// </summary>
            public static List<RESTDataSource> InterceptGetDataSources(List<RESTDataSource> collectedByServer)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            return WelreRel.Common.Serialization.EntitySerializer.FromByteArray<List<RESTDataSource>>(
                                _restInterceptorPlugins[i].InterceptGetDataSources(
                                    WelreRel.Common.Serialization.EntitySerializer.ToByteArray(collectedByServer)));
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                return collectedByServer;
            }

            /// <summary>
            /// Same pattern for data source groups; if every interceptor throws, the server's list
            /// is returned as it came in.
            /// </summary>
            public static List<RESTDataSourceGroup> InterceptGetDataSourceGroups(List<RESTDataSourceGroup> collectedByServer)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            return WelreRel.Common.Serialization.EntitySerializer.FromByteArray<List<RESTDataSourceGroup>>(
                                _restInterceptorPlugins[i].InterceptGetDataSourceGroups(
                                    WelreRel.Common.Serialization.EntitySerializer.ToByteArray(collectedByServer)));
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                return collectedByServer;
            }

            /// <summary>
            /// Same pattern for device groups; the plugin's byte answer must deserialize to a List
            /// of RESTDeviceGroup, or the next plugin is tried.
            /// </summary>
            public static List<RESTDeviceGroup> InterceptGetDeviceGroups(List<RESTDeviceGroup> collectedByServer)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            return WelreRel.Common.Serialization.EntitySerializer.FromByteArray<List<RESTDeviceGroup>>(
                                _restInterceptorPlugins[i].InterceptGetDeviceGroups(
                                    WelreRel.Common.Serialization.EntitySerializer.ToByteArray(collectedByServer)));
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                return collectedByServer;
            }

            /// <summary>
            /// As with the list interceptors, the first interceptor that does not throw wins and
            /// its intercepted flag is passed straight out. A throwing interceptor's out value is
            /// discarded, and the next one is tried.
            /// </summary>
            public static RESTCommand InterceptAddCommand(RESTCommand item, out bool intercepted)
            {
                // When no REST interceptors are loaded, control goes straight to the fallback,
                // which sets intercepted to false and returns the same item instance.
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // The command is serialized, handed to the plugin with the intercepted
                            // flag as an out argument, and the plugin's bytes are deserialized
                            // into a new RESTCommand instance.
                            return WelreRel.Common.Serialization.EntitySerializer.FromByteArray<RESTCommand>(
                                _restInterceptorPlugins[i].InterceptAddCommand(
                                    WelreRel.Common.Serialization.EntitySerializer.ToByteArray(item),
                                    out intercepted));
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                // The out parameter must be set on every path that leaves without a plugin answer;
                // false here means the caller carries on with the original command.
                intercepted = false;
                
                return item;
            }

            /// <summary>
            /// The first interceptor that does not throw answers for all of them, both with the
            /// returned string and with the intercepted flag. The remaining single-device, group
            /// and command interceptors below follow the same rule.
            /// </summary>
            public static string InterceptTurnDeviceOnByDeviceId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // id is passed on as the string received; any parsing is left to the
                            // plugin.
                            return _restInterceptorPlugins[i].InterceptTurnDeviceOnByDeviceId(
                                    id,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                // Fixed text returned when no interceptor answered; callers should rely on
                // intercepted being false rather than on this string.
                return "No interception";
            }

            public static string InterceptTurnDeviceOffByDeviceId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Same first-success rule as the Turn On method; the out flag the
                            // plugin sets is passed straight to the caller.
                            return _restInterceptorPlugins[i].InterceptTurnDeviceOffByDeviceId(
                                id,
                                out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptDimDeviceByDeviceId(string id, string level, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // level, like id, is passed on as text without validation.
                            return _restInterceptorPlugins[i].InterceptDimDeviceByDeviceId(
                                    id,
                                    level,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptSynchronizeDeviceByDeviceId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Same pattern for synchronising a single device.
                            return _restInterceptorPlugins[i].InterceptSynchronizeDeviceByDeviceId(
                                    id,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptTurnDeviceGroupOnByDeviceGroupId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Group methods take a group ID string and follow the same
                            // first-success rule as the device methods.
                            return _restInterceptorPlugins[i].InterceptTurnDeviceGroupOnByDeviceGroupId(
                                    id,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptTurnDeviceGroupOffByDeviceGroupId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Same pattern for turning a device group off.
                            return _restInterceptorPlugins[i].InterceptTurnDeviceGroupOffByDeviceGroupId(
                                    id,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptDimDeviceGroupByDeviceGroupId(string id, string level, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // level is passed on as text, exactly as in the single-device dim
                            // method.
                            return _restInterceptorPlugins[i].InterceptDimDeviceGroupByDeviceGroupId(
                                    id,
                                    level,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            public static string InterceptSynchronizeDeviceGroupByDeviceGroupId(string id, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            // Same pattern for synchronising a device group.
                            return _restInterceptorPlugins[i].InterceptSynchronizeDeviceGroupByDeviceGroupId(
                                    id,
                                    out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }

            /// <summary>
            /// Shares its name with the RESTCommand overload but works on plain strings. No
            /// serialization takes place, and the fallback is the fixed text rather than the input.
            /// </summary>
            public static string InterceptAddCommand(string operation, string target, string param1, string param2, string param3, out bool intercepted)
            {
                if (_restInterceptorPlugins != null)
                {
                    for (int i = 0; i < _restInterceptorPlugins.Count; i++)
                    {
                        try
                        {
                            return _restInterceptorPlugins[i].InterceptAddCommand(
                                operation,
                                target,
                                param1,
                                param2,
                                param3,
                                out intercepted);
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _restInterceptorPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }

                intercepted = false;

                return "No interception";
            }
        }

        /// <summary>
        /// Gives loop listeners a call on every tick of the server's invocation loop.
        /// </summary>
        public static class InvocationLoop
        {
            /// <summary>
            /// This runs every loop plugin on the calling thread, one after another, so a slow
            /// plugin delays the rest of the loop.
            /// </summary>
            public static void OnLoop()
            {
                // When no loop listeners are loaded, each tick costs only this null test.
                if (_invocationLoopPlugins != null)
                {
                    for (int i = 0; i < _invocationLoopPlugins.Count; i++)
                    {
                        try
                        {
                            _invocationLoopPlugins[i].OnLoop();
                        }
                        catch (Exception errorDetails)
                        {
                            try
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}", _invocationLoopPlugins[i], LogHelper.BuildExceptionString(errorDetails)));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
