using System;

namespace WelreRel.Common.Entities.Monitoring
{
    /// <summary>
    /// A event which represents a raw native response. Example for an event could be a X10 response.
    /// </summary>
    public sealed class NativeRawStringEvent
    {
        /// <summary>
        /// The raw string.
        /// </summary>
        public string RawString;

        /// <summary>
        /// When the event happened.
        /// </summary>
        public DateTime Timestamp;
    }
}
