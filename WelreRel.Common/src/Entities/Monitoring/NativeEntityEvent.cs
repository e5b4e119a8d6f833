/*
 * Abstract base for native events. It adds child events, an optional processing condition and a
 * required expiry time to the monitorable fields.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WelreRel.Common.Entities.Monitoring
{
    /// <summary>
    /// The KnownType entries let the data contract serializer read and write the three derived
    /// event types wherever a NativeEntityEvent is declared, including inside Children.
    /// </summary>
    [DataContract]
    [KnownType(typeof (NativeDeviceEvent))]
    [KnownType(typeof (NativeSensorEvent))]
    [KnownType(typeof (NativeRawEvent))]
    public abstract class NativeEntityEvent :
        WelreRel.Common.Entities.Monitoring.Abstract.IdentifiableMonitorable<int>
    {
        #region "Public properties"
        [DataMember(IsRequired = false, Name = "Children")]
        public List<NativeEntityEvent> Children { get; set; }

        [DataMember(IsRequired = false, Name = "ProcCondType")]
        public EventProcessingConditionType ProcessingConditionType { get; set; }

        [DataMember(IsRequired = false, Name = "ProcCondValue")]
        public string ProcessingConditionValue { get; set; }

        [DataMember(IsRequired = true, Name = "Expires")]
        public DateTime Expires { get; set; }
        #endregion
    }
}
