/*
 * Lists schedule kinds; ScheduleDataAccess maps them to the group flag 0 or 1.
 */
namespace WelreRel.Server.DataAccess
{
    public enum ScheduleType
    {
        StdSchedule = 0,
        GroupSchedule = 1
    }
}
