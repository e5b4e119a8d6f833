/*
 * An exception type for plugin failures; both constructors pass their message, and any inner
 * exception, straight to Exception.
 */
using System;

namespace WelreRel.Server.Plugins
{
    public class PluginException : Exception
    {
        public PluginException(string msg)
            : base(msg)
        {
        }

        public PluginException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
