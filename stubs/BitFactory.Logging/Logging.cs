// Stand-in for BitFactory.Logging, a third-party logging library that no package registry serves.
// It holds only the members WelreRel calls (014 Helpers/LogHelper.cs and the BitFactory*Wrapper
// classes); RollingFileLogger appends one line an entry to a file named after the entry's date.
using System;
using System.IO;

namespace BitFactory.Logging
{
    /// <summary>
    /// Severities from the lowest to the highest; an entry is written when it is at or above
    /// the logger's threshold.
    /// </summary>
    public enum LogSeverity
    {
        Debug,
        Info,
        Status,
        Warning,
        Error,
        Critical,
        Fatal
    }

    /// <summary>
    /// Decides whether an entry is passed on to the log.
    /// </summary>
    public abstract class LogEntryFilter
    {
        public abstract bool ShouldLog(LogSeverity severity, object aCategory, object anObject);
    }

    /// <summary>
    /// Passes every entry.
    /// </summary>
    public class LogEntryPassFilter : LogEntryFilter
    {
        public override bool ShouldLog(LogSeverity severity, object aCategory, object anObject)
        {
            return true;
        }
    }

    /// <summary>
    /// Base of the loggers: checks Enabled, the threshold and the filter before writing.
    /// </summary>
    public abstract class Logger
    {
        private bool _enabled = true;

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public LogEntryFilter Filter { get; set; }

        public LogSeverity SeverityThreshold { get; set; }

        public void LogDebug(object aCategory, object anObject) { Log(LogSeverity.Debug, aCategory, anObject); }

        public void LogInfo(object aCategory, object anObject) { Log(LogSeverity.Info, aCategory, anObject); }

        public void LogStatus(object aCategory, object anObject) { Log(LogSeverity.Status, aCategory, anObject); }

        public void LogWarning(object aCategory, object anObject) { Log(LogSeverity.Warning, aCategory, anObject); }

        public void LogError(object aCategory, object anObject) { Log(LogSeverity.Error, aCategory, anObject); }

        public void LogCritical(object aCategory, object anObject) { Log(LogSeverity.Critical, aCategory, anObject); }

        public void LogFatal(object aCategory, object anObject) { Log(LogSeverity.Fatal, aCategory, anObject); }

        private void Log(LogSeverity severity, object aCategory, object anObject)
        {
            if (!Enabled || severity < SeverityThreshold)
                return;
            if (Filter != null && !Filter.ShouldLog(severity, aCategory, anObject))
                return;
            WriteEntry(DateTime.Now, severity, aCategory, anObject);
        }

        protected abstract void WriteEntry(DateTime date, LogSeverity severity, object aCategory, object anObject);
    }

    /// <summary>
    /// Writes entries to a file whose name the roll-over strategy gives for the entry's date.
    /// </summary>
    public class RollingFileLogger : Logger
    {
        private readonly RollOverStrategy _strategy;
        private readonly object _padlock = new object();

        public RollingFileLogger(RollOverStrategy strategy)
        {
            _strategy = strategy;
        }

        protected override void WriteEntry(DateTime date, LogSeverity severity, object aCategory, object anObject)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", date, severity, aCategory, anObject, Environment.NewLine);
            lock (_padlock)
            {
                File.AppendAllText(_strategy.GetFileName(date), line);
            }
        }

        /// <summary>
        /// Names the file an entry goes to.
        /// </summary>
        public abstract class RollOverStrategy
        {
            public abstract string GetFileName(DateTime date);
        }

        /// <summary>
        /// One file a day: the date, in the given format, fills {0} of the path.
        /// </summary>
        public class RollOverDateStrategy : RollOverStrategy
        {
            private readonly string _fullPathFormat;
            private readonly string _dateFormat;

            public RollOverDateStrategy(string fullPathFormat, string dateFormat)
            {
                _fullPathFormat = fullPathFormat;
                _dateFormat = dateFormat;
            }

            public override string GetFileName(DateTime date)
            {
                return string.Format(_fullPathFormat, date.ToString(_dateFormat));
            }
        }
    }
}
