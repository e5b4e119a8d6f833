using System;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A data storage class for the consumption of a device.
    /// </summary>
    public class DeviceConsumptionEntry : IdentifiableEntity<int>
    {
        #region Members

        /// <summary>
        /// The device.
        /// </summary>
        public Device Device;

        /// <summary>
        /// The consumption in kwh.
        /// </summary>
        public decimal TotalKwh;

        /// <summary>
        /// The last device state.
        /// </summary>
        public DeviceState LastState;

        /// <summary>
        /// The last dim level.
        /// </summary>
        public int? LastDimLvl;

        /// <summary>
        /// The last timestamp at which the device state was known.
        /// </summary>
        public DateTime? LastTimestamp;
        /// <summary>
        /// Gets or sets the date on which the calculation of the consumption was started.
        /// </summary>
        public DateTime? CalculationStarted;

        #endregion
    }
}
