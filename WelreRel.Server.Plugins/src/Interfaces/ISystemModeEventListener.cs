/*
 * Reports a system mode change with the new id, name and abbreviation; the previous id is
 * nullable, so it can be absent.
 */
namespace WelreRel.Server.Plugins.Interfaces
{
    public interface ISystemModeEventListener
    {
        void OnSystemModeChanged(int newSystemModeId, string newSystemModeName, string newSystemModeAbbreviation,
                                 int? previousSystemModeId, string previousSystemModeName, string previousSystemModeAbbreviation);
    }
}
