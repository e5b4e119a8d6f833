/*
 * Plain value carriers: DeviceData takes a command from Plugin.OnCommand to ScriptEngine, and
 * ScriptConfigurationItem holds the script path, arguments and flags resolved for that command.
 */
using System.Collections.Generic;
using WelreRel.Server.Plugins.Interfaces;

namespace WelreRel.Server.Plugins.ScriptExecutor.Containers
{
    public struct DeviceData
    {
        public string Name;
        public int Id;
        public string NativeId;
        public string ActionName;
        public int? DimLevel;
        public Dictionary<string, object> Data;
    }
    
    public struct ScriptConfigurationItem
    {
        public string DeviceName;
        public int? DimLevel;
        public string ScriptPath;
        public string ScriptArgs;
        public bool WaitForExit;
        public bool Intercept;
    }
}
