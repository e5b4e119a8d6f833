/*
 * Adds a call that returns parameters for a data-source value action as string pairs, given a
 * prepopulated dictionary.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces.ActionRequests
{
    public interface IDataSourceValueActionRequestor : IActionRequestorBase
    {
        IDictionary<string, string> GetDataSourceValueActionData(IDictionary<string, string> prePopulated);
    }
}
