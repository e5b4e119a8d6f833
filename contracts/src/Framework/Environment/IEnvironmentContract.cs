using System.ServiceModel;

namespace WelreRel.Common.Contracts.Framework.Environment
{
    /// <summary>
    /// The server's environment. FrameworkData lists this contract; no client calls an operation of it yet.
    /// </summary>
    [ServiceContract]
    public interface IEnvironmentContract
    {
    }
}
