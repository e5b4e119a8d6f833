using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Timers;
using WelreRel.Server.Plugins.Interfaces;
using WelreRel.Server.Plugins.Interfaces.ActionRequests;
using WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Configuration;
using WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Diagnostics;
using Timer = System.Timers.Timer;

namespace WelreRel.Server.Plugins.ResettableDataSourceValueTimer
{
    /// <summary>
    /// The AutoResetValue plugin extension is designed to perform an action in WelreRel that
    /// results in a datasource value being reset to a reset value. The user will configure the
    /// plugin to monitor a given datasource for a specific trigger value. Upon encountering that
    /// trigger value the plugin will start a timer. At the expiration of the timer the plugin
    /// will schedule the reset value for insertion into the datasource chain. Additionaly the
    /// user can configure a behavior choice to determine what should happen if, while the timer
    /// is active, the destination datasource sees another trigger value. If the user indicates
    /// that the timer should be reset then the plugin will cancel the timer and restart it.
    /// If the user instead indicates that the timer should not be reset then the
    /// plugin will do nothing.
    /// 
    /// This plugin uses the ActionRequest interface to insert values into a datasource.
    /// </summary>
    [ServerPlugInAttribute("AutoResetValue Plugin.")]
    public class Plugin : IDataSourceValueActionRequestor, IDataSourceValueEventListener
    {
        // singleton lock
        private static readonly object Lock = new Object();

        /// <summary>
        /// An event that is raised when we need to log data to the application log.
        /// </summary>
        public event EventLogWriteHandler EventLogWriteRequestSent;

        /// <summary>
        /// Each plugin owns its writer, and the constructor subscribes that writer to this plugin's
        /// log event.
        /// </summary>
        private readonly EventLogWriter _logWriter = new EventLogWriter();

        /// <summary>
        /// One container per configured data source, filled once in the constructor. Later lookups
        /// take the first match by id, so a duplicate id after the first is never acted on.
        /// </summary>
        private readonly List<TimerContainer> _triggerTimers = new List<TimerContainer>(2);

        #region Class initialization section

        /// <summary>
        /// Configuration is loaded here, so a missing file or section, or a value that fails to
        /// parse, throws out of construction and no plugin instance is produced.
        /// </summary>
        public Plugin()
        {
            // Connect this plugin to the plugin's internal log writer
            EventLogWriteRequestSent += LogWriter.OnLogWriteRequest;

            // The writer is subscribed first so this message reaches the event log.
            FireEventLogWriteRequestSent(EventLogEntryType.Information, "Starting plugin AutoResetValue");

            SetupConfiguredItems();
        }

        /// <summary>
        /// Handles event logging for the plugin
        /// </summary>
        private EventLogWriter LogWriter { get { return _logWriter; } }

        /// <summary>
        /// The FireEventLogWriteRequestSent method raises the EventLogWriteRequestSent event only if event listeners are attached to it.
        /// </summary>
        /// <param name="type">The EventLogEntryType.</param>
        /// <param name="msg">The event log message.</param>
        private void FireEventLogWriteRequestSent(EventLogEntryType type, string msg)
        {
            // Raising an event with no subscribers would throw a null reference, hence the check.
            if (EventLogWriteRequestSent != null)
            {
                EventLogWriteRequestSent(this, new EventLogEventArgs(type, msg));
            }
        }

        /// <summary>
        /// The SetupConfiguredItems method performs the operations necessary to load the plugin-specific
        /// configuration data from the plugin assembly's .config file.
        /// </summary>
        private void SetupConfiguredItems()
        {
            // The config file is expected beside the plugin assembly, named as the assembly path
            // plus ".config".
            var location = Assembly.GetExecutingAssembly().Location;
            var secLoader = new ConfigSectionLoader<ResettableValueTimerSection>();
            var section = secLoader.GetCustomConfig(location, location + ".config", "welreRel.autoResetValuePlugin");

            // GetCustomConfig gives null both when the section is absent and when it is not a
            // ResettableValueTimerSection.
            if (null == section)
            {
                var msg = "Failed to load section welreRel.autoResetValuePlugin in configuration. "
                          + "Check that configuration file " + location + ".config exists and "
                          + "that a section named welreRel.autoResetValuePlugin exists in the configuration file.";
                FireEventLogWriteRequestSent(EventLogEntryType.Error, msg);
                // The error is logged first, because the exception may be caught by the host
                // without being shown.
                throw new ConfigurationErrorsException(msg);
            }

            SetupConfiguredDataSources(section);
        }

