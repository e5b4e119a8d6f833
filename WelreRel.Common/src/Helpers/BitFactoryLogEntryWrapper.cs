/*
 * A plain holder for one log entry's time, severity, category and text, with no behaviour of its
 * own.
 */
#region

using System;
using BitFactory.Logging;

#endregion

namespace WelreRel.Common.Helpers
{
    public sealed class BitFactoryLogEntryWrapper
    {
        #region public properties

        public DateTime Date { get; set; }
        public LogSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Information { get; set; }

        #endregion
    }
}
