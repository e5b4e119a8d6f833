using System;

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
    /// <summary>
    /// Thrown when the platform (the TellStick through telldus-core) fails to perform an action.
    /// The severity tells whether the failure is a passing one worth a postponed retry.
    /// </summary>
    public class PlatformStateException : Exception
    {
        /// <summary>
        /// How serious a platform failure is.
        /// </summary>
        public enum ExceptionSeverity
        {
            /// <summary>
            /// A passing failure, such as no connection to the driver service; the action may be retried.
            /// </summary>
            InternalWarning,
            Critical
        }

        public PlatformStateException(string msg) : this(msg, ExceptionSeverity.Critical) { }

        public PlatformStateException(string msg, ExceptionSeverity severity) : base(msg)
        {
            Severity = severity;
        }

        public ExceptionSeverity Severity { get; private set; }
    }
}
