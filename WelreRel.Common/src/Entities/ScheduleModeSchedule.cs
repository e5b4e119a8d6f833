using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Schedule mode schedule assignment
    /// </summary>
    [DataContract(Name = "ScheduleModeSchedule", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class ScheduleModeSchedule : IdentifiableEntity<string>
    {
        #region Members

        /// <summary>
        /// Gets or sets the id of the schedule mode
        /// </summary>
        [DataMember]
        public int ScheduleModeId { get; set; }

        /// <summary>
        /// Gets or sets the schedule id.
        /// </summary>
        [DataMember]
        public int ScheduleId { get; set; }

        #endregion

    }
}
