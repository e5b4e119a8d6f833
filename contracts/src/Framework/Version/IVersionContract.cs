using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Version
{
    /// <summary>
    /// Versions and build date of the server and of what it requires.
    /// </summary>
    [ServiceContract]
    public interface IVersionContract
    {
        [OperationContract]
        string[] GetServerAssembliesLoaded();

        [OperationContract]
        string GetMinRequiredClientVersion();

        [OperationContract]
        string GetTelldusVersionMinRequired();

        [OperationContract]
        string GetTelldusVersionMaxAllowed();

        [OperationContract]
        DateTime GetServerBuildDateTime();
    }
}
