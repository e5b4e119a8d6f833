using System;
using System.Collections.Generic;
using System.Linq;
using BitFactory.Logging;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Wraps a <see cref="BitFactory.Logging.RollingFileLogger"/> to extend functionality.
    /// </summary>
    public sealed class BitFactoryLogWrapper
    {
        /// <summary>
        /// Holds the RollingFileLogger handed to the constructor; every Log method calls it
        /// directly, so a null logger makes those calls throw before anything is queued.
        /// </summary>
        private Logger _logger;
        /// <summary>
        /// Keeps at most 500 of the latest entries in memory for LoggedEntries. Debug entries are
        /// never added, so a debug-heavy run does not push real events out.
        /// </summary>
        private LimitedQueue<BitFactoryLogEntryWrapper> _logQueue = new LimitedQueue<BitFactoryLogEntryWrapper>(500);

        public BitFactoryLogWrapper(RollingFileLogger logger)
        {
           _logger = logger;
        }

        #region LOG METHODS
        /// <summary>
        /// Logs an entry with LogSeverity = Info to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogInfo(object aCategory, object anObject)
        {
            // The file write comes first and sits outside the try, so a failure in the library
            // still reaches the caller, while a failure building the queued copy is swallowed.
            _logger.LogInfo(aCategory, anObject);
            try
            {
                // Null category or object is stored as "N/A"; the time is the local time at
                // queueing, not the library's own entry time.
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Info
                });
            }
            catch
            {
                //Just swallow.
            }
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Warning to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogWarning(object aCategory, object anObject)
        {
            _logger.LogWarning(aCategory, anObject);
            try
            {
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Warning
                });
            }
            catch
            {
                //Just swallow.
            }
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Error to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogError(object aCategory, object anObject)
        {
            _logger.LogError(aCategory, anObject);
            try
            {
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Error
                });
            }
            catch
            {
                //Just swallow.
            }
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Debug to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogDebug(object aCategory, object anObject)
        {
            // Debug goes only to the file and is kept out of the in-memory queue, unlike every
            // other severity.
            _logger.LogDebug(aCategory, anObject);
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Fatal to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogFatal(object aCategory, object anObject)
        {
            _logger.LogFatal(aCategory, anObject);
            try
            {
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Fatal
                });
            }
            catch
            {
                //Just swallow.
            }
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Status to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogStatus(object aCategory, object anObject)
        {
            _logger.LogStatus(aCategory, anObject);
            try
            {
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Status
                });
            }
            catch
            {
                //Just swallow.
            }
        }

        /// <summary>
        /// Logs an entry with LogSeverity = Critical to the log file.
        /// </summary>
        /// <param name="aCategory">The category of the log entry.</param>
        /// <param name="anObject">The object that the log entry is to contain.</param>
        public void LogCritical(object aCategory, object anObject)
        {
            _logger.LogCritical(aCategory, anObject);
            try
            {
                _logQueue.Enqueue(new BitFactoryLogEntryWrapper()
                {
                    Category = aCategory == null ? "N/A" : aCategory.ToString(),
                    Date = DateTime.Now,
                    Information = anObject == null ? "N/A" : anObject.ToString(),
                    Severity = LogSeverity.Critical
                });
            }
            catch
            {
                //Just swallow.
            }
        }
        #endregion LOG METHODS


        /// <summary>
        /// Gets the Internal logger. Might not be set at all.
        /// </summary>
        public Logger InternalLogger { get { return _logger; } }

        /// <summary>
        /// Gets a list of all log entries.
        /// </summary>
        public List<BitFactoryLogEntryWrapper> LoggedEntries { get { return _logQueue.ToList(); } }

        /// <summary>
        /// Gets whether or not logging is enabled.
        /// </summary>
        public bool Enabled
        {
            // False when no internal logger is set, so callers can check this before logging
            // without a null test of their own.
            get { return InternalLogger != null && InternalLogger.Enabled; }
        }
    }


}