        /// <summary>
        /// The SetupConfiguredDataSources method loops through the ResettableValueTimerSection's DataSources
        /// collection and for each entry found parses data values from each ResettableValueTimerConfigurationElement
        /// entry then creates a TimerContainer and adds that container to the Plugin's configured TimerContainers list.
        /// </summary>
        /// <param name="section"></param>
        private void SetupConfiguredDataSources(ResettableValueTimerSection section)
        {
            // Prepare a timer for each datasource
            for (var ix = 0; ix < section.DataSources.Count; ix++)
            {
                // Tie an anonymous inline delegate
                // to the Elapsed event. This inline
                // delegate sets the DataSources's timer's
                // Enabled property to false, causing the
                // timer to stop.
                var timer = new Timer(Double.Parse(section.DataSources[ix].ResetTimerMs));
                // The handler captures this iteration's timer variable, which is declared inside
                // the loop, so each handler matches only its own container.
                timer.Elapsed += (source, e) =>
                           {
                               lock (Lock)
                               {
                                   // The nested lock on the same object is re-entrant and adds
                                   // nothing beyond the outer one.
                                   lock (Lock)
                                   {
                                       // Disabling the timer lets NeedToResetTimer treat the
                                       // source as idle, so the next trigger value restarts it no
                                       // matter how ResetTimerOnNewTriggerValue is set.
                                       timer.Enabled = false;
                                       for (int iyy = 0; iyy < _triggerTimers.Count; iyy++)
                                       {
                                           if (_triggerTimers[iyy].TriggerTimer == timer)
                                           {
                                               // The flag is only set here; the reset value is
                                               // queued later when the host polls ActionRequested
                                               // and GetDataSourceValueActionData.
                                               _triggerTimers[iyy].ActionRequestFlag = true;
                                           }
                                       }
                                   }
                               }
                           };

                // One-shot timer: each trigger produces at most one elapse.
                timer.AutoReset = false;
                timer.Enabled = false;

                // Boolean.Parse accepts only "True" or "False", case-insensitive, and throws on
                // anything else, which stops construction.
                var usingExpirationFromDataSource = Boolean.Parse(section.DataSources[ix].UseExpirationSettingFromDataSource);
                TimeSpan timeSpan;
                // An unparsable specified time quietly becomes zero instead of failing. When the
                // data source's own expiry is used, this value is ignored.
                if (usingExpirationFromDataSource
                    || !TimeSpan.TryParse(section.DataSources[ix].SpecifiedExpirationTime, out timeSpan))
                    timeSpan = TimeSpan.Zero;

                // The expiry is left unset until the first value for this source is seen, because
                // only then can it be derived from that value's timestamps.
                var container = new TimerContainer
                                    {
                                        DataSourceId = Int32.Parse(section.DataSources[ix].DataSourceId),
                                        ActionRequestFlag = false,
                                        ResetValue = section.DataSources[ix].ResetValue,
                                        TriggerValue = section.DataSources[ix].TriggerValue,
                                        TriggerTimer = timer,
                                        TimerInterval = Double.Parse(section.DataSources[ix].ResetTimerMs),
                                        ResetTimerOnNewTriggerValue = Boolean.Parse(section.DataSources[ix].ResetTimerOnNewTriggerValue),
                                        SpecifiedExpirationTime = timeSpan,
                                        UseExpirationSettingFromDataSource = usingExpirationFromDataSource,
                                        AssignedExpirationTime = null,
                                        ExpirationTimeDetectionPerformed = false
                                    };

                _triggerTimers.Add(container);
            }
        }

