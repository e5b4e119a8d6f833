using System;

namespace WelreRel.Common.Exceptions
{
    /// <summary>
    /// A exception which indicates a internal program error.
    /// </summary>
    public sealed class InternalOperationException : Exception
    {
        /// <summary>
        /// Keeps the causing exception as InnerException so the original stack trace is preserved.
        /// </summary>
        public InternalOperationException(string msg, Exception ex)
            : base(msg, ex)
        {
        }
    }
}
