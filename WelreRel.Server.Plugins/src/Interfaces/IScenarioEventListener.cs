/*
 * One notification carrying a scenario's id, its name and an open data dictionary.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces
{
    public interface IScenarioEventListener
    {
        void OnScenarioChanged(int scenarioId, string scenarioName, Dictionary<string, object> data);
    }
}
