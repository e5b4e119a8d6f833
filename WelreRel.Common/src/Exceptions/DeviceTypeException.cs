using System;

namespace WelreRel.Common.Exceptions
{
    /// <summary>
    /// Defines an exception occurring when a device type has been accessed incorrectly
    /// or a requested type wasn't found.
    /// </summary>
    public sealed class DeviceTypeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceTypeException"/> class
        /// with its <see cref="Exception.Message"/> and <see cref="Exception.InnerException"/>.
        /// </summary>
        /// <param name="msg">The message of the exception.</param>
        /// <param name="innerException">The inner exception thrown.</param>
        public DeviceTypeException(string msg, Exception innerException) : base(msg, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceTypeException"/> class
        /// with its <see cref="Exception.Message"/>.
        /// </summary>
        /// <param name="msg">The message of the exception.</param>
        public DeviceTypeException(string msg)
            : base(msg)
        {
        }
    }
}
