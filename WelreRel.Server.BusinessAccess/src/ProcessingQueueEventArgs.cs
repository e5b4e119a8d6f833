using System;
using WelreRel.Common.REST;
using WelreRel.Common.Entities.Monitoring;

namespace WelreRel.Server.BusinessAccess
{
    /// <summary>
    /// Reports a processed native event together with its resulting queue status; both are set only
    /// at construction.
    /// </summary>
    public class ProcessingQueueEventArgs : EventArgs
    {
        private NativeEntityEvent _evt;
        /// <summary>
        /// Gets the processed entity.
        /// </summary>
        public NativeEntityEvent Event
        {
            get { return _evt; }
            protected set { _evt = value; }
        }

        private ProcessingQueueStatus _status;
        /// <summary>
        /// Gets the resulting status.
        /// </summary>
        public ProcessingQueueStatus Status
        {
            get { return _status; }
            protected set { _status = value; }
        }
        
        /// <summary>
        /// Constructs a new processing queue event args object.
        /// </summary>
        /// <param name="evt">Processed event.</param>
        /// <param name="status">Resulting status.</param>
        public ProcessingQueueEventArgs(NativeEntityEvent evt, ProcessingQueueStatus status)
        {
            this.Event = evt;
            this.Status = status;
        }
    }
}
