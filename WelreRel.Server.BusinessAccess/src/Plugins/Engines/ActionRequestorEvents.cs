/*
 * Polls the plugins that PluginHost lists as action requestors and acts on the ones that want
 * something done. ActionRequested only answers whether any plugin currently has a request, while
 * HandleActionRequested asks each plugin again and passes each requesting one to
 * HandleRequestedAction. That method casts the plugin to the interface matching its reported
 * action type and hands it to that type's handler. A failure in one plugin is logged and the loop
 * moves on to the next.
 */
using WelreRel.Common.Helpers;
using WelreRel.Server.Plugins;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;

namespace WelreRel.Server.BusinessAccess.Plugins.Engines
{
    /// <summary>
    /// Event handle manager for triggering action requests.
    /// </summary>
    public static class ActionRequestorEvents
    {
        #region Plugins

        /// <summary>
        /// Checks whether any plugin has requested an action.
        /// </summary>
        public static bool ActionRequested()
        {
            // A null plugin list means no plugins are loaded, so no action can have been
            // requested.
            if (PluginHost.ActionRequestorPlugins != null)
            {
                bool actionRequested = false;
                for (int i = 0; i < PluginHost.ActionRequestorPlugins.Count; i++)
                {
                    try
                    {
                        // The left operand is checked first, so once one plugin has answered true,
                        // the remaining plugins' ActionRequested is not called at all.
                        actionRequested = actionRequested || PluginHost.ActionRequestorPlugins[i].ActionRequested();
                    }
                    catch (System.Exception ex)
                    {
                        // Logging the failure calls the plugin's ToString, which can throw too;
                        // the inner catch then logs without the plugin's name so nothing escapes
                        // the loop.
                        try
                        {
                            LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}",
                                                                                           PluginHost.ActionRequestorPlugins[i].ToString(),
                                                                                           LogHelper.BuildExceptionString(ex)));
                        }
                        catch (System.Exception exi)
                        {
                            LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}",
                                                                                           LogHelper.BuildExceptionString(exi)));
                        }
                    }
                }
                // True when at least one plugin answered true without throwing; a plugin that
                // throws counts as not requesting.
                return actionRequested;
            }
            return false;
        }

        /// <summary>
        /// Handles all action requests where action has been requested.
        /// </summary>
        public static void HandleActionRequested()
        {
            if (PluginHost.ActionRequestorPlugins == null)
            {
                return;
            }

            // Each plugin is asked again here rather than reusing an earlier ActionRequested
            // answer, so a caller using both methods polls plugins twice.
            for (int i = 0; i < PluginHost.ActionRequestorPlugins.Count; i++)
            {
                try
                {
                    if (PluginHost.ActionRequestorPlugins[i].ActionRequested())
                    {
                        // The handler's result is discarded, so a failed or unsupported action is
                        // not reported to the caller.
                        HandleRequestedAction(PluginHost.ActionRequestorPlugins[i], PluginHost.ActionRequestorPlugins[i].GetRequestedActionType());
                    }
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin {0}. Error: {1}",
                                                                                       PluginHost.ActionRequestorPlugins[i].ToString(),
                                                                                       LogHelper.BuildExceptionString(ex)));
                    }
                    catch (System.Exception exi)
                    {
                        LogHelper.Logger.LogError("BusinessAccess - Plugins", string.Format("Failed to execute plugin. Error: {0}",
                                                                                       LogHelper.BuildExceptionString(exi)));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Handles a plugin that has an action requested in correct interface.
        /// </summary>
        private static bool HandleRequestedAction(IActionRequestorBase actionRequestor, RequestedActionType requestedActionType)
        {
            switch (requestedActionType)
            {
                case RequestedActionType.TelldusAction:
                    // If the plugin does not implement the interface matching the type it
                    // reported, this cast throws InvalidCastException, which the calling loop
                    // catches and logs.
                    ITelldusActionRequestor telldusRequestor = (ITelldusActionRequestor)actionRequestor;
                    return TelldusActionRequestorEvents.HandleTelldusActionRequest(telldusRequestor);

                case RequestedActionType.ScenarioAction:
                    IScenarioActionRequestor scenarioRequestor = (IScenarioActionRequestor)actionRequestor;
                    return ScenarioActionRequestorEvents.HandleScenarioActionRequest(scenarioRequestor);

                case RequestedActionType.DataSourceAction:
                    IDataSourceActionRequestor dataSourceRequestor = (IDataSourceActionRequestor)actionRequestor;
                    return DataSourceActionRequestorEvents.HandleDataSourceActionRequest(dataSourceRequestor);

                case RequestedActionType.DataSourceValueAction:
                    IDataSourceValueActionRequestor dataSourceValueRequestor = (IDataSourceValueActionRequestor)actionRequestor;
                    return DataSourceValueActionRequestorEvents.HandleDataSourceValueActionRequest(dataSourceValueRequestor);

                // A type not listed here is ignored and reported as not handled.
                default:
                    return false;
            }
        }
    }
}
