/*
 * Declares the WCF contract for reading the entity log, either in full or only the entries
 * registered after a given DateTime.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Logs
{
    /// <summary>
    /// The entity log.
    /// </summary>
    [ServiceContract]
    public interface IEntityLogContract
    {
        [OperationContract]
        EntityLogEntry[] GetEntityLogEntries();

        [OperationContract]
        EntityLogEntry[] GetEntityLogEntriesRegisteredNewerThan(DateTime date);
    }
}
