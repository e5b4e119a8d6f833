using System.Collections.Generic;

namespace WelreRel.Common
{
    /// <summary>
    /// A type of queue where you can set a limit.
    /// </summary>
    public class LimitedQueue<T> : Queue<T>
    {
        /// <summary>
        /// Sets or gets the current limit.
        /// </summary>
        public int Limit
        {
            get
            {
                return this.limit;
            }
            set
            {
                this.limit = value;
            }
        }
        private int limit = -1;

        /// <summary>
        /// Creates a new limited queue instance specifying a limit.
        /// </summary>
        /// <param name="limit"></param>
        public LimitedQueue(int limit)
            : base(limit)
        {
            this.Limit = limit;
        }

        /// <summary>
        /// Enqueues an item. Will remove items that are to much in the queue.
        /// </summary>
        /// <param name="item"></param>
        public new void Enqueue(T item)
        {           
            if (Count > (this.Limit -1))
            {
                this.Dequeue();
            }

            base.Enqueue(item);
        }
    }
}
