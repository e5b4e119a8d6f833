/*
 * One callback that receives a device command's details, including an optional dim level, and sets
 * the out flag intercepted.
 */
namespace WelreRel.Server.Plugins.Interfaces
{
    public interface ICommandInterceptor
    {
        void OnCommand(int deviceId, string deviceName, int deviceActionId, string deviceActionName, int? dimLevel, string eventSource, out bool intercepted);
    }
}
