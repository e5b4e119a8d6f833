using System;

namespace WelreRel.Server.BusinessAccess
{
    public class Timers : System.Timers.Timer
    {

        public int deviceID;
        public int counter;
        public DateTime date;
        /// <summary>
        /// Initializes a new instance of the <see cref="Timers" /> class.
        /// </summary>
        /// <param name="deviceID">The device identifier.</param>
        /// <param name="interval">The interval.</param>
        public Timers(int deviceID, double interval)
        {
            this.deviceID = deviceID;
            Interval = interval;
            // Fires once only; without this the device would be triggered again every interval.
            AutoReset = false;
            // Local time when the single tick is due, taken from the same interval; it is an
            // estimate, since Start runs a moment later.
            date = DateTime.Now.AddMilliseconds(interval);
            Start();
        }
    }
}
