using System;
using System.Linq;
using System.Reflection;

namespace WelreRel.Server.BusinessAccess
{
    public sealed class VersionAccess
    {
        /// <summary>
        /// Lists only the assemblies this one references at compile time, whether or not they are
        /// loaded yet.
        /// </summary>
        public string[] GetServerAssembliesLoaded()
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            var references = currentAssembly.GetReferencedAssemblies();

            // Matching on "WelreRel" is case-sensitive; each result is the full display name
            // including version, culture and public key token.
            return references.Where(assemblyName => assemblyName.Name.Contains("WelreRel")).Select(assemblyName => assemblyName.ToString()).ToArray();
        }
    }
}
