using System;

namespace WelreRel.Wrappers.RFXCom.Entities
{
    /// <summary>
    /// Defines high-level entity, used to communicate with transceiver, that is having some magic (non-data) header bytes.
    /// </summary>
    public abstract class RFXEntity
    {
        /// <summary>
        /// Gets or sets the sensor identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public virtual byte ID { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public virtual DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the protocol number aka subtype.
        /// </summary>
        /// <value>
        /// The protocol number aka subtype.
        /// </value>
        public virtual object SubType { get; set; }
    }
}
