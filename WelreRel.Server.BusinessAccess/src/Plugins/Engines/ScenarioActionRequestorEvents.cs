using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;

namespace WelreRel.Server.BusinessAccess.Plugins.Engines {
    /// <summary>
    /// Contains static methods that are used to handle ScenarioActionRequestor events.
    /// </summary>
    public static class ScenarioActionRequestorEvents {
        private const string LogFacility = "BusinessAccess - Plugins";

        #region Scenario Action Properties

        private enum Action {
            Start,
            End,
        }

        #endregion

        #region ScenarioActionRequestor Handling Methods

        /// <summary>
        /// Checks for ScenarioActionRequestor events.  Handles any that are received.
        /// </summary>
        /// <returns>True if at least one event was handled, false otherwise.</returns>
        public static bool HandleScenarioActionRequest() {
            // No plugin list means nothing to poll, reported as no event handled.
            if (PluginHost.ScenarioActionRequestorPlugins == null) return false;

            var eventHandled = false;
            // Each plugin gets a dictionary of its own, so values a plugin writes into it are not
            // taken as the next one's request.
            for (var i = 0; i < PluginHost.ScenarioActionRequestorPlugins.Count; i++) {
                var prePopulatedDict = CreatePrePopulatedDict();
                var eventData = PluginHost.ScenarioActionRequestorPlugins[i].GetScenarioActionData(prePopulatedDict);
                // The pre-populated keys all start null, so an event counts only if a plugin set
                // at least one value.
                if (eventData != null && eventData.Where(entry => entry.Value != null).Any()) {
                    HandleScenarioActionRequestData(eventData);
                    eventHandled = true;
                }
            }
            return eventHandled;
        }

        /// <summary>
        /// Checks for ScenarioActionRequestor events.  Handles any that are received.
        /// </summary>
        /// <returns>True if at least one event was handled, false otherwise.</returns>
        public static bool HandleScenarioActionRequest(IScenarioActionRequestor actionRequestor) {
            var prePopulatedDict = CreatePrePopulatedDict();
            var eventData = actionRequestor.GetScenarioActionData(prePopulatedDict);

            if (eventData != null && eventData.Where(entry => entry.Value != null).Any()) {
                HandleScenarioActionRequestData(eventData);                
                return true;
            }

            return false;
        }

        private static IDictionary<string, string> CreatePrePopulatedDict() {
            // Plugins receive the expected keys up front and fill in only the ones they use.
            IDictionary<string, string> prePopulatedDict = new Dictionary<string, string>(3);
            prePopulatedDict.Add("ScenarioID", null);
            prePopulatedDict.Add("ScenarioName", null);
            prePopulatedDict.Add("Action", null);

            return prePopulatedDict;
        }

        private static void HandleScenarioActionRequestData(IDictionary<string, string> evtData) {
            // Every failure below is logged as a warning and swallowed, so one bad request never
            // stops polling of the remaining plugins.
            if (evtData == null || evtData.Count == 0) return;

            // Process ScenarioActionRequestor event by type either ScenarioID or ScenarioName
            try {
                // Get ScenarioID (either passed in event or determined using a name specified in the event)
                var scenarioId = (evtData.ContainsKey("ScenarioID") && evtData["ScenarioID"] != null) ? int.Parse(evtData["ScenarioID"]) : int.MinValue;
                // A present but null ScenarioName stays null, which skips the name check when an
                // id is also given.
                var scenarioName = evtData.ContainsKey("ScenarioName") ? evtData["ScenarioName"] : null;

                // The scenario is resolved before the action is parsed, so a lookup failure is
                // reported even when the action is also invalid.
                var scenario = GetScenario(scenarioId, scenarioName);

                // Get action requested in event
                if (!evtData.ContainsKey("Action")) throw new WelreRel.Server.Plugins.PluginException("No action requested for scenario.");

                Action action;
                try {
                    // Parsing is case-sensitive, so only "Start" or "End" are accepted; a numeric
                    // string is also accepted by Enum.Parse.
                    action = (Action)Enum.Parse(typeof(Action), evtData["Action"]);
                } catch {
                    throw new WelreRel.Server.Plugins.PluginException(String.Format("Invalid action requested for scenario ({0}).", evtData["Action"]));
                }

                HandleParsedEventData(scenario, action);
            } catch (Exception ex) {
                LogHelper.Logger.LogWarning(LogFacility, String.Format("Failed to perform event requested by plugin. Error:{0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        private static Scenario GetScenario(int scenarioId, string scenarioName) {
            Scenario scenario;

            // int.MinValue marks "no id supplied", so that id itself can never be requested.
            if (scenarioId != int.MinValue) {
                // First, attempt to get scenario by ID
                scenario = BusinessInstances.Scenario.GetScenarioById(scenarioId);

                // If scenario found by id already has a name, if a name was also passed, make sure the names match
                if (scenario != null && !String.IsNullOrEmpty(scenario.Name) && scenarioName != null && !scenario.Name.Equals(scenarioName))
                    throw new WelreRel.Server.Plugins.PluginException(String.Format("A plugin requested an action for the scenario with id {0} and name {1} but the scenario with the given id had a name of {2}.", scenarioId, scenarioName, scenario.Name));

                // A null result for an unknown id is returned without an error, unlike the name
                // lookup.
                return scenario;
            } else {
                // If no ID was given, attempt to get the scenario by name
                scenario = BusinessInstances.Scenario.GetScenarioByName(scenarioName);
                // With neither id nor name supplied, the lookup is made with a null name.
                if (scenario == null) throw new WelreRel.Server.Plugins.PluginException(String.Format("A plugin requested an action for the scenario with name {0} but no scenario with the given name exists.", scenarioName));

                return scenario;
            }
        }

        private static void HandleParsedEventData(Scenario scenario, Action action) {
            // Perform scenario action specified in event
            switch (action) {
                case Action.Start:
                    BusinessInstances.Scenario.SetScenarioActive(scenario.ID);
                    break;
                case Action.End:
                    BusinessInstances.Scenario.SetScenarioInactive(scenario.ID);
                    break;
                default:
                    // Reached only if Action gains a member without a matching case here.
                    throw new WelreRel.Server.Plugins.PluginException(String.Format("Action {0} is not supported.", action.ToString()));
            }
        }
        #endregion

        
    }
}
