using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using WelreRel.Common.Entities.RESTSimplified;

namespace WelreRel.Common.Contracts.REST
{
    /// <summary>
    /// The REST service, hosted at the root of its address. The templates are the URLs that the
    /// REST slave plugin and the data source value plugins request; each IRESTInterceptor method
    /// has its operation here. An optional query variable arrives as null when the URL leaves it
    /// out, so one operation serves both "devices" and "devices?groupid=3". UriTemplateInvoker
    /// calls the GET operations declared on this interface directly (not inherited ones), takes
    /// the first template that matches and hands on only int and string parameters named as the
    /// template variables.
    /// </summary>
    [ServiceContract]
    public interface IRESTService
    {
        #region Devices

        [OperationContract]
        [WebGet(UriTemplate = "devices?groupid={groupId}")]
        List<RESTDevice> GetDevices(string groupId);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}")]
        List<RESTDevice> GetDeviceById(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}/turnon")]
        string TurnDeviceOnByDeviceId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}/turnoff")]
        string TurnDeviceOffByDeviceId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}/dim/{level}")]
        string DimDeviceByDeviceId(string id, string level);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}/synchronize")]
        string SynchronizeDeviceByDeviceId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devices/{id}/cancelsemiauto")]
        string CancelDeviceSemiAutoByDeviceId(string id);

        #endregion

        #region Device groups

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups?includedevices={includeDevices}")]
        List<RESTDeviceGroup> GetDeviceGroups(string includeDevices);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}?includedevices={includeDevices}")]
        List<RESTDeviceGroup> GetDeviceGroupById(string id, string includeDevices);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}/turnon")]
        string TurnDeviceGroupOnByDeviceGroupId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}/turnoff")]
        string TurnDeviceGroupOffByDeviceGroupId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}/dim/{level}")]
        string DimDeviceGroupByDeviceGroupId(string id, string level);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}/synchronize")]
        string SynchronizeDeviceGroupByDeviceGroupId(string id);

        [OperationContract]
        [WebGet(UriTemplate = "devicegroups/{id}/cancelsemiauto")]
        string CancelDeviceGroupSemiAutoByDeviceGroupId(string id);

        #endregion

        #region Data sources

        [OperationContract]
        [WebGet(UriTemplate = "datasources")]
        List<RESTDataSource> GetDataSources();

        [OperationContract]
        [WebGet(UriTemplate = "datasource/{id}")]
        List<RESTDataSource> GetDataSourceById(string id);

        [OperationContract]
        [WebGet(UriTemplate = "datasources/{id}/addvalue?value={value}")]
        RESTOperationResult AddDataSourceValue(string id, string value);

        [OperationContract]
        [WebGet(UriTemplate = "datasourcegroups?includedatasources={includeDataSources}")]
        List<RESTDataSourceGroup> GetDataSourceGroups(string includeDataSources);

        [OperationContract]
        [WebGet(UriTemplate = "datasourcegroups/{id}?includedatasources={includeDataSources}")]
        List<RESTDataSourceGroup> GetDataSourceGroupById(string id, string includeDataSources);

        #endregion

        #region Events, scenarios and entity log

        [OperationContract]
        [WebGet(UriTemplate = "events/future?maxcount={maxCount}")]
        List<RESTEvent> GetFutureEvents(int maxCount);

        [OperationContract]
        [WebGet(UriTemplate = "events/history?maxcount={maxCount}")]
        List<RESTEvent> GetHistoricEvents(int maxCount);

        [OperationContract]
        [WebGet(UriTemplate = "scenarios")]
        List<RESTScenario> GetScenarios();

        [OperationContract]
        [WebGet(UriTemplate = "scenarios/active")]
        RESTScenario GetActiveScenario();

        /// <summary>
        /// newerThan is a date as text: the invoker hands on no DateTime.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "entitylogentries?maxcount={maxCount}&newerthan={newerThan}")]
        List<RESTEntityLogEntry> GetEntityLogEntries(int maxCount, string newerThan);

        [OperationContract]
        [WebGet(UriTemplate = "entitylogentries/latest")]
        List<RESTEntityLogEntry> GetLatestEntityLogEntry();

        #endregion

        #region Command queue

        /// <summary>
        /// operation is one of the command operation keys of RESTServices.Constants.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "commandqueue?operation={operation}&target={target}&param1={param1}&param2={param2}&param3={param3}")]
        string AddCommandByQuery(string operation, string target, string param1, string param2, string param3);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "commandqueue")]
        RESTCommand AddCommand(RESTCommand item);

        #endregion
    }
}
