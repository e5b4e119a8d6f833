/*
 * Holds shared lock objects and a process-wide deadline until which invocation is postponed.
 * Postpone and resume requests arrive through InvocationPostponeRequested, which logs the cause of
 * an error-driven postpone and then sets or clears the deadline. Callers poll InvocationPostponed
 * to decide whether to wait. That property also clears the deadline once it has passed, so a
 * postpone ends by itself with no explicit resume. PostponePadlock guards every read and write of
 * the deadline.
 */
using WelreRel.Common.Helpers;
using System;
using System.Globalization;

namespace WelreRel.Server.BusinessAccess.Helpers
{
    public static class LockHelper
    {
        /// <summary>
        /// Lock objects exposed for other code to share; only PostponePadlock is used inside this
        /// class, where it guards _invocationPostponedTo.
        /// </summary>
        public static readonly object GlobalPadlock = new object();
        public static readonly object ExecutionQueuePadLock = new object();
        public static readonly object CollectorPadlock = new object();
        private static readonly object PostponePadlock = new object();
        public static readonly object InterceptionPadlock = new object();

        /// <summary>
        /// Null means invocation is not postponed; otherwise it holds the local time until which
        /// invocation stays postponed.
        /// </summary>
        private static DateTime? _invocationPostponedTo = null;

        /// <summary>
        /// React to pause invocation point.
        /// </summary>
        public static void InvocationPostponeRequested( object sender, PostponeInvocationEventArgs args )
        {
            switch ( args.Action )
            {
                case PostponeAction.Resume:
                    ResumeInvocation();
                    break;

                case PostponeAction.Postpone:

                    if ( args.DueToError )
                    {
                        if ( args.ErrorCausingPostponeRequest != null )
                            LogHelper.Logger.LogError( "BusinessAccess - Postpone", LogHelper.BuildExceptionString( args.ErrorCausingPostponeRequest ) );
                        else
                        {
                            // A warning is logged even when no reason is given, using a fallback
                            // text.
                            string reason = ( args.Reason == null ) ? "Unknown reason to postpone." : args.Reason;
                            LogHelper.Logger.LogWarning( "BusinessAccess - Postpone", reason );
                        }
                    }

                    // Postpone sets the deadline whether or not DueToError is set; the flag only
                    // controls the logging above. For example, MsToPostponeInvocation 5000 gives a
                    // deadline five seconds from now.
                    PostponeInvocationForMs( args.MsToPostponeInvocation );
                    break;
                default:
                    // Any action other than Resume or Postpone is rejected with an exception.
                    throw new NotSupportedException( $"Action {args.Action} is not supported." );
            }
        }

        public static bool InvocationPostponed
        {
            get
            {
                lock ( PostponePadlock )
                {
                    if ( !_invocationPostponedTo.HasValue )
                        return false;

                    try
                    {
                        // Only a deadline strictly earlier than now ends the postpone; a deadline
                        // equal to now still returns true. Clearing it lets later reads return
                        // false at once without comparing again.
                        if ( _invocationPostponedTo.Value.CompareTo(DateTime.Now) < 0 )
                        {
                            _invocationPostponedTo = null;

                            if ( LogHelper.DebugLogging )
                            {
                                LogHelper.Logger.LogDebug( "BusinessAccess - Postpone", "Threshold for postponed invocation has been reached. Invocation will resume." );
                            }

                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    catch ( NullReferenceException )
                    {
                        LogHelper.Logger.LogError( "BusinessAccess - Postpone", "Invocation postponed caused a null reference exception." );
                        return false;
                    }
                }
            }
        }

        public static void ResumeInvocation()
        {
            // This read may itself clear an expired deadline, so the resume log line is written
            // only when a live deadline existed.
            if ( InvocationPostponed )
            {
                lock ( PostponePadlock )
                {
                    _invocationPostponedTo = null;
                }

                if ( LogHelper.DebugLogging )
                {
                    LogHelper.Logger.LogDebug( "BusinessAccess - Postpone", "Resuming invocation." );
                }
            }
        }

        /// <summary>
        /// Overwrites any existing deadline, even a later one; a date in the past makes the next
        /// InvocationPostponed read clear it and return false.
        /// </summary>
        public static void PostponeInvocationTo( DateTime d )
        {
            lock ( PostponePadlock )
            {
                _invocationPostponedTo = d;
            }

            if ( LogHelper.DebugLogging )
            {
                LogHelper.Logger.LogDebug( "BusinessAccess - Postpone", $"Postponing invocation until {d.ToString( CultureInfo.CurrentCulture )}." );
            }
        }

        public static void PostponeInvocationForMs( double ms )
        {
            // The deadline is computed before the lock is taken; a zero or negative ms gives a
            // deadline that is already due, so invocation is effectively not postponed.
            DateTime d = DateTime.Now.AddMilliseconds( ms );
            lock ( PostponePadlock )
            {
                _invocationPostponedTo = d;
            }

            if ( LogHelper.DebugLogging )
            {
                LogHelper.Logger.LogDebug( "BusinessAccess - Postpone", $"Postponing invocation until {d.ToString( CultureInfo.CurrentCulture )}." );
            }
        }
    }
}
