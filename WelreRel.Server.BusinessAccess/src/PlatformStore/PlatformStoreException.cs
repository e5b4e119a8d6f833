/*
 * An InvalidOperationException subtype carrying a message and an optional inner exception, so
 * existing InvalidOperationException handlers also catch it.
 */
using System;

namespace WelreRel.Server.BusinessAccess.PlatformStore
{
    public class PlatformStoreException : InvalidOperationException
    {
        public PlatformStoreException(string msg) : base(msg) { }
        public PlatformStoreException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
