using System.Linq;

namespace WelreRel.Common.Entities
{
    public enum ActionOriginType
    {
        /// <summary>
        /// The first member, so it is the default value of this enum and of ActionMetadata.Origin.
        /// </summary>
        Unknown,

        /// <summary>
        /// A action which was triggered via another WelreRel application via the REST/JSON api.
        /// </summary>
        REST,

        /// <summary>
        /// A action which was triggered via another WelreRel application via the WCF/SOAP api.
        /// </summary>
        WCF,

        /// <summary>
        /// A action which was triggered by the timeline service.
        /// </summary>
        Timeline,

        /// <summary>
        /// A action which was triggered by a notification from external hardware.
        /// </summary>
        NotificationFromExternal,

        /// <summary>
        /// A action triggered via a state diff detection. In this case an application read another state from a device then the state cached by the Triggerior service.
        /// </summary>
        StateDiffDetection,
    }
}
