/*
 * Declares the WCF contract for schedule modes, their connections to schedules, and which mode is
 * active. Each connection is keyed by a pair of ids, so it can be added or removed singly.
 * Connections can also be removed in bulk from either side. Lookups run from a mode to its
 * schedules or from a schedule to its modes, both returning arrays.
 */
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Modes
{
    /// <summary>
    /// Schedule modes (system modes) and their connections to schedules.
    /// </summary>
    [ServiceContract]
    public interface IScheduleModeContract
    {
        [OperationContract]
        int SaveScheduleMode(ScheduleMode scheduleMode);

        [OperationContract]
        bool SaveScheduleModeScheduleConnection(int scheduleModeId, int scheduleId);

        [OperationContract]
        bool DeleteScheduleModeScheduleConnection(int scheduleModeId, int scheduleId);

        [OperationContract]
        bool DeleteScheduleModeScheduleConnectionsByScheduleId(int scheduleId);

        [OperationContract]
        bool DeleteScheduleModeScheduleConnectionsByScheduleModeId(int scheduleModeId);

        [OperationContract]
        Schedule[] GetSchedulesByScheduleModeId(int scheduleModeId);

        [OperationContract]
        ScheduleMode[] GetScheduleModesByScheduleId(int scheduleId);

        [OperationContract]
        ScheduleMode GetScheduleModeById(int scheduleModeId);

        /// <summary>
        /// This operation returns nothing, so a client that needs to confirm the change has to call
        /// GetActiveScheduleMode.
        /// </summary>
        [OperationContract]
        void SetScheduleModeActive(int scheduleModeId);

        [OperationContract]
        ScheduleMode GetActiveScheduleMode();

        [OperationContract]
        ScheduleMode[] GetScheduleModes();
    }
}
