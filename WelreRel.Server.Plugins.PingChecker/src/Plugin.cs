/*
 * Loads the ping targets from the plugin assembly's own .config file during construction and
 * starts one repeating timer for each target. Targets and timers are kept in two parallel lists at
 * matching indexes. Each timer tick finds its timer's index and pings the target at that index
 * through PingEngine. Log messages go through the EventLogWriteRequestSent event, which the
 * constructor wires to the shared EventLogWriter before anything else runs. Configuration problems
 * surface as exceptions from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using WelreRel.Server.Plugins.Interfaces;
using System.Configuration;
using System.Timers;
using WelreRel.Server.Plugins.PingChecker.Diagnostics;
using WelreRel.Server.Plugins.PingChecker.Engines;
using WelreRel.Server.Plugins.PingChecker.Configuration;

namespace WelreRel.Server.Plugins.PingChecker
{
    /// <summary>
    /// Pings the configured targets at regular intervals
    /// and reports whether they could be reached.
    /// </summary>
    [ServerPlugIn("Pings at regular intervals.")]
    public class Plugin : IInvocationLoopListener
    {
        /// <summary>
        /// Static, so ticks from every timer of every Plugin instance run one at a time, and a slow
        /// ping delays all the others.
        /// </summary>
        private static readonly object _lock = new object();

        private readonly List<PingTargetContainer> _pingTargets = new List<PingTargetContainer>(2);
        private readonly List<System.Timers.Timer> _pingTimers = new List<System.Timers.Timer>(2);

        public Plugin()
        {
            //First, create the logging delegate and point it to the Event Logger.
            this.EventLogWriteRequestSent += new Diagnostics.EventLogWriteHandler(LogWriter.OnLogWriteRequest);
            FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType.Information,
                "Starting plugin PingChecker");
            // Throws ConfigurationErrorsException when the section is missing, and FormatException
            // or OverflowException when a numeric setting does not parse, so construction fails in
            // each of these cases.
            SetupConfiguredItems();
        }

        /// <summary>
        /// Disables the timers when the instance is finalized; any exception raised while doing so
        /// is swallowed.
        /// </summary>
        ~Plugin()
        {
            try
            {
                for (int i = 0; i < _pingTimers.Count; i++)
                {
                    _pingTimers[i].Enabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared with PingEngine, which writes its errors to this instance directly rather than
        /// through the event.
        /// </summary>
        internal static readonly Diagnostics.EventLogWriter _logWriter = new Diagnostics.EventLogWriter();
        private Diagnostics.EventLogWriter LogWriter
        {
            get { return _logWriter; }
        }

        public event Diagnostics.EventLogWriteHandler EventLogWriteRequestSent;

        private void FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType type, string msg)
        {
            // With no subscriber the message is dropped.
            if (EventLogWriteRequestSent != null)
            {
                Diagnostics.EventLogEventArgs args =
                    new Diagnostics.EventLogEventArgs(type, msg);

                EventLogWriteRequestSent(this, args);
            }
        }

        private void SetupConfiguredItems()
        {
            //Get the client configuration settings.
            string executablePath = Assembly.GetExecutingAssembly().Location;

            ConfigSectionLoader<PingTargetsSection> conLoader =
                    new ConfigSectionLoader<PingTargetsSection>();

            PingTargetsSection pingTargetsSection =
                conLoader.GetCustomConfig(executablePath, executablePath + ".config",
                    "welreRel.pingCheckerPlugin");

            // GetCustomConfig returns null when the section is absent or is not a
            // PingTargetsSection, because of the as-cast.
            if (null == pingTargetsSection)
            {
                string msg = String.Concat("Failed to load section welreRel.pingCheckerPlugin in configuration. Check that " +
                    "configuration file ", executablePath, ".config exists and that a section named " +
                    "welreRel.pingCheckerPlugin exists in the configuration file.");

                FireEventLogWriteRequestSent(System.Diagnostics.EventLogEntryType.Error,
                    msg);

                throw new ConfigurationErrorsException(msg);
            }

            SetupConfiguredPingTargets(pingTargetsSection);
        }

        private void SetupConfiguredPingTargets(PingTargetsSection section)
        {
            // Example: two entries produce targets 0 and 1 and timers 0 and 1, and a tick from
            // timer 1 pings target 1.
            for (int i = 0; i < section.PingTargets.Count; i++)
            {
                //Set up the container.
                PingTargetContainer tgt = new PingTargetContainer() {
                    TargetName = section.PingTargets[i].TargetName,
                    PingIntervalMs = int.Parse(section.PingTargets[i].PingIntervalMs),
                    RESTPass = section.PingTargets[i].RESTPass,
                    RESTUser = section.PingTargets[i].RESTUser,
                    PingAddress = section.PingTargets[i].PingAddress,
                    TargetDataSourceId = int.Parse(section.PingTargets[i].TargetDataSourceId),
                    PingTTL = int.Parse(section.PingTargets[i].PingTTL),
                    ValueWhenNotReached = section.PingTargets[i].ValueWhenNotReached,
                    ValueWhenReached = section.PingTargets[i].ValueWhenReached,
                    RESTPort = int.Parse(section.PingTargets[i].RESTPort)
                };

                // The target is added before its timer is added and started, so a tick can never
                // find its timer's index without a matching target.
                _pingTargets.Add(tgt);

                //Set up the timer.
                System.Timers.Timer pingTimer = new System.Timers.Timer();
                pingTimer.Elapsed += new ElapsedEventHandler(Timer_Tick);
                // The interval must be above zero, because Timer rejects zero or negative values
                // with an exception.
                pingTimer.Interval = tgt.PingIntervalMs;
                // AutoReset keeps the timer firing at every interval, and Elapsed runs on a
                // thread-pool thread, so overlapping ticks wait on the lock.
                pingTimer.AutoReset = true;
                pingTimer.Enabled = true;

                _pingTimers.Add(pingTimer);
            }
        }

        public void OnLoop()
        {
            
        }

        /// <summary>
        /// Synchronized timer handler for polling.
        /// </summary>
        private void Timer_Tick(Object source, ElapsedEventArgs e)
        {
            //select the timer that fired the event.
            lock (_lock)
            {
                int idx = -1;

                // Comparing references against the sender identifies the target this tick belongs
                // to; for an unknown sender idx stays -1 and nothing is pinged.
                for (int i = 0; i < _pingTimers.Count; i++)
                {
                    if (_pingTimers[i] == source)
                    {
                        idx = i;
                        break;
                    }
                }

                //Get the target polling parameters from the list of polling targets.
                if (idx != -1)
                    PingEngine.Ping(_pingTargets[idx]);
            }
        }
    }
}
