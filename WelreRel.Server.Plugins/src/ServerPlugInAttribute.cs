/*
 * A class-only attribute that PluginLoader requires on a type before it will create it as a
 * plugin. It holds a free-text description, set through the constructor or the property.
 */
using System;

namespace WelreRel.Server.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServerPlugInAttribute : Attribute
    {
        private string description;

        public ServerPlugInAttribute(string description)
        {
            Description = description;
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
    }
}
