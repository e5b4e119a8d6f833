/*
 * Declares the WCF contract for schedules and group schedules. It stores and deletes them,
 * connects devices to them and converts between the two kinds. It also calculates device events,
 * event dates, hours on, power consumption and expected states over a period. Calculations are
 * offered per device or per schedule, and several have variants that also take a schedule mode id.
 * Schedule and GroupSchedule objects cross the channel as serialized copies, so a conversion
 * result is a new object rather than a change to the one sent.
 */
using System;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Schedules
{
    /// <summary>
    /// Schedules, group schedules, their device connections and the events calculated from them.
    /// </summary>
    [ServiceContract]
    public interface IScheduleContract
    {
        /// <summary>
        /// The Extended variants add includeMostPreviousEvent to the device, period and
        /// ScheduleCalculationMode arguments taken by GetCalculatedDeviceEventsByDeviceId.
        /// </summary>
        [OperationContract]
        DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdExtended(int deviceId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, bool includeMostPreviousEvent);

        /// <summary>
        /// This variant takes the same arguments as the previous operation plus a scheduleModeId.
        /// </summary>
        [OperationContract]
        DeviceEvent[] GetCalculatedDeviceEventsByDeviceIdAndScheduleModeIdExtended(int deviceId, int scheduleModeId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, bool includeMostPreviousEvent);

        [OperationContract]
        Schedule[] GetSchedules();

        [OperationContract]
        Schedule[] GetSchedulesByDeviceId(int id);

        [OperationContract]
        GroupSchedule[] GetGroupSchedules();

        [OperationContract]
        GroupSchedule[] GetGroupSchedulesByDeviceId(int id);

        [OperationContract]
        int SaveSchedule(Schedule s);

        [OperationContract]
        int SaveGroupSchedule(GroupSchedule g);

        [OperationContract]
        bool DeleteScheduleById(int id);

        /// <summary>
        /// Each DeletionOption variant has its own operation name because WCF does not allow
        /// overloaded operation names within one contract.
        /// </summary>
        [OperationContract]
        bool DeleteScheduleByIdWithOptions(int scheduleId, DeletionOption option);

        [OperationContract]
        bool DeleteSchedulesByIdWithOptions(int[] scheduleIds, DeletionOption option);

        [OperationContract]
        bool DeleteGroupScheduleById(int id);

        [OperationContract]
        bool DeleteGroupScheduleByIdWithOptions(int scheduleId, DeletionOption option);

        [OperationContract]
        bool DeleteGroupSchedulesByIdWithOptions(int[] scheduleIds, DeletionOption option);

        /// <summary>
        /// This operation and ConvertToSchedule form a pair: each takes one schedule kind and
        /// returns the other.
        /// </summary>
        [OperationContract]
        GroupSchedule ConvertToGroupSchedule(Schedule s);

        [OperationContract]
        Device[] GetDevicesByScheduleId(int id);

        [OperationContract]
        bool SaveDeviceGroupScheduleConnection(int deviceId, int groupScheduleId);

        [OperationContract]
        bool DeleteDeviceScheduleConnection(int deviceId, int scheduleId);

        [OperationContract]
        bool DeleteDeviceGroupScheduleConnection(int deviceId, int groupScheduleId);

        [OperationContract]
        Device[] GetDevicesByGroupScheduleId(int id);

        [OperationContract]
        Schedule[] GetSchedulesByOwnerDeviceId(int id);

        [OperationContract]
        Schedule GetScheduleByScheduleId(int id);

        [OperationContract]
        GroupSchedule GetGroupScheduleByGroupScheduleId(int id);

        [OperationContract]
        DeviceEvent[] GetScheduledDeviceEventsByPeriod(DateTime fromDate, DateTime toDate);

        /// <summary>
        /// Hours and power consumption are returned as a double for one device over a period; the
        /// AndMode variants below add a schedule mode id.
        /// </summary>
        [OperationContract]
        double GetDeviceHoursOnAccordingToSchedule(int deviceId, DateTime fromDate, DateTime toDate);

        [OperationContract]
        double GetDevicePowerConsumptionAccordingToSchedule(int deviceId, DateTime fromDate, DateTime toDate);

        [OperationContract]
        double GetDeviceHoursOnAccordingToScheduleAndMode(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate);

        [OperationContract]
        double GetDevicePowerConsumptionAccordingToScheduleAndMode(int deviceId, int scheduleModeId, DateTime fromDate, DateTime toDate);

        [OperationContract]
        bool SaveDeviceScheduleConnection(int deviceId, int scheduleId);

        [OperationContract]
        Schedule ConvertToSchedule(GroupSchedule g);

        /// <summary>
        /// The event-date operations take a single DeviceAction and return only DateTime values.
        /// The event operations below take an array of DeviceAction and return whole DeviceEvent
        /// objects.
        /// </summary>
        [OperationContract]
        DateTime[] GetCalculatedDeviceEventDatesByDeviceId(int deviceId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction action);

        [OperationContract]
        DateTime[] GetCalculatedDeviceEventDatesByScheduleId(int scheduleId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction action);

        [OperationContract]
        DeviceEvent[] GetCalculatedDeviceEventsByDeviceId(int deviceId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction[] actions);

        [OperationContract]
        DeviceEvent[] GetCalculatedDeviceEventsByScheduleId(int scheduleId, DateTime from, DateTime to, ScheduleCalculationMode calculationMode, DeviceAction[] actions);

        /// <summary>
        /// Asks for the DeviceState of one device at a single DateTime, under the same kind of
        /// ScheduleCalculationMode that the event calculations take.
        /// </summary>
        [OperationContract]
        DeviceState GetExpectedDeviceStateByDeviceIdAndDate(int deviceId, DateTime date, ScheduleCalculationMode calcMode);
    }
}
