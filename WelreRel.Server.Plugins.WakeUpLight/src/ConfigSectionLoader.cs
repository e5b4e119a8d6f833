#region

using System;
using System.Configuration;
using System.Reflection;

#endregion

namespace WelreRel.Server.Plugins.WakeUpLight {
    /// <summary>
    ///   Loads custom config from a configuration file.
    /// </summary>
    /// <typeparam name="TConfig"></typeparam>
    public class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection {
        /// <summary>
        /// Set just before the config file is opened so the resolve handler can hand it back; it
        /// keeps the last assembly loaded by this instance.
        /// </summary>
        private Assembly _configurationDefiningAssembly;

        /// <summary>
        ///   Gets a custom config section from a configuration file.
        /// </summary>
        /// <param name="configDefiningAssemblyPath">The configuration defining assembly path.</param>
        /// <param name="configFilePath">The configuration file path.</param>
        /// <param name="sectionName">Name of the section.</param>
        /// <returns> </returns>
        public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName) {
            //setup the assembly resolver
            AppDomain.CurrentDomain.AssemblyResolve += ConfigResolveEventHandler;

            // Map the new configuration file.This enables
            // the configuration manager to work with this file.
            _configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

            // Points the configuration manager at an arbitrary file instead of the host process's
            // own config.
            var configFileMap = new ExeConfigurationFileMap {ExeConfigFilename = configFilePath};
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            // The as-cast yields null when the section is absent or of another type; callers must
            // check for null.
            var section = config.GetSection(sectionName) as TConfig;

            //remove the assembly resolver
            AppDomain.CurrentDomain.AssemblyResolve -= ConfigResolveEventHandler;

            // If opening or reading throws, the resolve handler stays attached to the app domain.
            return section;
        }

        /// <summary>
        /// Answers every failed resolve with the config-defining assembly, whatever was asked for,
        /// so the section type named in the config file binds to it.
        /// </summary>
        protected Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args) {
            return _configurationDefiningAssembly;
        }
    }
}
