/*
 * Finds and creates plugins in two steps. LoadPlugInAssemblies loads each .dll in the Plugins
 * folder under the code base path. GetPlugIns then picks the types in those assemblies that
 * implement the requested interface and carry ServerPlugInAttribute, and makes one object per
 * type. Instances from earlier calls, passed in instantiatedPlugins, let a class that implements
 * several plugin interfaces map to a single object. This code never adds to that list. Failures
 * are logged as warnings, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelreRel.Common.Helpers;
using System.IO;

namespace WelreRel.Server.Plugins
{
    public static class PluginLoader
    {
        /// <summary>
		/// Loads all plugins from Base path/Plugins/
		/// </summary>
		/// <returns>List<Assemblies></returns>
		public static List<Assembly> LoadPlugInAssemblies()
        {
            String strPluginPath = ConfigHelper.GetCodeBasePath() + Path.DirectorySeparatorChar + "Plugins";
            try
            {
                // A missing Plugins folder is not an error; it falls through to the empty list
                // below.
                if (Directory.Exists(strPluginPath))
                {
                    DirectoryInfo d = new DirectoryInfo(ConfigHelper.GetCodeBasePath() + Path.DirectorySeparatorChar + "Plugins");
                    FileInfo[] dlls = d.GetFiles("*.dll");
                    List<Assembly> assemblies = new List<Assembly>();
                    foreach (FileInfo dll in dlls)
                    {
                        // An exception on any file ends the loop, and after the catch the empty
                        // list is returned, so assemblies loaded before that file are not returned
                        // either.
                        assemblies.Add(Assembly.LoadFile(dll.FullName));
                    }

                    return assemblies;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__PLUGIN_LOADING, String.Format("Failed to load plugin(s). Error: {0}", LogHelper.BuildExceptionString(ex)));
            }

            return new List<Assembly>(0);
        }

		public static List<TPluginType> GetPlugIns<TPluginType>(List<Assembly> assemblies, List<Object> instantiatedPlugins) where TPluginType : class
		{
			// Passing the attribute type makes the attribute required; a type that implements the
			// interface without ServerPlugInAttribute is skipped.
			return GetPluginTypes(assemblies, typeof(TPluginType), typeof (ServerPlugInAttribute))
				.ConvertAll(t =>
				{
					TPluginType alreadyInstantiated = GetAlreadyInstantiated<TPluginType>(t, instantiatedPlugins);
					if (alreadyInstantiated != null)
					{
						LogHelper.Logger.LogStatus(Constants.LOG_CATEGORY__PLUGIN_LOADING, String.Format("Already created plugin of type {0}. Binding to existing object.", t.FullName));
						return alreadyInstantiated;
					}

					LogHelper.Logger.LogStatus(Constants.LOG_CATEGORY__PLUGIN_LOADING, String.Format("Creating plugin of type {0}.", t.FullName));
					// Activator.CreateInstance needs a public parameterless constructor on the
					// plugin class.
					return Activator.CreateInstance(t) as TPluginType;
				});
		}

        private static T1 GetAlreadyInstantiated<T1>(Type pluginTypeToInstantiate, IEnumerable<Object> instantiatedPlugins)
        {
			// Matching is by full type name, not by Type identity, so the same class loaded from a
			// second assembly file still matches. With no match, FirstOrDefault yields null, and
			// the cast passes null through.
			var retVal = instantiatedPlugins.Where(instance => instance.GetType().FullName == pluginTypeToInstantiate.FullName)
				.FirstOrDefault();
            // The cast throws InvalidCastException if a same-named instance does not implement T1.
            return (T1) retVal;
        }

		private static List<Type> GetPluginTypes(IEnumerable<Assembly> assemblies, Type pluginType, Type attributeType)
		{
			var types = new List<Type>();

			try
			{
				// GetTypes throws if any type in an assembly fails to load. The catch then ends
				// the loop, so types from the assemblies already read are kept and the later ones
				// are skipped.
				foreach (var a in assemblies)
					types.AddRange(a.GetTypes());
			}
			catch (Exception ex)
			{
				LogHelper.Logger.LogWarning(Constants.LOG_CATEGORY__PLUGIN_LOADING, String.Format("Failed to load assemblies. Error: {0}", LogHelper.BuildExceptionString(ex)));
			}

			var foundTypes = types.FindAll(t =>
			{
				// GetInterfaces includes inherited interfaces, so a class implementing
				// ITelldusActionRequestor also matches a request for IActionRequestorBase.
				var interfaces = new List<Type>(t.GetInterfaces());
				if (attributeType != null)
				{
					// Passing inherit true means ServerPlugInAttribute placed on a base class also
					// counts for a derived class.
					var atts = t.GetCustomAttributes(attributeType, true);
					return atts.Length != 0 && interfaces.Contains(pluginType);
				}

				return interfaces.Contains(pluginType);
			});
			return foundTypes;
		}
    }
}
