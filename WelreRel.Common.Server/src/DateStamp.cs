/*
 * Exposes a fixed build timestamp, parsed once from an embedded string.
 */
using System;

namespace WelreRel.Common.Server
{
    public static class DateStamp  {
        public static readonly DateTime BuildTime = DateTime.Parse("2011-11-14 23:05:15,20".Substring(0, 19));
    }
}
