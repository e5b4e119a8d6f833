/*
 * Exception that carries a message and, through the second constructor, the inner exception that
 * caused it, both passed straight to the Exception base.
 */
using System;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Defines an exception for the WelreRelEntityPool.
    /// </summary>
    public sealed class WelreRelEntityPoolException : Exception
    {
        public WelreRelEntityPoolException(string msg) : base(msg)
        {
            
        }

        public WelreRelEntityPoolException(string msg, Exception innerException) : base(msg, innerException)
        {

        }
    }
}
