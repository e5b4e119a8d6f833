/*
 * An exception type whose only constructor forwards a message to System.Exception.
 */
using System;

namespace WelreRel.Common.SunCalc.Helpers
{
  public sealed class TimeZoneAndLongitudeIncompatibleException : System.Exception
  {
    public TimeZoneAndLongitudeIncompatibleException(string msg)
      : base(msg)
    {
    }
  }
}
