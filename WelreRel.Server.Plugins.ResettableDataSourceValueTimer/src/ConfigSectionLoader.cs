using System;
using System.Configuration;
using System.Reflection;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer
{
    /// <summary>
    /// This ConfigSectionLoader class provides a method for loading access to
    /// the custom section of the external config file.
    /// The ConfigurationManager used to open the external config file was
    /// implemented within the server appdomain, resulting in a failure to
    /// access the custom loader code, even with the appropriate assembly binding
    /// redirect included in the server's config file. By using the AssemblyResolve
    /// event (see MSDN documentation
    /// http://msdn.microsoft.com/en-us/library/System.AppDomain.AssemblyResolve(v=vs.110).aspx)
    /// it is possible to override the default reflective loading behavior.
    /// </summary>
    /// <typeparam name="TConfig"></typeparam>
    public class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection
    {
        /// <summary>
        /// Set just before the configuration is opened so the resolve handler can hand it back; it
        /// holds whichever assembly was loaded by the most recent call.
        /// </summary>
        Assembly _configurationDefiningAssembly;

        /// <summary>
        /// Loads custom config from external file
        /// </summary>
        /// <param name="configDefiningAssemblyPath">Path where config assembly is located</param>
        /// <param name="configFilePath">Path where .config file is located</param>
        /// <param name="sectionName">The configuration section name, configuration/sectionGroup name/section name</param>
        /// <returns>The configuration section found</returns>
        public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName)
        {
            //hook back in to get interface type
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ConfigResolveEventHandler);

            //load here
            _configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

            //get the main configuration for the file
            var configMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            // The section type is only resolvable during this call, because the handler is
            // subscribed around it; reading a section after the unsubscribe below can no longer
            // fall back to the handler.
            var cfg = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

            //now, get the custom section. TConfig will be your custom class configuration class inheriting from
            //System.Configuration.ConfigurationSection
            var section = cfg.GetSection(sectionName) as TConfig;	//get the section

            //be polite and unsub
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ConfigResolveEventHandler);

            //return it
            return section;
        }

        /// <summary>
        /// Handles the assembly resolve event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns>Returns the assembly that defines the configuration section</returns>
        protected Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // Returns the same assembly for every failed resolve while subscribed, whatever name
            // args requests, so any unresolved load in the domain during this window gets this
            // assembly.
            return _configurationDefiningAssembly;
        }
    }
}
