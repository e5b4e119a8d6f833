/*
 * WCF service contract that gives clients the server's current clock time and how long the server
 * has been up.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.States
{
    /// <summary>
    /// The server's clock and uptime.
    /// </summary>
    [ServiceContract]
    public interface ISystemTimeContract
    {
        [OperationContract]
        DateTime GetSystemTime();

        [OperationContract]
        TimeSpan GetSystemUptime();
    }
}
