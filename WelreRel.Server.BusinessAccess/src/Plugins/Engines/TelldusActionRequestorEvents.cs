/*
 * Turns dictionaries filled in by Telldus action requestor plugins into calls on the TellStick
 * wrapper. Each request names a device id, a DeviceFeature action and an optional dim level. The
 * device is looked up, its native id is parsed, and the matching wrapper call is made. Any parse,
 * lookup or unsupported-action error is logged as a warning instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.Plugins;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;
using WelreRel.Wrappers.Telldus;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.Plugins.Engines
{
	internal class TelldusActionRequestorEvents
	{
		public static bool HandleTelldusActionRequest()
		{
			if (PluginHost.TelldusActionRequestorPlugins == null) return false;

			bool shouldReturn = false;

			// Every plugin is polled with its own fresh dictionary. The result is true if any
			// plugin returned a non-null entry, even if carrying out that request then failed and
			// was logged.
			for (int i = 0; i < PluginHost.TelldusActionRequestorPlugins.Count; i++)
			{
				var prepopulatedDict = CreatePrePopulatedDict();
				var evtData = PluginHost.TelldusActionRequestorPlugins[i].GetTelldusActionData(prepopulatedDict);

				if (evtData != null && evtData.Any(entry => entry.Value != null))
				{
					HandleTelldusActionRequestData(evtData);
					shouldReturn = true;
				}
			}

			return shouldReturn;
		}

		public static bool HandleTelldusActionRequest(ITelldusActionRequestor actionRequestor)
		{
			var prepopulatedDict = CreatePrePopulatedDict();
			var evtData = actionRequestor.GetTelldusActionData(prepopulatedDict);

			if (evtData != null && evtData.Any(entry => entry.Value != null))
			{
				HandleTelldusActionRequestData(evtData);

				return true;
			}

			return false;
		}

		private static IDictionary<string, string> CreatePrePopulatedDict()
		{
			IDictionary<string, string> d = new Dictionary<string, string>(3);
			// "DimLevelValueType" is not pre-populated and is read only if a plugin adds it.
			d.Add("DeviceID", null);
			d.Add("Action", null);
			d.Add("DimLevel", null);

			return d;
		}

		private static void HandleTelldusActionRequestData(IDictionary<string, string> evtData)
		{
			if (evtData == null || evtData.Count == 0) return;

			try
			{
				// A null or non-numeric DeviceID, or an unknown action name, throws here and ends
				// up in the warning log below.
				int deviceId = Int32.Parse(evtData["DeviceID"]);
				DeviceFeature action = (DeviceFeature)Enum.Parse(typeof(DeviceFeature), evtData["Action"]);
				// The dim level is parsed only for TurnOn and DimPercent; other actions get 0.
				int dimLevel = (action == DeviceFeature.TurnOn || action == DeviceFeature.DimPercent) && evtData["DimLevel"] != null ?
					Int32.Parse(evtData["DimLevel"]) : 0;
				string dimLevelType = evtData.ContainsKey("DimLevelValueType") && evtData["DimLevelValueType"] != null ?
					evtData["DimLevelValueType"] : null;

				HandleParsedEventData(deviceId, action, dimLevel, dimLevelType);
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__PLUGINS,
					string.Format("Failed to perform event requested by plugin. Error:{0}",
						LogHelper.BuildExceptionString(ex)));
			}
		}

		private static void HandleParsedEventData(int deviceId, DeviceFeature action, int dimLevel, string dimLevelType)
		{
			var device = BusinessInstances.Device.GetDeviceById(deviceId);

			if (device == null)
				throw new PluginException(String.Format("Requested to perform action on device with id {0} but the device was not found.",
					deviceId));

			// The wrapper addresses devices by their native id, which is stored as text and must
			// parse as an integer.
			int nativeId = Int32.Parse(device.NativeID);

			switch (action)
			{
				case DeviceFeature.TurnOn:
					// Only a level strictly between 0 and 100 dims. TurnOn with "50" calls
					// tdDim(nativeId, 50), while "0", "100" or no level turns the device fully on.
					if (dimLevel > 0 && dimLevel < 100) TellStickWrapper_V30.Instance.tdDim(nativeId, dimLevel);
					else TellStickWrapper_V30.Instance.tdTurnOn(nativeId);
					break;
				case DeviceFeature.TurnOff:
					TellStickWrapper_V30.Instance.tdTurnOff(nativeId);
					break;
				case DeviceFeature.Learn:
					TellStickWrapper_V30.Instance.tdLearn(nativeId);
					break;
				case DeviceFeature.Bell:
					TellStickWrapper_V30.Instance.tdBell(nativeId);
					break;
				case DeviceFeature.DimPercent:
					// Unlike TurnOn, this passes the level through unchanged, including the
					// default 0.
					TellStickWrapper_V30.Instance.tdDim(nativeId, dimLevel);
					break;
				default: throw new PluginException(String.Format("Action {0} is not supported.", action.ToString()));
			}
		}
	}
}
