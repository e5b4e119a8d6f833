/*
 * Adds a call that returns parameters for a Telldus action as string pairs, given a prepopulated
 * string dictionary.
 */
using System.Collections.Generic;

namespace WelreRel.Server.Plugins.Interfaces.ActionRequests
{
    public interface ITelldusActionRequestor : IActionRequestorBase
    {
        IDictionary<string, string> GetTelldusActionData(IDictionary<string, string> prePopulated);
    }
}
