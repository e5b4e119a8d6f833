/*
 * Converts between Schedule and GroupSchedule by building a new object of the other type from
 * Enabled, Entries, ID, IsLightweight and Name.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    [DataContract(Name = "GroupSchedule", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class GroupSchedule: Schedule
    {
        #region Cast methods
        /// <summary>
        /// Returns a newly built plain Schedule rather than the GroupSchedule upcast, so code that
        /// checks the runtime type sees Schedule.
        /// </summary>
        public static Schedule ToSchedule(GroupSchedule groupSchedule)
        {
            return new Schedule()
            {
                Enabled = groupSchedule.Enabled
                , Entries = groupSchedule.Entries
                , ID = groupSchedule.ID
                , IsLightweight = groupSchedule.IsLightweight
                , Name = groupSchedule.Name
            };
        }

        /// <summary>
        /// Only these five properties are assigned on the new object; every other member keeps
        /// whatever the constructor gives it.
        /// </summary>
        public static GroupSchedule ToGroupSchedule(Schedule schedule)
        {
            return new GroupSchedule()
            {
                Enabled = schedule.Enabled
                , Entries = schedule.Entries
                , ID = schedule.ID
                , IsLightweight = schedule.IsLightweight
                , Name = schedule.Name
            };
        }
        #endregion 
    }
}
