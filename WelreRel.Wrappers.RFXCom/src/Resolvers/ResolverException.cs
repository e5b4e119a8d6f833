/*
 * Exception the temperature and UV decoders catch and wrap in a DecodingException.
 */
using System;

namespace WelreRel.Wrappers.RFXCom.Resolvers
{
    class ResolverException : Exception
    {
        public ResolverException(string message)
            : base(message)
        {
        }
    }
}
