using System;
using System.Runtime.Serialization;

using BitFactory.Logging;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Provides summary data about the consumption of a device
    /// </summary>
    [DataContract(Name = "DeviceConsumptionSummary", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class DeviceConsumptionSummary : IdentifiableEntity<int>
    {
        #region Members

        /// <summary>
        /// Gets or sets the device to which the consumption data belongs
        /// </summary>
        [DataMember(IsRequired = true, Name = "Device")]
        public Device Device;

        /// <summary>
        /// Gets or sets the total consumption in kWh
        /// </summary>
        [DataMember(IsRequired = true, Name = "TotalKwh")]
        public decimal TotalKwh;

        /// <summary>
        /// Gets or sets the date of the last consumption data stored
        /// </summary>
        /// <remarks>
        /// If the value is null there are no consumption data available
        /// </remarks>
        [DataMember(IsRequired = true, Name = "LastDataStored")]
        public DateTime? LastDataStored;
        
        /// <summary>
        /// Gets or sets the date on which the calculation of the consumption was started.
        /// </summary>
        [DataMember(IsRequired = true, Name = "CalculationStarted")]
        public DateTime? CalculationStarted;

        #endregion
    }
}
