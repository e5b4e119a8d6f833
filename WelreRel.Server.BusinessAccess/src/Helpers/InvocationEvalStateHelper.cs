/*
 * Tracks in static fields when the next evaluation is due. Callers propose times with SuggestEval
 * or ForceEval, poll NeedsEval, and call ResetForced after an evaluation to push the due time back
 * to DateTime.MaxValue. Before the first reset, _nextEval holds default(DateTime), which is
 * DateTime.MinValue, so NeedsEval reports true.
 */
using WelreRel.Common.Helpers;
using System;
using System.Reflection;

namespace WelreRel.Server.BusinessAccess.Helpers
{
    public static class InvocationEvalStateHelper
    {

        private static DateTime _nextEval;
        private static bool _forced;
        private static DateTime _lastEval;

        internal static DateTime NextEval
        {
            get { return _nextEval; }
        }

        internal static DateTime LastEval
        {
            get { return _lastEval; }
        }

        public static void SuggestEval(DateTime suggested)
        {
            // A past time is only logged, and only as often as the allowance bag permits. It is
            // still applied below, so NeedsEval becomes true at once.
            if (suggested < DateTime.Now)
            {
                // Log error
                if (LogHelper.AllowanceBag.AllowedToLog(typeof(InvocationEvalStateHelper)))
                {
                    LogHelper.Logger.LogDebug("BusinessAccess - System States", string.Format("Suggested eval earlier than current time."));
                    if (LogHelper.DebugLogging)
                        LogHelper.Logger.LogDebug("BusinessAccess - System States", LogHelper.BuildCallStackString(MethodInfo.GetCurrentMethod()));
                    LogHelper.AllowanceBag.SignalizeLogged(typeof(InvocationEvalStateHelper));
                }
            }
            // Keeps the earliest suggestion: with 10:05 stored, 10:02 replaces it but 10:08 is
            // ignored.
            if (suggested < _nextEval)
            {
                _nextEval = suggested;
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug("BusinessAccess - System States", string.Format("Next suggested eval is {0}.", suggested));
            }
        }

        public static void ResetForced()
        {
            if (_forced && !_nextEval.Equals(DateTime.MaxValue))
            {
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug("BusinessAccess - System States", "Forced evaluation reset.");
            }
            _forced = false;
            // MaxValue means nothing is scheduled, so any later suggestion counts as earlier and
            // is stored.
            _nextEval = DateTime.MaxValue;
            _lastEval = DateTime.Now;
        }

        public static void ForceEval()
        {
            if (!_forced)
            {
                if (LogHelper.DebugLogging)
                    LogHelper.Logger.LogDebug("BusinessAccess - System States", "Forced evaluation");
            }
            // Setting the due time to now makes NeedsEval true once the clock moves past it.
            // _forced only controls the log messages.
            _nextEval = DateTime.Now;
            _forced = true;
        }

        public static bool NeedsEval
        {
            get
            {
                // The comparison is strict, so a due time equal to now is not yet due.
                var wasDue = _nextEval < DateTime.Now;
                if(wasDue)
                    if (LogHelper.DebugLogging)
                        LogHelper.Logger.LogDebug("BusinessAccess - System States", "Needs evaluation");
                return wasDue;
            }
        }
    }
}
