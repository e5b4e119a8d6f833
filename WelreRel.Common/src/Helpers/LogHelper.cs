using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using BitFactory.Logging;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Helper class for BitFactory logger. Needs to be initialized before use.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// The GLOBAL_PAD_LOCK constant
        /// </summary>
        private const string
            GLOBAL_PAD_LOCK = "GlobalPadLock";

        /// <summary>
        /// The _current file name
        /// </summary>
        private static string _currentFileName = null;/// <summary>
        /// The _logger
        /// </summary>
        private static BitFactoryLogWrapper _logger;
        /// <summary>
        /// The _path
        /// </summary>
        private static string _path;
        /// <summary>
        /// The _last clean of log files
        /// </summary>
        private static DateTime _lastCleanOfLogFiles = DateTime.MinValue;


        /// <summary>
        /// Gets whether or not the helper is ready for logging.
        /// </summary>
        public static bool IsInitialized
        {
            // Only tells whether a logger exists; reading Logger creates one anyway, so this is
            // the only way to check without initializing.
            get { return _logger != null; }
        }

        #region LogLockTaken
       /// <summary>
       /// Logs that a lock has been encountered in specified method.
       /// </summary>
       /// <param name="loggedMethod">The method where the lock is encountered.</param>
        public static void LogLockTaken(MethodBase loggedMethod)
        {
            LogLockTaken(loggedMethod, GLOBAL_PAD_LOCK);
        } 
        #endregion

        #region LogLockTaken2
        /// <summary>
        /// Logs that a lock has been encountered in specified method.
        /// </summary>
        /// <param name="loggedMethod">The method where the lock is encountered.</param>
        /// <param name="lockName">The lock name.</param>
        public static void LogLockTaken(MethodBase loggedMethod, string lockName)
        {
            DateTime dt = DateTime.Now;
            CultureInfo icp = CultureInfo.InvariantCulture;
            // Invariant culture keeps the time text the same on every machine, e.g. "14:05:09.12";
            // FFF drops trailing zeros.
            string dts = dt.ToString("HH:mm:ss.FFF", icp);
            if (Logger != null)
            {
                // The counter dictionary is shared by all threads; the read, increment and write
                // back must happen under one lock or concurrent calls lose counts.
                lock (_lockDictLock)
                {
                    int lockCount = 0;
                    bool foundLockName = _lockDict.ContainsKey(lockName);
                    if (foundLockName)
                        lockCount = _lockDict[lockName];
                    lockCount++;
                    // Placeholder {3} is the count and {2} the method name, so the argument order
                    // differs from the text order on purpose.
                    Logger.LogInfo("LockSmith", string.Format("{0} taken at {1}, now holds {3} locks, locked by method {2}.", lockName, dts, loggedMethod.Name, lockCount));
                    _lockDict[lockName] = lockCount;
                }
            }
        } 
        #endregion

        #region LogLockReleased
        /// <summary>
        /// Logs that a lock has been released in specified method.
        /// </summary>
        /// <param name="loggedMethod">The method where the lock is encountered.</param>
        public static void LogLockReleased(MethodBase loggedMethod)
        {
            LogLockReleased(loggedMethod, GLOBAL_PAD_LOCK);
        } 
        #endregion

        #region LogLockReleased2
        /// <summary>
        /// Logs that a lock has been released in specified method.
        /// </summary>
        /// <param name="loggedMethod">The method where the lock is encountered.</param>
        /// <param name="lockName">The lock name.</param>
        public static void LogLockReleased(MethodBase loggedMethod, string lockName)
        {
            DateTime dt = DateTime.Now;
            CultureInfo icp = CultureInfo.InvariantCulture;
            string dts = dt.ToString("HH:mm:ss.FFF", icp);
            if (Logger != null)
            {
                lock (_lockDictLock)
                {
                    int lockCount = 0;
                    bool foundLockName = _lockDict.ContainsKey(lockName);
                    if (foundLockName)
                        lockCount = _lockDict[lockName];
                    // An unknown lock name starts at zero, so a release without a matching take
                    // records -1 rather than failing.
                    lockCount--;
                    Logger.LogInfo("LockSmith", string.Format("{0} released {1}, now holds {3} locks, released by method {2}.", lockName, dts, loggedMethod.Name, lockCount));
                    _lockDict[lockName] = lockCount;
                }
            }
        } 
        #endregion

        /// <summary>
        /// The _lock dictionary lock
        /// </summary>
        private static readonly object _lockDictLock = new object();
        /// <summary>
        /// The _lock dictionary
        /// </summary>
        private static Dictionary<string, int> _lockDict = new Dictionary<string, int>();

        #region Inner Classes
        /// <summary>
        /// Provides mechanisms to keep track of logging allowance per time interval
        /// </summary>
        public class LogAllowanceBag
	    {
            /// <summary>
            /// When <see cref="AllowedToLog(Type)"/> is called without specified TimeSpan this is the default value for the decision.
            /// </summary>
            public static readonly TimeSpan DefaultInterval = new TimeSpan(0, 10, 0);

            /// <summary>
            /// The internal bag for this instance.
            /// </summary>
		    private Hashtable _bag = new Hashtable();

            /// <summary>
            /// Test whether or not we are allowed to log with default time interval.
            /// </summary>
            /// <param name="type">The type to check. The value cannot be null.</param>
            /// <returns>True when allowed to log, false when not.</returns>
            public bool AllowedToLog(Type type)
            {
                // Calls without an id all share the "NOSPECIFIED" id, so they throttle one another
                // within a type.
                return AllowedToLog(type, "NOSPECIFIED", DefaultInterval);
            }

            /// <summary>
            /// Test whether or not we are allowed to log with default time interval.
            /// </summary>
            /// <param name="type">The type to check.</param>
            /// <param name="id">Specify this id when the type is about to log it's favorite instance.</param>
            /// <returns>True when allowed to log, false when not.</returns>
            public bool AllowedToLog(Type type, object id)
            {
                return AllowedToLog(type, id, DefaultInterval);
            }

            /// <summary>
            /// Test whether or not we are allowed to log.
            /// </summary>
            /// <param name="type">The type to check. The value cannot be null.</param>
            /// <param name="id">Specify this id when the type is about to log it's favorite instance.</param>
            /// <param name="intervals">The amount of <see cref="System.TimeSpan"/> that must have passed since last call.</param>
            /// <returns>True when allowed to log, false when not.</returns>
            public bool AllowedToLog(Type type, object id, TimeSpan intervals)
            {
                try
                {
                    // A key never signalled has no entry and falls through to allow logging.
                    object o = _bag[GetKey(type, id)];
                    if (o != null && o is LogAllowanceBagEntry)
                    {
                        // Allowed only once the stored deadline has strictly passed, e.g.
                        // signalled at 12:00 with the default interval means allowed again after
                        // 12:10.
                        return DateTime.Now.Ticks > ((LogAllowanceBagEntry)o).TicksToPass;
                    }
                }
                catch (Exception exc)
                {
                    // A null type makes GetKey throw; this reports the fault and still allows
                    // logging instead of blocking the caller.
                    LogHelper.Logger.LogError(Constants.LOG_CATEGORY__HELPER_OPERATION,
                            string.Format("Failed to signalized log event. Type is {0}, id is {1}. Error: {2}", type == null ? "N/A" : type.FullName, id == null ? "N/A" : id, LogHelper.BuildExceptionString(exc)));
                }
                return true;
            }


            /// <summary>
            /// Tells following calls to <see cref="AllowedToLog(Type)"/> that a log event just occurred and that they should delay their log event.
            /// </summary>
            /// <param name="type">The type to signalize. The value cannot be null.</param>
            public void SignalizeLogged(Type type)
            {
                SignalizeLogged(type, "NOSPECIFIED", DefaultInterval);
            }

            /// <summary>
            /// Tells following calls to <see cref="AllowedToLog(Type)"/> that a log event just occurred and that they should delay their log event.
            /// </summary>
            /// <param name="type">The type to signalize.</param>
            /// <param name="id">Specify this id when the type is about to log it's favorite instance.</param>
            public void SignalizeLogged(Type type, object id)
            {
                SignalizeLogged(type, id, DefaultInterval);
            }

            /// <summary>
            /// Tells following calls to <see cref="AllowedToLog(Type)"/> that a log event just occurred and that they should delay their log event.
            /// </summary>
            /// <param name="type">The type to signalize. The value cannot be null.</param>
            /// <param name="id">Specify this id when the type is about to log it's favorite instance.</param>
            /// <param name="timeUntilNextPossibleLog">The amount of time until next possible log.</param>
            public void SignalizeLogged(Type type, object id, TimeSpan timeUntilNextPossibleLog)
            {
                try
                {
                    string key = GetKey(type, id);
                    object o = _bag[key];
                    if (o != null && o is LogAllowanceBagEntry)
                    {
                        LogAllowanceBagEntry le = (LogAllowanceBagEntry)o;
                        le.LastLog = DateTime.Now;
                        // The entry is a struct, so the changed copy must be written back into the
                        // table or the new deadline is lost.
                        le.TicksToPass = le.LastLog.Ticks + timeUntilNextPossibleLog.Ticks;
                        _bag[key] = le;
                    }
                    else
                    {
                        LogAllowanceBagEntry lae = new LogAllowanceBagEntry()
                        {
                            LastLog = DateTime.Now, 
                            TicksToPass = DateTime.Now.Ticks + timeUntilNextPossibleLog.Ticks
                        };
                        // Add throws if another thread inserted the same key after the lookup; the
                        // catch below logs that as an error.
                        _bag.Add(key, lae);
                    }
                    if (LogHelper.DebugLogging)
                    {
                        LogHelper.Logger.LogDebug(Constants.LOG_CATEGORY__HELPER_OPERATION,
                            string.Format("Logging for this entity with key {1} may be postponed until {0}.", DateTime.Now.Add(timeUntilNextPossibleLog), key));
                    }
                }
                catch (Exception exc)
                {
                    LogHelper.Logger.LogError(Constants.LOG_CATEGORY__HELPER_OPERATION,
                            string.Format("Failed to signalized log event. Type is {0}, id is {1}. Error: {2}", type == null ? "N/A" : type.FullName, id == null ? "N/A" : id, LogHelper.BuildExceptionString(exc)));
                }
            }

            /// <summary>
            /// Gets the key from the type and id.
            /// </summary>
            /// <param name="t">type whos fullname will be used.</param>
            /// <param name="id">id that will cling to the end of type fullname + _</param>
            /// <returns>The key to use with the hashtable _bag.</returns>
            private string GetKey(Type t, object id)
            {
                // Key is type full name, an underscore and the id text, e.g. "Ns.Foo_NOSPECIFIED";
                // a null id throws here.
                return t.FullName + "_" + id.ToString();
            }
	    }
        /// <summary>
        /// Struct for bag entry in <see cref="LogAllowanceBag"/>
        /// </summary>
        public struct LogAllowanceBagEntry
        {
            /// <summary>
            /// When last logging occurred.
            /// </summary>
            public DateTime LastLog;
            /// <summary>
            /// When it is allowed to log again.
            /// </summary>
            public long TicksToPass;
        }
        #endregion Inner Classes
        /// <summary>
        /// The logger.
        /// </summary>
        public static BitFactoryLogWrapper Logger
        {
            get
            {
                // First use sets the logger up; every later read also checks whether old log files
                // are due for removal.
                if (_logger == null)
                    Initialize();
                else if (TimeToCleanOldLogFiles)
                {
                    // Cleanup runs on the thread reading Logger, so that read can spend time on
                    // file deletion at most about once a day.
                    CleanOldLogFiles();
                }
                return _logger;
            }
        }

        #region Properties
        /// <summary>
        /// Gets whether or not debug logging is allowed.
        /// </summary>
        public static bool DebugLogging
        {
            get { return _debugLogging; }
        }
        /// <summary>
        /// Specifies whether or not enough time has passed since <see cref="_lastCleanOfLogFiles"/>
        /// </summary>
        private static bool TimeToCleanOldLogFiles
        {
            get {
                // More than one full day since the last cleanup. The start value of MinValue makes
                // the first check true, but the first read initializes instead of cleaning.
                return new TimeSpan(DateTime.Now.Ticks - _lastCleanOfLogFiles.Ticks).TotalDays > 1;
            }
        }
        /// <summary>
        /// Gets the handler for this instance.
        /// </summary>
        public static LogAllowanceBag AllowanceBag
        {
            get
            {
                // Created on first use without a lock, so two threads at once may each build a bag
                // and one set of throttle entries is lost.
                if (_logAllowanceBag == null)
                {
                    if (DebugLogging)
                    {
                        Logger.LogDebug(Constants.LOG_CATEGORY__HELPER_OPERATION, "Initializing log allowance bag.");
                    }
                    _logAllowanceBag = new LogAllowanceBag();
                }
                return _logAllowanceBag;
            }
        } 
        #endregion
        
        #region Methods
        /// <summary>
        /// Decides whether or not debug logging will be allowed.
        /// </summary>
        private static bool _debugLogging = false;
        /// <summary>
        /// The _log allowance bag.
        /// </summary>
        private static LogAllowanceBag _logAllowanceBag;
        /// <summary>
        /// The GetExpectedPath method
        /// </summary>
        /// <returns>A string value</returns>
        private static string GetExpectedPath()
        {
            // Computed once and cached; later changes to the code base path are not picked up.
            if (_path == null)
                _path = ConfigHelper.GetCodeBasePath() + Path.DirectorySeparatorChar + "Log";
            return _path;
        }


        /// <summary>
        /// The GetExpectedFileName method
        /// </summary>
        /// <returns>A string value</returns>
        private static string GetExpectedFileName()
        {
            // PadLeft(2) gives e.g. "20240305" for 5 March; it matches the "yyyyMMdd" name the
            // rolling strategy writes.
            return "WelreRel Server Components Log " + DateTime.Today.Year.ToString().PadLeft(2, '0') + DateTime.Today.Month.ToString().PadLeft(2, '0') + DateTime.Today.Day.ToString().PadLeft(2, '0') + ".txt";
        }


        /// <summary>
        /// Reinitializes the logger.
        /// </summary>
        private static void ReInitializeLogger()
        {
            XmlNode configurationSection = ConfigHelper.GetSection("welreRel.common");
            string path = GetExpectedPath();
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            _currentFileName = GetExpectedFileName();
            // The {0} slot in the pattern takes the date in "yyyyMMdd", giving one file per day;
            // CleanOldLogFiles searches for the same name prefix.
            var rl = new RollingFileLogger.RollOverDateStrategy(path + Path.DirectorySeparatorChar + "WelreRel Server Components Log {0}.txt", "yyyyMMdd");
            
            _logger = new BitFactoryLogWrapper(new RollingFileLogger(rl));
            if (configurationSection != null)
            {
                string severity = configurationSection.GetValue("logSeverityThreshold");
                string logEnabled = configurationSection.GetValue("logEnabled");
                // A filter is set up in both branches, so the logger has one whether or not the
                // section exists.
                if (_logger.InternalLogger.Filter == null)
                {
                    _logger.InternalLogger.Filter = new LogEntryPassFilter();
                }

                if (logEnabled != null)
                {
                    bool enabled = true;
                    // On a failed parse TryParse leaves enabled false, so an unreadable value
                    // turns logging off, and the warning reports False.
                    bool couldparse = bool.TryParse(logEnabled, out enabled);
                    if (!couldparse)
                    {
                        string logthis = string.Format("Could not parse logEnabled in configuration section welreRel.common. Log enabled {0}.", enabled);
                        // This warning is written before Enabled is changed, so it is logged even
                        // when the value turns logging off.
                        _logger.LogWarning(Constants.LOG_CATEGORY__HELPER_OPERATION, logthis);
                        _logger.InternalLogger.Enabled = enabled;
                    }
                    else
                    {
                        _logger.InternalLogger.Enabled = enabled;
                    }
                }
                else
                {
                    string logthis = "Could not find logEnabled in configuration section welreRel.common. Log will be enabled.";
                    _logger.LogWarning(Constants.LOG_CATEGORY__HELPER_OPERATION, logthis);
                    _logger.InternalLogger.Enabled = true;
                }

                if (severity != null)
                {
                    // Debug is both the default and the fallback when parsing fails; a bad value
                    // therefore leaves the threshold at Debug while debug logging stays off.
                    LogSeverity ls = LogSeverity.Debug;
                    try
                    {
                        // Enum.Parse is case-sensitive here and also accepts numeric text.
                        ls = (LogSeverity)Enum.Parse(typeof(LogSeverity), severity);
                        // Debug logging is switched on only when the parsed threshold is exactly
                        // Debug.
                        _debugLogging = ls == LogSeverity.Debug;
                    }
                    catch
                    {
                        string logthis = string.Format("Invalid logSeverityThreshold. {0} is not a valid value. Severity threshold will be set to {1}.", severity, ls);
                        _logger.LogWarning(Constants.LOG_CATEGORY__HELPER_OPERATION, logthis);
                    }
                    _logger.InternalLogger.SeverityThreshold = ls;
                }
                else
                {
                    string logthis = string.Format("Could not find logSeverityThreshold in configuration section welreRel.common. Severity threshold will be set to {0}.", _logger.InternalLogger.SeverityThreshold);
                    _logger.LogWarning(Constants.LOG_CATEGORY__HELPER_OPERATION, logthis);
                }
            }
            else
            {
                if (_logger.InternalLogger.Filter == null)
                {
                    _logger.InternalLogger.Filter = new LogEntryPassFilter();
                }

                string logthis = "Could not find configuration section welreRel.common. The section is probably missing.";
                _logger.LogWarning(Constants.LOG_CATEGORY__HELPER_OPERATION, logthis);
            }
        }
        /// <summary>
        /// The CleanOldLogFiles method
        /// </summary>
        private static void CleanOldLogFiles()
        {
            // Only files with the log name prefix are checked; other files in the folder are never
            // deleted.
            string[] files = Directory.GetFiles(GetExpectedPath(), "WelreRel Server Components Log *.txt");
            for (int i = 0; i < files.Length; i++)
            {
                FileInfo fi = new FileInfo(files[i]);
                DateTime dt = fi.LastWriteTime;
                // Age is measured from the last write, so a file still written to within 14 days
                // is kept whatever its name date.
                if (dt.CompareTo(DateTime.Now.AddDays(-14)) < 0)
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch (IOException)
                    {
                        // A file in use is skipped and tried again at the next cleanup.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A file that may not be deleted is skipped and tried again at the next cleanup.
                    }
                }
            }
            // The time is set after every file is handled; a file that could not be deleted is
            // tried again at the next daily cleanup.
            _lastCleanOfLogFiles = DateTime.Now;
        }

        /// <summary>
        /// Initializes the logger.
        /// </summary>
        public static void Initialize()
        {
            ReInitializeLogger();
        }

        /// <summary>
        /// Uninitializes the logger.
        /// </summary>
        public static void Uninitialize()
        {
            // The next read of Logger builds a fresh logger from the configuration again.
            _logger = null;
        }


        /// <summary>
        /// The BuildDeviceString method
        /// </summary>
        /// <param name="d">The d</param>
        /// <returns>A string value</returns>
        public static string BuildDeviceString(Device d)
        {
            // Index {3} is the native id and {2} the code, matching the wording rather than the
            // argument order; a null device throws.
            return string.Format("Device with id {0}, name {1}, native id {3} and code {2}", d.ID, d.Name == null ? "N/A" : d.Name, d.DeviceCode == null ? "N/A" : d.DeviceCode, string.IsNullOrEmpty(d.NativeID) ? "N/A" : d.NativeID);
        }
        /// <summary>
        /// The BuildDeviceGroupString method
        /// </summary>
        /// <param name="deviceGroup">The deviceGroup</param>
        /// <returns>A string value</returns>
        public static string BuildDeviceGroupString(DeviceGroup deviceGroup)
        {
			// A null group is shown with id -1 and "(none)" instead of throwing.
			return string.Format("DeviceGroup with id {0} and name {1}", deviceGroup == null ? -1 : deviceGroup.ID, deviceGroup == null ? "(none)" : deviceGroup.Name == null ? "N/A" : deviceGroup.Name);
        }
        /// <summary>
        /// The BuildCallStackString method
        /// </summary>
        /// <param name="loggedMethod">The loggedMethod</param>
        /// <returns>A string value</returns>
        public static string BuildCallStackString(MethodBase loggedMethod)
        {
            StringBuilder props = new StringBuilder();
            // The trace is taken here, so the list starts with this method itself.
            var stackTrace = new StackTrace();
            StackFrame[] frames = stackTrace.GetFrames();
            props.Append(loggedMethod.Name);
            props.Append(" Call Stack:");
            props.Append(Environment.NewLine);
            foreach (StackFrame frame in frames)
            {
                props.Append(frame.GetMethod().Name);
                props.Append(Environment.NewLine);
            }
            return props.ToString();
        }
        /// <summary>
        /// The BuildScenarioString method
        /// </summary>
        /// <param name="s">The s</param>
        /// <returns>A string value</returns>
        public static string BuildScenarioString(Scenario s)
        {
            return string.Format("Scenario with id {0} and name {1}", s.ID, s.Name == null ? "N/A" : s.Name);
        }
        /// <summary>
        /// The BuildExceptionString method
        /// </summary>
        /// <param name="ex">The ex</param>
        /// <returns>A string value</returns>
        public static string BuildExceptionString(Exception ex)
        {
            // Puts the outermost exception type first, then each message by level, with only the
            // outermost stack trace at the end.
            return Environment.NewLine + ex.GetType().FullName + Environment.NewLine + BuildExceptionString(ex, 1);
        }
        /// <summary>
        /// The BuildExceptionString method
        /// </summary>
        /// <param name="ex">The ex</param>
        /// <param name="level">The level</param>
        /// <returns>A string value</returns>
        public static string BuildExceptionString(Exception ex, int level)
        {
            string returnString = string.Concat(Environment.NewLine, "Level ", level.ToString(), ") ", ex.Message);
            // Inner exceptions are followed down the chain, each one level deeper, e.g. "Level 1)
            // ... Level 2) ...".
            if (ex.InnerException != null)
                returnString += " " + BuildExceptionString(ex.InnerException, level + 1);
            if (level == 1)
            {
                if (ex.StackTrace != null)
                    returnString = string.Concat(returnString, Environment.NewLine, Environment.NewLine, "StackTrace for Level 1:", Environment.NewLine, ex.StackTrace);
            }
            return returnString;
        }
        #endregion
    }

}
