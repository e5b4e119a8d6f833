using System.Collections.Generic;

namespace WelreRel.Server.BusinessAccess.Invocation
{
    /// <summary>
    /// Queue solely used to avoid thread blocking within 'thread synchronized' native receive events, processed outside scope.
    /// Also used to resend actions or to process preactions (off on/off-switching devices after user sends onoff).
    /// </summary>
    public static class ExecutionQueue
    {
        #region Fields

        /// <summary>
        /// Queue&lt;T&gt; is not thread-safe; volatile only covers the field reference, so callers
        /// must serialize access.
        /// </summary>
        private static volatile Queue<DeviceActionEntry> _evtQueue = new Queue<DeviceActionEntry>(50); //good sized for mostly is empty considering the fact that theres a polling thread permanently accessing it

        #endregion Fields



        #region Methods
        public static void Enqueue(DeviceActionEntry entry)
        {
            _evtQueue.Enqueue(entry);
        }

        /// <summary>
        /// Throws InvalidOperationException when empty; check Count first.
        /// </summary>
        public static DeviceActionEntry Dequeue()
        {
            return _evtQueue.Dequeue();
        }

        /// <summary>
        /// True only when nothing is pending, so new switching is held back while retries or
        /// pre-actions wait.
        /// </summary>
        public static bool QueueingAllowed //'switch queue', executed during retry sleep timespan
        {
            get
            {
                return _evtQueue.Count == 0;
            }
        }

        public static void Clear()
        {
            _evtQueue.Clear();
        }

        public static int Count
        {
            get
            {
                return _evtQueue.Count;
            }
        }
        #endregion Methods

    }
}