        /// <summary>
        /// The GetTargettedContainer method returns the first found TimerContainer (if any) that 
        /// corresponds to the parameter dataSourceId.
        /// </summary>
        /// <param name="dataSourceId">A datasource id to which the plugin is configured.</param>
        /// <returns></returns>
        private TimerContainer GetTargettedContainer(int dataSourceId)
        {
            // Called under Lock on the saving path; a source with no configuration yields null.
            return _triggerTimers.FirstOrDefault(timer => timer.DataSourceId == dataSourceId);
        }

        #endregion

        #region Interface implementation

        /// <summary>
        /// Left empty on purpose: the plugin acts in OnDataSourceValueSaving, before the save is
        /// committed.
        /// </summary>
        public void OnDataSourceValueSaved(int dataSourceId, 
                                           string value, 
                                           DateTime timestamp, 
                                           DateTime localTimestamp, 
                                           DateTime expires, 
                                           bool isFailureValue, 
                                           List<object> entityParams)
        {
            // Plugin processes the event during the CanSaveDataSourceValue rules
            // prior to beginning the database transaction.
        }

        /// <summary>
        /// Every out value is a straight copy of its input, so the plugin never changes the value
        /// being saved.
        /// </summary>
        public bool OnDataSourceValueSaving(int dataSourceId, 
                                            string value, 
                                            DateTime timestamp, 
                                            DateTime localTimestamp, 
                                            DateTime expires, 
                                            bool isFailureValue, 
                                            List<object> entityParams,
                                            out int dataSourceIdOut,
                                            out string valueOut,
                                            out DateTime timestampOut,
                                            out DateTime localTimestampOut,
                                            out DateTime expiresOut,
                                            out bool isFailureValueOut)
        {
            dataSourceIdOut = dataSourceId;
            valueOut = value;
            timestampOut = timestamp;
            localTimestampOut = localTimestamp;
            expiresOut = expires;
            isFailureValueOut = isFailureValue;

            // Shares the timer handler's lock so trigger handling and the flag change on elapse
            // cannot interleave.
            lock (Lock)
            {
                var container = GetTargettedContainer(dataSourceId);
                // discover whether the current value being saved to the
                // datasource is targetted by this plugin instance.
                if (null != container)
                {
                    // encountered the datasource id; do something with it...
                    if (!container.ExpirationTimeDetectionPerformed)
                    {
                        // Derived once from the first value seen for this source, and kept for
                        // every later reset of it.
                        container.AssignedExpirationTime = DetectExpirationTime(timestamp, localTimestamp, expires, container.UseExpirationSettingFromDataSource, container.SpecifiedExpirationTime);
                        container.ExpirationTimeDetectionPerformed = true;
                    }

                    // Ordinal string comparison, so "On" and "on" are different values. A null
                    // TriggerValue or ResetValue would throw here.
                    if (container.TriggerValue.Equals(value))
                    {
                        // Cancel before Start so that re-enabling resets the countdown to its full
                        // interval.
                        if (NeedToResetTimer(container))
                        {
                            CancelTimer(container);
                            StartTimer(container);
                        }
                    }
                    else if (container.ResetValue.Equals(value) && container.ActionRequestFlag)
                    {
                        // When the reset value is saved, the pending request is cleared, so each
                        // elapse produces one reset. Getting the reset value while no request is
                        // pending does nothing.
                        ResetActionRequestFlag(container);
                    }
                }
            }

            // The return value is false on every path.
            return false;
        }

        #endregion

        #region Event processor methods

        /// <summary>
        /// Example: with data source expiry on, timestamp 10:00 and expires 10:30 give 30 minutes.
        /// MaxValue is kept as "never expires" because MaxValue minus a timestamp would not be a
        /// meaningful span.
        /// </summary>
        private TimeSpan? DetectExpirationTime(DateTime timestamp, DateTime localTimestamp, DateTime expires, bool useExpirationSettingFromDataSource, TimeSpan specifiedExpirationTime)
        {
            if (!useExpirationSettingFromDataSource) return specifiedExpirationTime;
            if (expires == DateTime.MaxValue) return TimeSpan.MaxValue;
            // If expires comes before timestamp, the span is negative, and later resets get an
            // expiry in the past.
            return new TimeSpan(expires.Ticks - timestamp.Ticks);
        }

