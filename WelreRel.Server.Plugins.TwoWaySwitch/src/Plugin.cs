/*
 * Server plugin that passes device events to the two-way switch engine and declines sensor and raw
 * events by returning false. On construction it routes both its own log-request event and the
 * engine's to one EventLogWriter, then logs a start message. After that, logging from either
 * source goes through that writer.
 */
using System.Collections.Generic;
using WelreRel.Server.Plugins.Interfaces;
using System.Diagnostics;
using WelreRel.Server.Plugins.TwoWaySwitch.Diagonstics;
using WelreRel.Server.Plugins.TwoWaySwitch.Events;
using WelreRel.Server.Plugins.TwoWaySwitch.Engine;

namespace WelreRel.Server.Plugins.TwoWaySwitch
{
    [ServerPlugInAttribute("Intercepts raw events and creates a two way switching module.")]
    public class Plugin : IMonitoredEventInterceptor
    {
        public event EventLogWriteHandler EventLogWriteRequestSent;
        private readonly EventLogWriter _logWriter = new EventLogWriter();
        private readonly TwoWaySwitchEngine _engine = new TwoWaySwitchEngine();

        /// <summary>
        /// The subscriptions must come before the start message is fired; otherwise
        /// FireEventLogWriteRequestSent finds no handler and the message is dropped.
        /// </summary>
        public Plugin()
        {
            EventLogWriteRequestSent += _logWriter.OnLogWriteRequest;
            _engine.EventLogWriteRequestSent += _logWriter.OnLogWriteRequest;
            FireEventLogWriteRequestSent(EventLogEntryType.Information, "Starting plugin ScriptExecutor");
        }

        private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg)
        {
            // The event is null when nothing is subscribed, so raising it without this check would
            // throw.
            if (EventLogWriteRequestSent != null)
            {
                EventLogWriteRequestSent(this, new EventLogEventArgs(type, msg));
            }
        }

        public bool OnDeviceEventReceived(IDictionary<string, object> eventParams)
        {
            // Returns whatever the engine reports for the event.
            return _engine.OnDeviceEventReceived(eventParams);
        }

        /// <summary>
        /// We are not intercepting this event type
        /// </summary>
        public bool OnSensorEventReceived(IDictionary<string, object> eventParams)
        {
            return false;
        }

        /// <summary>
        /// We are not intercepting this event type
        /// </summary>
        public bool OnRawEventReceived(IDictionary<string, object> eventParams)
        {
            return false;
        }
    }
}
