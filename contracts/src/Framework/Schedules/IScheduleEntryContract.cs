/*
 * WCF service contract for schedule entries: list all of them, fetch one by its own id or every
 * entry of one schedule by the schedule's id, save one, or delete one by id. IFrameworkService
 * inherits it, so these operations share that service's endpoint.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Schedules
{
    /// <summary>
    /// Schedule entries.
    /// </summary>
    [ServiceContract]
    public interface IScheduleEntryContract
    {
        [OperationContract]
        ScheduleEntry[] GetScheduleEntries();

        [OperationContract]
        ScheduleEntry GetScheduleEntryById(int id);

        [OperationContract]
        ScheduleEntry[] GetScheduleEntriesByScheduleId(int scheduleId);

        [OperationContract]
        int SaveScheduleEntry(ScheduleEntry s);

        [OperationContract]
        bool DeleteScheduleEntryById(int id);
    }
}
