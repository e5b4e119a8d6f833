using System;

namespace WelreRel.Server.BusinessAccess.Reflection
{
    /// <summary>
    /// Applies to methods only, at most once per method, and is inherited by overriding methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class ExposedForReflection : Attribute
    {
        private string _publicName;

        /// <summary>
        /// Method name to be exposed at Proxy.
        /// </summary>
        public string PublicName
        {
            get => _publicName;
            set => _publicName = value;
        }
    }
}
