using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.Monitoring
{
    [DataContract(Name = "NativeDeviceEvent", Namespace = "http://WelreRel.Common/Entities/2011/05")]
    public class NativeDeviceEvent : NativeEntityEvent
    {
        // Should be set in this way: "ModifiedProperty:PropertyName:OldValue:NewValue"
        public const string PARAMETER_NAME__MODIFIED_PROPERTY = "ModifiedProperty";
        /// <summary>
        /// Name under which FeaturedDimLevel is kept in the parameter store rather than as its own
        /// data member.
        /// </summary>
        public const string PARAMETER_NAME__FEATURED_DIM_LEVEL = "FeatDimLvl";

        #region "Fields & Properties"
        /// <summary>
        /// Gets or sets the device's native (unique code) identification.
        /// </summary>
        [DataMember(Name = "NativeId", IsRequired = true)]
        public string NativeID { get; set; }

        /// <summary>
        /// Gets or sets the featured event that indicates what operation that was really performed causing this change, i.e. ON, OFF, DIM or CHANGED. Used for reporting purposes.
        /// </summary>
        [DataMember(Name = "FeatEvt", IsRequired = false)]
        public DeviceFeature? FeaturedEvent { get; set; }

        [DataMember(Name = "Operation", IsRequired = true)]
        public EntityOperationType Operation { get; set; }

        /// <summary>
        /// Treats a missing device or an ID of zero or below as a device not yet stored.
        /// </summary>
        public bool ExistingDevice { get { return Device != null && Device.ID > 0; } }

        [DataMember(IsRequired = false, Name = "Device")]
        public Device Device { get; set; }

        /// <summary>
        /// Not a data member itself; it travels inside Parameters under "FeatDimLvl", and null
        /// means no level was recorded.
        /// </summary>
        public int? FeaturedDimLevel
        {
            get { return InternalParamStore.GetIntParamValue(PARAMETER_NAME__FEATURED_DIM_LEVEL, (int?)null); }
            set { InternalParamStore.SetIntParamValue(PARAMETER_NAME__FEATURED_DIM_LEVEL, value); }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(base.ToString());
            // Removes the base's closing bracket so these fields land inside the same brackets,
            // e.g. "[ID:5,...,Operation:X]".
            if (sb[sb.Length - 1].Equals(']'))
                sb.Length -= 1;

            // Append 'NativeID' value
            sb.Append(",NativeID:");
            sb.Append(NativeID == null ? "N/A" : NativeID);

            // Append 'FeaturedEvent'
            sb.Append(",FeatEvt:");
            sb.Append(FeaturedEvent.HasValue ? FeaturedEvent.Value.ToString() : "N/A");

            // Append 'FeaturedDimLevel'
            sb.Append(",FeatDimLvl:");
            sb.Append(FeaturedDimLevel.HasValue ? FeaturedDimLevel.Value.ToString() : "N/A");

            // Append 'Operation' value
            sb.Append(",Operation:");
            sb.Append(Operation.ToString());
            
            // Finish off ToString() once content has been added
            sb.Append("]");

            return sb.ToString();
        }
        #endregion
    }
}
