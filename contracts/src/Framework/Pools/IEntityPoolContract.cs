using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Pools
{
    /// <summary>
    /// The server's entity pools.
    /// </summary>
    [ServiceContract]
    public interface IEntityPoolContract
    {
        [OperationContract]
        bool ClearEntityPools();
    }
}
