using System;

namespace WelreRel.Wrappers.RFXCom
{
    /// <summary>
    /// Used to specify that an exception came from the RFXCom wrapper library.
    /// </summary>
    public class RFXComException : Exception
    {
        /// <summary>
        /// Creates a new instance of RFXComException with the specified <see cref="System.String"/>.
        /// </summary>
        /// <param name="msg">The message</param>
        public RFXComException(String msg) : base(msg)
        {

        }
    }
}
