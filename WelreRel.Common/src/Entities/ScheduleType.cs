using System;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Used for distinguish which store the schedule is located in.
    /// </summary>
    [Flags]
    public enum ScheduleType
    {
        DeviceSchedule = 1,
        GroupSchedule = 2,
        /// <summary>
        /// All is 3; a check for either store should test bits, not equality.
        /// </summary>
        All = DeviceSchedule | GroupSchedule,
    }
}
