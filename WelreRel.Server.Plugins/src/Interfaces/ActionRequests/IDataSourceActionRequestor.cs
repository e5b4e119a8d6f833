/*
 * Adds a call that returns data-source action parameters as string pairs, given a prepopulated
 * dictionary.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces.ActionRequests
{
	public interface IDataSourceActionRequestor : IActionRequestorBase
	{
		IDictionary<string, string> GetDataSourceActionData(IDictionary<string, string> prePopulated);
	}
}
