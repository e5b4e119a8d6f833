using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using WelreRel.Common;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.RESTSimplified;
using WelreRel.Common.Helpers;
using WelreRel.Common.Server;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.Engines;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.CentralHubServices;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;
using DeviceEventEntity = WelreRel.Server.BusinessAccess.Invocation.EventQueueAccess.DeviceEventEntity;

namespace WelreRel.Server.RESTServices
{
    /// <summary>
    /// The REST service. Every operation goes through the business layer under the global padlock,
    /// and PluginHost.RESTInterceptor lets the REST interceptor plugins amend a list or carry out a
    /// command themselves. A caller over HTTP must send the REST user's Basic credentials;
    /// in-process callers (the loopback collector, and relays of the central hub, which checks the
    /// credentials itself) have no HTTP request and are served.
    /// </summary>
    public sealed class RESTData : ServiceShell, IRESTService
    {
        private delegate string CommandInterceptor(out bool intercepted);

        static RESTData()
        {
            // Loopback REST data sources are served in-process, and requests relayed by the
            // central hub reach the same service.
            var service = new RESTData();
            AbstractCollector.CollectorOverriders.Add(new RESTCollectorOverrider(service));
            CentralHubCallback.Service = service;
        }

        #region Devices

        /// <summary>
        /// All devices, or those of one group when groupId is given (-1: the devices without a group).
        /// </summary>
        public List<RESTDevice> GetDevices(string groupId)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => PluginHost.RESTInterceptor.InterceptGetDevices(Locked(method, () =>
                BusinessInstances.Device.GetDevices().Select(ToRESTDevice).ToList())).Where(d => string.IsNullOrEmpty(groupId) || d.GroupID == int.Parse(groupId)).ToList(), groupId);
        }

        public List<RESTDevice> GetDeviceById(string id)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => ListOf(BusinessInstances.Device.GetDeviceById(int.Parse(id)), ToRESTDevice)), id);
        }

        public string TurnDeviceOnByDeviceId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptTurnDeviceOnByDeviceId(id, out i), Constants.COMMAND_OPERATION__PERFORM_ACTION, id, IdConstants.DeviceActionTurnOnId.ToString(CultureInfo.InvariantCulture), null, null);
        }

        public string TurnDeviceOffByDeviceId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptTurnDeviceOffByDeviceId(id, out i), Constants.COMMAND_OPERATION__PERFORM_ACTION, id, IdConstants.DeviceActionTurnOffId.ToString(CultureInfo.InvariantCulture), null, null);
        }

        /// <summary>
        /// level is the dim level in percent, sent with the turn on action.
        /// </summary>
        public string DimDeviceByDeviceId(string id, string level)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptDimDeviceByDeviceId(id, level, out i), Constants.COMMAND_OPERATION__PERFORM_ACTION, id, IdConstants.DeviceActionTurnOnId.ToString(CultureInfo.InvariantCulture), level, null);
        }

        public string SynchronizeDeviceByDeviceId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptSynchronizeDeviceByDeviceId(id, out i), Constants.COMMAND_OPERATION__SYNCH_DEVICE, id, null, null, null);
        }

        public string CancelDeviceSemiAutoByDeviceId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), null, Constants.COMMAND_OPERATION__CANCEL_SEMI_AUTO, id, null, null, null);
        }

        #endregion

        #region Device groups

        /// <summary>
        /// includeDevices is taken for the URL's sake: a RESTDeviceGroup holds no devices, a client
        /// reads them with devices?groupid=.
        /// </summary>
        public List<RESTDeviceGroup> GetDeviceGroups(string includeDevices)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => PluginHost.RESTInterceptor.InterceptGetDeviceGroups(Locked(method, () =>
                BusinessInstances.DeviceGroup.GetDeviceGroups().Select(g => g.ToRESTEntity()).ToList())), includeDevices);
        }

        public List<RESTDeviceGroup> GetDeviceGroupById(string id, string includeDevices)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => ListOf(BusinessInstances.DeviceGroup.GetDeviceGroupById(int.Parse(id)), g => g.ToRESTEntity())), id, includeDevices);
        }

        public string TurnDeviceGroupOnByDeviceGroupId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptTurnDeviceGroupOnByDeviceGroupId(id, out i), Constants.COMMAND_OPERATION__PERFORM_GROUP_ACTION, id, IdConstants.DeviceActionTurnOnId.ToString(CultureInfo.InvariantCulture), null, null);
        }

        public string TurnDeviceGroupOffByDeviceGroupId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptTurnDeviceGroupOffByDeviceGroupId(id, out i), Constants.COMMAND_OPERATION__PERFORM_GROUP_ACTION, id, IdConstants.DeviceActionTurnOffId.ToString(CultureInfo.InvariantCulture), null, null);
        }

        public string DimDeviceGroupByDeviceGroupId(string id, string level)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptDimDeviceGroupByDeviceGroupId(id, level, out i), Constants.COMMAND_OPERATION__PERFORM_GROUP_ACTION, id, IdConstants.DeviceActionTurnOnId.ToString(CultureInfo.InvariantCulture), level, null);
        }

        public string SynchronizeDeviceGroupByDeviceGroupId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptSynchronizeDeviceGroupByDeviceGroupId(id, out i), Constants.COMMAND_OPERATION__SYNCH_DEVICE_GROUP, id, null, null, null);
        }

        public string CancelDeviceGroupSemiAutoByDeviceGroupId(string id)
        {
            return Command(MethodBase.GetCurrentMethod(), null, Constants.COMMAND_OPERATION__CANCEL_GROUP_SEMI_AUTO, id, null, null, null);
        }

        #endregion

        #region Data sources

        public List<RESTDataSource> GetDataSources()
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => PluginHost.RESTInterceptor.InterceptGetDataSources(Locked(method, () =>
                DataCollection.BusinessInstances.DataSource.GetDataSources(true).Select(d => d.ToRESTEntity()).ToList())));
        }

        public List<RESTDataSource> GetDataSourceById(string id)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => ListOf(DataCollection.BusinessInstances.DataSource.GetDataSourceById(int.Parse(id), true), d => d.ToRESTEntity())), id);
        }

        /// <summary>
        /// Stores value as a value of the data source, collected now; it expires after the data
        /// source's expiration limit. ReturnValue is the id of the stored value.
        /// </summary>
        public RESTOperationResult AddDataSourceValue(string id, string value)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () =>
            {
                var dataSource = DataCollection.BusinessInstances.DataSource.GetDataSourceById(int.Parse(id), false);
                if (dataSource == null)
                    return new RESTOperationResult { Successfull = false, Info = string.Format("Data source {0} does not exist.", id) };

                var now = DateTime.Now;
                var valueId = DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = dataSource.ID, Value = value, RawValue = value, Timestamp = now, LocalTimestamp = now,
                    Expires = dataSource.ExpirationLimit.RepresentsMaxValue() ? DateTime.MaxValue : now.Add(dataSource.ExpirationLimit) }, SourceType.REST);
                return new RESTOperationResult { Successfull = true, ReturnValue = valueId.ToString(CultureInfo.InvariantCulture) };
            }), id, value);
        }

        /// <summary>
        /// includeDataSources is taken for the URL's sake: a RESTDataSourceGroup holds no data
        /// sources, a RESTDataSource names its group.
        /// </summary>
        public List<RESTDataSourceGroup> GetDataSourceGroups(string includeDataSources)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => PluginHost.RESTInterceptor.InterceptGetDataSourceGroups(Locked(method, () =>
                DataCollection.BusinessInstances.DataSourceGroup.GetDataSourceGroups().Select(g => g.ToRESTEntity()).ToList())), includeDataSources);
        }

        public List<RESTDataSourceGroup> GetDataSourceGroupById(string id, string includeDataSources)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => ListOf(DataCollection.BusinessInstances.DataSourceGroup.GetDataSourceGroupById(int.Parse(id)), g => g.ToRESTEntity())), id, includeDataSources);
        }

        #endregion

        #region Events, scenarios and entity log

        /// <summary>
        /// The next maxCount events by date: the scheduled device events, and the scenario that
        /// becomes active when a scheduled scenario ends.
        /// </summary>
        public List<RESTEvent> GetFutureEvents(int maxCount)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () =>
            {
                var now = DateTime.Now;
                var scenarioEvents = BusinessInstances.ScheduledScenario.GetScheduledScenarios().Where(s => !s.HasExpired && s.NextScenario != null)
                    .Select(s => new ScenarioEvent { Date = s.Ends, Scenario = s.NextScenario }.ToRESTEntity());
                return new DeviceEventEntity().GetScheduledDeviceEventsByPeriod(now, DateTime.MaxValue).SelectMany(e => e.ToRESTEntities())
                    .Concat(scenarioEvents).OrderBy(e => e.EventDate).Take(Limit(maxCount)).ToList();
            }), maxCount);
        }

        /// <summary>
        /// The last maxCount executed device events, latest first.
        /// </summary>
        public List<RESTEvent> GetHistoricEvents(int maxCount)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => EventCache.GetExecutedDeviceEvents().OrderByDescending(w => w.Executed)
                .Select(w => new DeviceEvent { ID = w.ID, Date = w.Date, Action = BusinessInstances.DeviceAction.GetDeviceActionById(w.ActionID), DimLevel = w.DimLevel, DebugInfo = w.DebugInfo,
                                               Source = w.Source, Devices = new List<Device> { BusinessInstances.Device.GetDeviceById(w.DeviceID) } })
                .Where(e => e.Devices[0] != null).SelectMany(e => e.ToRESTEntities()).Take(Limit(maxCount)).ToList()), maxCount);
        }

        public List<RESTScenario> GetScenarios()
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => BusinessInstances.Scenario.GetScenarios().Select(s => s.ToRESTEntity()).ToList()));
        }

        public RESTScenario GetActiveScenario()
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => BusinessInstances.Scenario.GetActiveScenario()?.ToRESTEntity()));
        }

        /// <summary>
        /// The latest maxCount entries, oldest first; only those registered after newerThan (a date
        /// in the server's culture) when it is given.
        /// </summary>
        public List<RESTEntityLogEntry> GetEntityLogEntries(int maxCount, string newerThan)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () =>
                (string.IsNullOrEmpty(newerThan) ? BusinessInstances.EntityLogEntry.GetEntityLogEntries() : BusinessInstances.EntityLogEntry.GetEntityLogEntriesRegisteredNewerThan(DateTime.Parse(newerThan)))
                .OrderByDescending(e => e.Date).Take(Limit(maxCount)).OrderBy(e => e.Date).Select(e => e.ToRESTEntity()).ToList()), maxCount, newerThan);
        }

        public List<RESTEntityLogEntry> GetLatestEntityLogEntry()
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () => Locked(method, () => BusinessInstances.EntityLogEntry.GetEntityLogEntries().OrderByDescending(e => e.Date).Take(1).Select(e => e.ToRESTEntity()).ToList()));
        }

        #endregion

        #region Command queue

        public string AddCommandByQuery(string operation, string target, string param1, string param2, string param3)
        {
            return Command(MethodBase.GetCurrentMethod(), (out bool i) => PluginHost.RESTInterceptor.InterceptAddCommand(operation, target, param1, param2, param3, out i), operation, target, param1, param2, param3);
        }

        public RESTCommand AddCommand(RESTCommand item)
        {
            var method = MethodBase.GetCurrentMethod();
            return Serve(method, () =>
            {
                bool intercepted;
                var command = PluginHost.RESTInterceptor.InterceptAddCommand(item, out intercepted);
                return intercepted ? command : Execute(method, command);
            }, item);
        }

        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Serves one request: logs it, refuses a caller over HTTP without the REST user's Basic
        /// credentials (401 with the Basic challenge, to which clients holding credentials answer),
        /// and logs the answer or the failure.
        /// </summary>
        private T Serve<T>(MethodBase method, Func<T> answer, params object[] parameters) where T : class
        {
            var requestStarted = DateTime.Now;
            LogServiceRequestInitialized(method, parameters);

            try
            {
                if (!IsCallerAuthenticated())
                {
                    LogServiceRequestCompleted(method, requestStarted, ReturnType.None, null, parameters);
                    return null;
                }

                var result = answer();
                var list = result as ICollection;
                LogServiceRequestCompleted(method, requestStarted, list != null ? ReturnType.Array : ReturnType.Value, list != null ? (object)list.Count : result, parameters);
                return result;
            }
            catch (Exception ex)
            {
                LogServiceRequestFailed(method, requestStarted, ex, parameters);
                throw;
            }
        }

        private static bool IsCallerAuthenticated()
        {
            var context = OperationContext.Current;
            if (context == null || !context.IncomingMessageProperties.ContainsKey(HttpRequestMessageProperty.Name) || RESTHeaderValidator.ValidateByBasicAuthenticationHeaders())
                return true;

            var response = WebOperationContext.Current.OutgoingResponse;
            response.StatusCode = HttpStatusCode.Unauthorized;
            response.Headers[HttpResponseHeader.WwwAuthenticate] = "Basic realm=\"WelreRel\"";
            return false;
        }

        private static T Locked<T>(MethodBase method, Func<T> businessCall)
        {
            T result;
            LogHelper.LogLockTaken(method);
            lock (LockHelper.GlobalPadlock)
                result = businessCall();
            LogHelper.LogLockReleased(method);
            return result;
        }

        private static List<TResult> ListOf<T, TResult>(T entity, Func<T, TResult> toRESTEntity) where T : class
        {
            return entity == null ? new List<TResult>() : new List<TResult> { toRESTEntity(entity) };
        }

        /// <summary>
        /// A device comes from the store with its type as a lightweight id; the REST device names
        /// the type's model and category.
        /// </summary>
        private static RESTDevice ToRESTDevice(Device device)
        {
            if (device.Type.IsLightweight)
                device.Type = BusinessInstances.DeviceType.GetDeviceTypeById(device.Type.ID);
            return device.ToRESTEntity();
        }

        private static int Limit(int maxCount)
        {
            return maxCount > 0 && maxCount < Constants.MAX_REST_ITEMS_RETURNED ? maxCount : Constants.MAX_REST_ITEMS_RETURNED;
        }

        /// <summary>
        /// A command of the REST API: an interceptor plugin may carry it out itself (then its
        /// answer is returned); otherwise it runs as a command of the command queue and its status
        /// is returned.
        /// </summary>
        private string Command(MethodBase method, CommandInterceptor interceptor, string operation, string target, string param1, string param2, string param3)
        {
            return Serve(method, () =>
            {
                var intercepted = false;
                var answer = interceptor == null ? null : interceptor(out intercepted);
                return intercepted ? answer : Execute(method, new RESTCommand { Operation = operation, Target = target, Param1 = param1, Param2 = param2, Param3 = param3 }).Status;
            }, operation, target, param1, param2, param3);
        }

        /// <summary>
        /// Carries out a command of the command queue under the global padlock and sets its status:
        /// OK, or Error (with the failure as its information).
        /// </summary>
        private static RESTCommand Execute(MethodBase method, RESTCommand command)
        {
            try
            {
                command.Status = Locked(method, () => Perform(command)) ? Constants.COMMAND_STATUS__OK : Constants.COMMAND_STATUS__ERROR;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogError(Constants.LOG_CATEGORY__REST_SVC_REQUEST, string.Format("Command {0} for {1} failed. Error: {2}", command.Operation, command.Target, LogHelper.BuildExceptionString(ex)));
                command.Status = Constants.COMMAND_STATUS__ERROR;
                command.Information = ex.Message;
            }
            return command;
        }

        /// <summary>
        /// Target is the id of the device, device group, scenario or system mode the operation
        /// names; a device or group action takes the action id in Param1 and the dim level in
        /// Param2, and switches the devices to semi-auto as the other clients do.
        /// </summary>
        private static bool Perform(RESTCommand command)
        {
            var events = new DeviceEventEntity();
            switch ((command.Operation ?? string.Empty).ToLowerInvariant())
            {
                case Constants.COMMAND_OPERATION__PERFORM_ACTION:
                    events.PerformActionByDeviceId(int.Parse(command.Target), true, int.Parse(command.Param1), ParseDimLevel(command.Param2), true, true, ActionMetadata.REST);
                    return true;
                case Constants.COMMAND_OPERATION__PERFORM_GROUP_ACTION:
                    events.PerformActionByDeviceGroupId(int.Parse(command.Target), true, int.Parse(command.Param1), ParseDimLevel(command.Param2), true, true, ActionMetadata.REST);
                    return true;
                case Constants.COMMAND_OPERATION__CANCEL_SEMI_AUTO:
                    BusinessInstances.Device.CancelSemiAutoModeByDeviceId(int.Parse(command.Target));
                    return true;
                case Constants.COMMAND_OPERATION__CANCEL_GROUP_SEMI_AUTO:
                    BusinessInstances.Device.CancelSemiAutoModeByDeviceGroupId(int.Parse(command.Target));
                    return true;
                case Constants.COMMAND_OPERATION__SYNCH_DEVICE:
                    events.SyncDeviceNow(int.Parse(command.Target));
                    return true;
                case Constants.COMMAND_OPERATION__SYNCH_DEVICE_GROUP:
                    events.SyncDeviceGroupNow(int.Parse(command.Target));
                    return true;
                case Constants.COMMAND_OPERATION__SYNCH_DEVICES:
                    events.SyncAllDevicesNow();
                    return true;
                case Constants.COMMAND_OPERATION__CHANGE_SCENARIO:
                    BusinessInstances.Scenario.SetScenarioActive(int.Parse(command.Target));
                    DataSourceTimeStampCache.UpdateTimeStampsForAllScenarioTriggersToTheirLatestDataSourceValue();
                    return true;
                case Constants.COMMAND_OPERATION__CHANGE_SCHEDULE_MODE:
                    BusinessInstances.ScheduleMode.SetScheduleModeActive(int.Parse(command.Target));
                    return true;
                case Constants.COMMAND_OPERATION__LEARN:
                    return new InvocationEngine().Learn(int.Parse(command.Target));
            }
            throw new NotSupportedException(string.Format("Unknown command operation {0}.", command.Operation));
        }

        private static int? ParseDimLevel(string level)
        {
            return string.IsNullOrEmpty(level) ? (int?)null : int.Parse(level);
        }

        #endregion
    }
}
