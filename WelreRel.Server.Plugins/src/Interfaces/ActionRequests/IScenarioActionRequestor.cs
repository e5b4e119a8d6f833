/*
 * Adds a call that returns scenario action parameters as string pairs, given a prepopulated
 * dictionary.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces.ActionRequests
{
	public interface IScenarioActionRequestor : IActionRequestorBase
	{
		IDictionary<string, string> GetScenarioActionData(IDictionary<string, string> prePopulated);
	}
}
