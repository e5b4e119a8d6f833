/*
 * Maps a device command to a configured script and runs it as a separate process. OnCommand asks
 * GetScriptConfigurationItem for an item, which picks the off, on or dim lookup from the action
 * name and dim level; each lookup reads the welreRel.scriptExecutorPlugin section from the plugin
 * assembly's own .config file and finds the device by name. OnCommand then logs the choice, calls
 * ExecuteScript and reports the entry's intercept flag back to the caller. Messages go out through
 * the EventLogWriteRequestSent event, so nothing is logged unless a handler is attached.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Configuration;
using WelreRel.Server.Plugins.ScriptExecutor.Containers;
using WelreRel.Server.Plugins.ScriptExecutor.Events;
using WelreRel.Server.Plugins.ScriptExecutor.Configuration;
using System.IO;

namespace WelreRel.Server.Plugins.ScriptExecutor.Engines
{
    public sealed class ScriptEngine
    {
        public event WelreRel.Server.Plugins.ScriptExecutor.Events.EventLogWriteHandler EventLogWriteRequestSent;

        /// <summary>
        /// intercepted is true only when a script entry was found and its intercept flag parsed as
        /// true; exceptions from starting the process are not caught here and reach the caller.
        /// </summary>
        public void OnCommand(DeviceData d, out bool intercepted)
        {
            ScriptConfigurationItem? configurationItem = GetScriptConfigurationItem(d);
            intercepted = false;

            if (configurationItem.HasValue)
            {
                FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType.Information, string.Format("Executing {0} with args {1}. Wait for exit is {2} and Intercept is {3}.", string.IsNullOrEmpty(configurationItem.Value.ScriptPath) ? "[no path defined]" : configurationItem.Value.ScriptPath,  (string.IsNullOrEmpty(configurationItem.Value.ScriptArgs) ? "[no args defined]" : configurationItem.Value.ScriptArgs), configurationItem.Value.WaitForExit, configurationItem.Value.Intercept));

                // Runs before intercepted is set, so with waitForExit true the result is reported
                // only after the script has exited.
                ExecuteScript(configurationItem.Value.ScriptPath, configurationItem.Value.ScriptArgs, configurationItem.Value.WaitForExit);
                intercepted = configurationItem.Value.Intercept;
            }
        }

        /// <summary>
        /// With no subscribers the message is dropped.
        /// </summary>
        private void FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType type, string msg)
        {
            if(EventLogWriteRequestSent != null)
            {
                EventLogWriteRequestSent(this, new Events.EventLogEventArgs(type,msg));
            }
        }

        /// <summary>
        /// Executes a script.
        /// </summary>
        /// <param name="path">Placed in the process start info FileName.</param>
        /// <param name="arguments">Placed in the process start info Arguments.</param>
        public void ExecuteScript(string path, string arguments, bool waitForExit)
        {
            ProcessStartInfo pStart;
            Process p = new Process();
            string msg;

            // The path must name an existing file, relative paths resolving against the current
            // directory; otherwise an error is logged and no process starts.
            if (!File.Exists(path))
            {
                msg = string.Format("File does not exist: {0}.", path);
                FireEventLogWriteRequestSent(EventLogEntryType.Error, msg);
                return;
            }
            
            msg = string.Format("Executing script at path {0}, arguments {1}.", path, string.IsNullOrEmpty(arguments) ? "n/a" : arguments);

            pStart = new ProcessStartInfo(path, arguments);
            // Redirecting output requires UseShellExecute false, so waiting mode starts the file
            // directly with its output captured, while non-waiting mode goes through the shell;
            // CreateNoWindow only affects the direct start.
            pStart.UseShellExecute = !waitForExit;
            pStart.RedirectStandardOutput = waitForExit;
            pStart.CreateNoWindow = true;
            pStart.WindowStyle = ProcessWindowStyle.Hidden;
            
            p.StartInfo = pStart;
            p.Start();

            if(waitForExit)
            {
                // Output is read to the end before WaitForExit; waiting first could block forever
                // once the child fills the redirected output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Gets a scripts path. When the trigger state is on, and no level is set, a script is executed. When the trigger state is on, and the level is set to zero, a script is executed. When the trigger state is on, and the level is set to anthing else (100 to 1), a script is executed. When the trigger state is off and the level is set to anything, a script is executed. There is no support for level state change from  (not suppoorted) to level n.
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public ScriptConfigurationItem? GetScriptConfigurationItem(DeviceData d)
        {
            // Selection: "Turn Off" uses offScript whatever the level; "Turn On" with level null
            // or 100 uses onScript; "Turn On" with any other level, e.g. 40 or 0, uses dimScript.
            // Names match exactly and case-sensitively; any other name is logged as a warning and
            // yields null.
            try
            {
                if("Turn Off".Equals(d.ActionName))
                {
                    return GetScriptConfigurationItem_StateOff(d);
                }
                else if ("Turn On".Equals(d.ActionName))
                {
                    if(d.DimLevel!=null && d.DimLevel.Value!=100) return GetScriptConfigurationItem_StateDim(d);

                    return GetScriptConfigurationItem_StateOn(d);
                }
                else
                {
                    string msg = string.Format("Unsupported action name {0} set by server. Not supported in this version.", d.ActionName);
                    FireEventLogWriteRequestSent(EventLogEntryType.Warning, msg);
                    return null;
                }
            }
            catch(Exception ex)
            {
                // Any failure below, such as a missing section or a flag that Convert.ToBoolean
                // cannot parse, is logged and turned into null, so OnCommand runs nothing and
                // leaves intercepted false.
                string msg = string.Format("Failed to read configuration item. Error: {0}",ex.Message);
                FireEventLogWriteRequestSent(EventLogEntryType.Error, msg);
                return null;
            }
        }

        /// <summary>
        /// Null when the device has no entry or its onScript is empty; DimLevel is copied from the
        /// command, which here is null or 100.
        /// </summary>
        private ScriptConfigurationItem? GetScriptConfigurationItem_StateOn(DeviceData d)
        {
            DeviceConfigurationElement elem = GetMatchingDeviceConfigElement(d);

            if (elem == null) return null;
            if (string.IsNullOrEmpty(elem.StateOnScript)) return null;

            ScriptConfigurationItem item = new ScriptConfigurationItem()
                                                        {
                                                            DeviceName = d.Name,
                                                            DimLevel = d.DimLevel,
                                                            ScriptArgs = elem.StateOnScriptArgs,
                                                            ScriptPath = elem.StateOnScript,
                                                            WaitForExit = !string.IsNullOrEmpty(elem.WaitForExit) ? Convert.ToBoolean(elem.WaitForExit) : false,
                                                            Intercept = !string.IsNullOrEmpty(elem.Intercept) ? Convert.ToBoolean(elem.Intercept) : false
                                                        };

            return item;
        }

        /// <summary>
        /// Same lookup as the on case but reads offScript and offScriptArgs and always stores a
        /// null DimLevel.
        /// </summary>
        private ScriptConfigurationItem? GetScriptConfigurationItem_StateOff(DeviceData d)
        {
            DeviceConfigurationElement elem = GetMatchingDeviceConfigElement(d);

            if (elem == null) return null;
            if (string.IsNullOrEmpty(elem.StateOffScript)) return null;

            ScriptConfigurationItem item = new ScriptConfigurationItem()
            {
                DeviceName = d.Name,
                DimLevel = null,
                ScriptArgs = elem.StateOffScriptArgs,
                ScriptPath = elem.StateOffScript,
                WaitForExit = !string.IsNullOrEmpty(elem.WaitForExit) ? Convert.ToBoolean(elem.WaitForExit) : false,
                Intercept = !string.IsNullOrEmpty(elem.Intercept) ? Convert.ToBoolean(elem.Intercept) : false
            };

            return item;
        }

        /// <summary>
        /// Reached only with a non-null DimLevel other than 100, so the replacement below always
        /// has a number to insert.
        /// </summary>
        private ScriptConfigurationItem? GetScriptConfigurationItem_StateDim(DeviceData d)
        {
            DeviceConfigurationElement elem = GetMatchingDeviceConfigElement(d);

            if (elem == null) return null;
            if (string.IsNullOrEmpty(elem.StateDimScript)) return null;

            ScriptConfigurationItem item = new ScriptConfigurationItem()
            {
                DeviceName = d.Name,
                DimLevel = d.DimLevel,
                ScriptArgs = elem.StateDimScriptArgs,
                ScriptPath = elem.StateDimScript,
                WaitForExit = !string.IsNullOrEmpty(elem.WaitForExit) ? Convert.ToBoolean(elem.WaitForExit) : false,
                Intercept = !string.IsNullOrEmpty(elem.Intercept) ? Convert.ToBoolean(elem.Intercept) : false
            };

            //Do replace of arguments from [level] or [dimlevel] to the desired level.
            if (!string.IsNullOrEmpty(item.ScriptArgs) && (item.ScriptArgs.Contains("[level]") || item.ScriptArgs.Contains("[dimlevel]")))
            {
                // Both tokens are replaced in the arguments and then in the path,
                // case-sensitively; e.g. args "-v [dimlevel]" at level 40 become "-v 40". The
                // Contains checks only skip work, since Replace without a match changes nothing.
                item.ScriptArgs = item.ScriptArgs.Replace("[level]", item.DimLevel.ToString());
                item.ScriptArgs = item.ScriptArgs.Replace("[dimlevel]", item.DimLevel.ToString());
            }
            if (!string.IsNullOrEmpty(item.ScriptPath) && (item.ScriptPath.Contains("[level]") || item.ScriptPath.Contains("[dimlevel]")))
            {
                item.ScriptPath = item.ScriptPath.Replace("[level]", item.DimLevel.ToString());
                item.ScriptPath = item.ScriptPath.Replace("[dimlevel]", item.DimLevel.ToString());
            }

            return item;
        }

        /// <summary>
        /// Matches the currently supplied device name to a device node in the 'devices' collection.
        /// </summary>
        /// <returns></returns>
        private DeviceConfigurationElement GetMatchingDeviceConfigElement(DeviceData d)
        {
            // The config file sits beside the plugin assembly with ".config" appended, e.g.
            // Plugin.dll gives Plugin.dll.config; it is opened again on every lookup rather than
            // cached.
            string path = Assembly.GetExecutingAssembly().Location;
            ConfigSectionLoader<ListenerSection> secLoader = new ConfigSectionLoader<ListenerSection>();
            ListenerSection secCustom = secLoader.GetCustomConfig(path, path + ".config", "welreRel.scriptExecutorPlugin");
            
            //Error is section isn't defined in XML configuration.
            if(secCustom == null)
            {
                // A missing file or section is logged here and thrown; GetScriptConfigurationItem
                // catches it and logs a second error, so one command yields two entries.
                string msg = "Failed to load section welreRel.scriptExecutorPlugin in configuration. Check that configuration file "+path+".config exists and that a section named welreRel.scriptExecutorPlugin exists in the configuration file.";
                FireEventLogWriteRequestSent(EventLogEntryType.Error, msg);
                throw new ConfigurationErrorsException(msg);
            }

            // Returns the first entry whose deviceName equals the command's device name, exact and
            // case-sensitive; a null command name matches nothing.
            for(int i=0;i<secCustom.Devices.Count;i++)
            {
                if(secCustom.Devices[i].DeviceName.Equals(d.Name))
                    return secCustom.Devices[i];
            }

            return null;
        }

        /// <summary>
        /// Opens a named section from an arbitrary .config file. While the section is read, an
        /// AssemblyResolve handler answers every assembly request with the assembly loaded from
        /// configDefiningAssemblyPath, letting the configuration system find section types defined
        /// there.
        /// </summary>
        private class ConfigSectionLoader<TConfig> where TConfig : ConfigurationSection
        {
            /// <summary>
            /// Shared with ConfigResolveEventHandler; set from LoadFrom before the section is
            /// opened, so the handler has an assembly to return.
            /// </summary>
            private Assembly configurationDefiningAssembly;

            public TConfig GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName)
            {
                AppDomain.CurrentDomain.AssemblyResolve += ConfigResolveEventHandler;
                configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = configFilePath;

                System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap,
                                    ConfigurationUserLevel.None);

                TConfig configSection = configuration.GetSection(sectionName) as TConfig;
                // The handler is detached once the section is obtained so later resolutions in the
                // domain are not redirected.
                AppDomain.CurrentDomain.AssemblyResolve -= ConfigResolveEventHandler;

                return configSection;
            }

            protected Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
            {
                return configurationDefiningAssembly;
            }
        }
    }
}
