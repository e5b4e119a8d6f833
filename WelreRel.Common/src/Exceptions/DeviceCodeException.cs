using System;

namespace WelreRel.Common.Exceptions
{
    /// <summary>
    /// Thrown when the device code doesn't pass
    /// standard tests. 
    /// </summary>
    public sealed class DeviceCodeException : ArgumentException
    {
        #region Construction
        /// <summary>
        /// Constructs a new DeviceCodeException using the specified message and inner exception.
        /// </summary>
        /// <param name="msg">Message describing this exception' cause.</param>
        /// <param name="innerException">InnerException leading to this DeviceCodeExpception.</param>
        public DeviceCodeException(string msg, Exception innerException)
            : base(msg, innerException)
        {

        }

        /// <summary>
        /// Constructs a new DeviceCodeException using the specified message.
        /// </summary>
        public DeviceCodeException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Constructs a new DeviceCodeException using the specified error message and name of paramater causing exception.
        /// </summary>
        /// <param name="msg">Exception message</param>
        /// <param name="arg">Name of paramater that cauesd exception</param>
        public DeviceCodeException(string msg, string arg)
            : base(msg, arg)
        { 
        }
        #endregion
    }
}
