using System;

namespace WelreRel.Common.Exceptions
{
    /// <summary>
    /// Exception thrown when some kind of <see cref="WelreRel.Common.Entity"/> fails it's data checking.
    /// </summary>
    public sealed class EntityDataException : System.Exception
    {
        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="msg">Message for exception.</param>
        /// <param name="innerException">The inner exception.</param>
        public EntityDataException(string msg, System.Exception innerException) : base(msg,innerException) 
        {
        }

        /// <summary>
        /// Exception constructor
        /// </summary>
        /// <param name="msg">Message for exception.</param>
        public EntityDataException(string msg)
            : base(msg) 
        {
        }
    }
}