        private bool NeedToResetTimer(TimerContainer container)
        {
            // An idle timer always starts. A running one restarts only when
            // ResetTimerOnNewTriggerValue is set; otherwise the later trigger value is ignored.
            if (!(container.TriggerTimer.Enabled)) return true;
            if (!container.ResetTimerOnNewTriggerValue) return false;
            return true;
        }

        private void ResetActionRequestFlag(TimerContainer container)
        {
            container.ActionRequestFlag = false;
        }

        private void StartTimer(TimerContainer container)
        {
            // The interval is reassigned on every start; it has the same value as the constructor
            // interval.
            container.TriggerTimer.Interval = container.TimerInterval;
            container.TriggerTimer.Enabled = true;
        }

        private void CancelTimer(TimerContainer container)
        {
            container.TriggerTimer.Enabled = false;
        }

        /// <summary>
        /// With several sources flagged, the one listed first in configuration is served first and
        /// the rest wait for later polls.
        /// </summary>
        private TimerContainer GetFirstActionCandidate()
        {
            return _triggerTimers.FirstOrDefault(c => c.ActionRequestFlag);
        }

        #endregion

        #region The nested TimerContainer class

        /// <summary>
        /// Mutable per-source state, changed under Lock by the saving path, the timer handler and
        /// the action-data builder.
        /// </summary>
        private class TimerContainer
        {
            public int DataSourceId;
            public Timer TriggerTimer;
            public bool ActionRequestFlag;
            public string TriggerValue;
            public string ResetValue;
            public double TimerInterval;
            public bool ResetTimerOnNewTriggerValue;
            public bool UseExpirationSettingFromDataSource;
            public TimeSpan SpecifiedExpirationTime;
            public bool ExpirationTimeDetectionPerformed;
            public TimeSpan? AssignedExpirationTime;
        }

        #endregion


        #region Method implementations to handle the plugin's post-rule-checked action request operations processing.

        /// <summary>
        /// The flag is not cleared here. It stays set until the reset value comes back through
        /// OnDataSourceValueSaving, so repeated polls before then rebuild the same request.
        /// </summary>
        public IDictionary<string, string> GetDataSourceValueActionData(IDictionary<string, string> prePopulated)
        {
            lock (Lock)
            {
                var container = GetFirstActionCandidate();
                if (null != container)
                {
                    // The ActionRequestFlag value remains set at this point to prevent
                    // the GetDataSourceValueActionData and ActionRequested interface method implementations
                    // from running into synchronization issues if this method and a second call
                    // from another thread performing timer layer management occurred at
                    // nearly the same time.
                    prePopulated["DataSourceId"] = container.DataSourceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    prePopulated["Action"] = "Save";
                    // Timestamps use DateTime.Now in invariant culture, meaning local time in a
                    // fixed format.
                    prePopulated["Timestamp"] = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    prePopulated["Value"] = container.ResetValue;
                    // If no value has been seen yet, or there is no expiry, a default of one hour
                    // from now is used.
                    if (!container.ExpirationTimeDetectionPerformed
                        || !container.AssignedExpirationTime.HasValue)
                        prePopulated["Expires"] = DateTime.Now.AddHours(1d).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else if (container.AssignedExpirationTime == TimeSpan.MaxValue)
                        prePopulated["Expires"] = DateTime.MaxValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else
                        prePopulated["Expires"] = DateTime.Now.Add((TimeSpan)container.AssignedExpirationTime).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return prePopulated;
        }

        public bool ActionRequested()
        {
            // Read without Lock, so the result may be out of date with respect to a timer that is
            // elapsing at that moment.
            return _triggerTimers.Any(timer => timer.ActionRequestFlag);
        }

        public RequestedActionType GetRequestedActionType()
        {
            return RequestedActionType.DataSourceValueAction;
        }

        #endregion
    }
}
