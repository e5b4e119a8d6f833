using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.Invocation.Engines
{
    #region - Device state result set - 

    /// <summary>
    /// Represents a set of single device state results.
    /// </summary>
    public class DeviceStateResultSet
    {
        /// <summary>
        /// Set to true if at least one state mismatch (value is false) was found in the result set.
        /// </summary>
        public bool AtLeastOneStateMismatch;

        /// <summary>
        /// Collection of individual results for each device state validated.
        /// </summary>
        public ICollection<DeviceStateResult> Entries;

    }

    /// <summary>
    /// Represents a single result for a given device state that has been validated.
    /// </summary>
    public class DeviceStateResult
    {
        /// <summary>
        /// The device expected to be in this given state.
        /// </summary>
        public Device Device;

        /// <summary>
        /// The state the device is expected to me in.
        /// </summary>
        public DeviceStateContainer? ExpectedState;

        /// <summary>
        /// Set to true if the actual state of the device matches the expected state, otherwise false.
        /// If the specified DeviceStateContainer type is highlevel and the inner content does full reporting by the plugin
        /// integration, the content is compare as well to ensure a match (eg dim level).
        /// </summary>
        public bool StateMatch;

        /// <summary>
        /// Set to true if the state mismatch result is ignored due to the state lock on the device
        /// has been released (timeout).
        /// </summary>
        public bool DisregardDueToStateLock;

        /// <summary>
        /// Set to true if the action has effectively been cancelled by user interaction via manual override.
        /// </summary>
        public bool SemiAutoModeCancelled;

        /// <summary>
        /// Metadata for this action, as received from the entity model.
        /// </summary>
        public ActionMetadata Metadata;
    }
    #endregion
}
