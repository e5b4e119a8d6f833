using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Schedule device assignment
    /// </summary>
    [DataContract(Name = "ScheduleDevice", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class ScheduleDevice : IdentifiableEntity<string>
    {
        #region Members

        /// <summary>
        /// Gets or sets the id of the device
        /// </summary>
        [DataMember]
        public int DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the schedule id.
        /// </summary>
        [DataMember]
        public int ScheduleId { get; set; }

        #endregion
    }
}
