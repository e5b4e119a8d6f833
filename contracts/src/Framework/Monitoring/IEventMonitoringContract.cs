using System.ServiceModel;

namespace WelreRel.Common.Contracts.Framework.Monitoring
{
    /// <summary>
    /// Monitored events. FrameworkData lists this contract; no client calls an operation of it yet.
    /// </summary>
    [ServiceContract]
    public interface IEventMonitoringContract
    {
    }
}
