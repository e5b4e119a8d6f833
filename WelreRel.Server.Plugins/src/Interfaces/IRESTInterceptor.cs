/*
 * Hooks over REST operations, in two shapes. Read methods receive the payload the server has
 * already collected, as bytes, and return a byte array, so an implementation can pass it on
 * unchanged or alter it. Command methods take the request's arguments as strings and return a
 * string, together with an out flag intercepted that every one of them must set.
 */
using System;

namespace WelreRel.Server.Plugins.Interfaces
{
    public interface IRESTInterceptor
    {
        /// <summary>
        /// Two forms of the add-command hook: the raw request bytes, or the request split into
        /// operation, target and three parameters.
        /// </summary>
        byte[] InterceptAddCommand(byte[] item, out bool intercepted);
        string InterceptAddCommand(string operation, string target, string param1, string param2, string param3, out bool intercepted);

        byte[] InterceptGetDataSources(byte[] collectedByServer);
        byte[] InterceptGetDataSourceById(string id, byte[] collectedByServer);
        byte[] InterceptGetDataSourceGroups(byte[] collectedFromServer);
        /// <summary>
        /// includeDevices arrives as a string, not a bool, so an implementation has to read the
        /// text itself.
        /// </summary>
        byte[] InterceptGetDataSourceGroups(string includeDevices, byte[] collectedFromServer);
        byte[] InterceptGetDataSourceGroupById(string id, byte[] collectedFromServer);
        byte[] InterceptGetDataSourceGroupById(string id, string includeDevices, byte[] collectedFromServer);

        byte[] InterceptGetDevices(byte[] collectedByServer);
        byte[] InterceptGetDevices(string groupId, byte[] collectedByServer);
        byte[] InterceptGetDeviceById(string id, byte[] collectedByServer);

		/// <summary>
		/// Ids and dim levels arrive as unparsed strings; a level of "50" stays text here.
		/// </summary>
		string InterceptTurnDeviceOnByDeviceId(string id, out bool intercepted);
		string InterceptTurnDeviceOffByDeviceId(string id, out bool intercepted);
		string InterceptDimDeviceByDeviceId(string id, string level, out bool intercepted);
		string InterceptSynchronizeDeviceByDeviceId(string id, out bool intercepted);
		string InterceptCancelDeviceSemiAutoByDeviceId(string id, out bool intercepted);

        byte[] InterceptGetDeviceGroups(byte[] collectedFromServer);
        byte[] InterceptGetDeviceGroups(string includeDevices, byte[] collectedFromServer);
        byte[] InterceptGetDeviceGroupById(string id, byte[] collectedFromServer);
        byte[] InterceptGetDeviceGroupById(string id, string includeDevices, byte[] collectedFromServer);

        string InterceptTurnDeviceGroupOnByDeviceGroupId(string id, out bool intercepted);
        string InterceptTurnDeviceGroupOffByDeviceGroupId(string id, out bool intercepted);
        string InterceptDimDeviceGroupByDeviceGroupId(string id, string level, out bool intercepted);
        string InterceptSynchronizeDeviceGroupByDeviceGroupId(string id, out bool intercepted);
        string InterceptCancelDeviceGroupSemiAutoByDeviceGroupId(string id, out bool intercepted);

        /// <summary>
        /// The only typed arguments in this interface are maxCount and newerThan, which arrive next
        /// to the collected bytes that the server has already built.
        /// </summary>
        byte[] InterceptGetFutureEvents(int maxCount, byte[] collectedFromServer);
        byte[] InterceptGetHistoricEvents(int maxCount, byte[] collectedFromServer);

        byte[] InterceptGetScenarios(byte[] collectedFromServer);
        byte[] InterceptGetActiveScenario(byte[] collectedFromServer);

        byte[] InterceptGetEntityLogEntries(int maxCount, DateTime newerThan, byte[] collectedFromServer);
        byte[] InterceptGetLatestEntityLogEntry(byte[] collectedFromServer);
    }
}
