/*
 * Defines the sealed exception that decoders attach to a message, with a message and an optional
 * inner cause.
 */
using System;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
	public sealed class DecodingException : Exception
	{
	    public DecodingException(string message) : base(message) { }

        public DecodingException(string message, Exception innerException) : base(message, innerException) { }
	}
}
