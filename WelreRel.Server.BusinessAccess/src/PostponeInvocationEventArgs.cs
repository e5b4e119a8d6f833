using System;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Carries a request to postpone or otherwise act on an invocation, with the cause and an
    /// optional delay.
    /// </summary>
    public class PostponeInvocationEventArgs : EventArgs
    {
        private bool _dueToError;
        /// <summary>
        /// Gets whether the request is due to error.
        /// </summary>
        public bool DueToError
        {
            get { return _dueToError; }
            set { _dueToError = value; }
        }

        private string _reason;
        /// <summary>
        /// Gets the optional reason to why the invocation was postponed.
        /// </summary>
        public string Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }

        private Exception _ex;
        /// <summary>
        /// Gets the optional error that caused the request.
        /// </summary>
        public Exception ErrorCausingPostponeRequest
        {
            get { return _ex; }
            set { _ex = value; }
        }

        private int _postponeMs;
        /// <summary>
        /// Gets the length of time to postpone the invocation.
        /// </summary>
        public int MsToPostponeInvocation
        {
            get { return _postponeMs; }
            set { _postponeMs = value; }
        }

        private PostponeAction _action;
        /// <summary>
        /// Gets the action to take on the invocation.
        /// </summary>
        public PostponeAction Action
        {
            get { return _action; }
            set { _action = value; }
        }
        

        /// <summary>
        /// Constructs a postpone invocation requesting event args object.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="dueToError">Whether due to program exception</param>
        public PostponeInvocationEventArgs(PostponeAction action, bool dueToError) : this(action, dueToError, int.MaxValue) { }
        
        /// <summary>
        /// Constructs a postpone invocation requesting event args object.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="dueToError">Whether due to program exception</param>
        public PostponeInvocationEventArgs(PostponeAction action, bool dueToError, int msToPostponeInvocation) : this(action, dueToError, msToPostponeInvocation, null) { }

        /// <summary>
        /// Constructs a postpone invocation requesting event args object.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="dueToError">Whether due to program exception</param>
        public PostponeInvocationEventArgs(PostponeAction action, bool dueToError, int msToPostponeInvocation, string reason) : this(action, dueToError, msToPostponeInvocation, reason, null) { }

        /// <summary>
        /// Constructs a postpone invocation requesting event args object.
        /// </summary>
        /// <param name="action">Action</param>
        /// <param name="dueToError">Whether due to program exception</param>
        public PostponeInvocationEventArgs(PostponeAction action, bool dueToError, int msToPostponeInvocation, string reason, Exception ex)
        {
            // The delay is kept only for the Postpone action; any other action stores
            // int.MinValue, so the given delay is discarded.
            if (action == PostponeAction.Postpone)
                this.MsToPostponeInvocation = msToPostponeInvocation;
            else
                this.MsToPostponeInvocation = int.MinValue;

            this.DueToError = dueToError;
            this.Action = action;
            this.Reason = reason;
            this.ErrorCausingPostponeRequest = ex;
        }
    }
}
