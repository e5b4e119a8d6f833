using System;
using System.Configuration;
using System.Reflection;

namespace WelreRel.Server.Plugins.PingChecker
{
    /// <summary>
    /// This loads one custom configuration section from any config file, using a type defined in an
    /// assembly loaded by path.
    /// </summary>
    public class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection
    {
        System.Reflection.Assembly configurationDefiningAssembly;

        /// <param name="configDefiningAssemblyPath">The full path of the assembly containing a configuration section.</param>
        /// <param name="configFilePath">The full path of the file containing a configuration section.</param>
        /// <param name="sectionName">The name of the configuration section.</param>
        public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName)
        {
            //Handle assemblies containing configuration not in the default location.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ConfigResolveEventHandler);
            try
            {
                // The resolve handler must be attached before the section is read, because reading it
                // has the configuration system load the section's type from this assembly, and the
                // assembly sits outside the default probing path.
                configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
                configFile.ExeConfigFilename = configFilePath;
                System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFile,
                    ConfigurationUserLevel.None);
                // The result is null when the section is missing or is not a TConfig. Callers must
                // check for null.
                TConfig configSection = configuration.GetSection(sectionName) as TConfig;
                return configSection;
            }
            finally
            {
                // The handler is detached after reading. If it stayed, it would answer every later
                // failed assembly lookup in the domain with this one assembly.
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ConfigResolveEventHandler);
            }
        }

        protected Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // This answers every lookup with the same assembly, whatever name was asked for. That
            // is only correct while the section is being read.
            return configurationDefiningAssembly;
        }
    }
}
