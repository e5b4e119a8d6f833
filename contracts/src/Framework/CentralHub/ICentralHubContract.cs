using System.ServiceModel;

namespace WelreRel.Common.Contracts.Framework.CentralHub
{
    /// <summary>
    /// The central hub connection. FrameworkData lists this contract; no client calls an operation of it yet.
    /// </summary>
    [ServiceContract]
    public interface ICentralHubContract
    {
    }
}
