/*
 * Holds one target's settings after Plugin has parsed the numeric configuration strings into int
 * and long fields.
 */
namespace WelreRel.Server.Plugins.PingChecker
{
    class PingTargetContainer
    {
        public string TargetName;
        public string PingAddress;
        public long PingIntervalMs;
        public string ValueWhenReached;
        public string ValueWhenNotReached;
        public int TargetDataSourceId;
        public int RESTPort;
        public int PingTTL;
        public string RESTPass;
        public string RESTUser;
    }
}
