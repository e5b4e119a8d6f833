using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.Monitoring
{
    /// <summary>
    /// All five members are required, so deserializing a message that lacks any of them fails. The
    /// wire name of NativeID is "NativeId", which a property rename leaves unchanged.
    /// </summary>
    [DataContract(Name = "NativeSensorEvent", Namespace = "http://WelreRel.Common/Entities/2011/05")]
    public sealed class NativeSensorEvent : NativeEntityEvent
    {
        /// <summary>
        /// Value of the sensor/sensor event.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Value")]
        public string Value { get; set; }

        /// <summary>
        /// Protocol of the sensor.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// Model of the sensor.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Model")]
        public string Model { get; set; }

        /// <summary>
        /// Native device ID.
        /// </summary>
        [DataMember(IsRequired = true, Name = "NativeId")]
        public string NativeID { get; set; }

        /// <summary>
        /// Type of sensor
        /// </summary>
        /// <seealso cref="SensorType"/>
        [DataMember(IsRequired = true, Name = "Type")]
        public SensorType Type { get; set; }

        public NativeSensorEvent()
        {
        }
    }
}
