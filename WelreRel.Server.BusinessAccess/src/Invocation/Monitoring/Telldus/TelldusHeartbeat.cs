/*
 * Runs a liveness check on the Telldus wrapper. ExecuteHeartbeatCommand records the first device's
 * id as pending, writes that device's current name back to it and starts a one-shot timer. If
 * SignalizeReceived arrives with that id before the timer fires, the timer is stopped and the
 * pending list is cleared. Otherwise the Elapsed handler tears down and reinitializes the wrapper
 * and re-registers event monitoring. All state is static and shared by callers; the pending list
 * is guarded by LocalPadlock, and wrapper calls run under LockHelper.GlobalPadlock, which is taken
 * before LocalPadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.DataAccess;
using WelreRel.Wrappers.Telldus;
using Timer = System.Timers.Timer;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus
{
    public sealed class TelldusHeartbeat
    {
        #region Inner classes

        private struct IgnorationData
        {
            public int TelldusDeviceId;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Device ids awaiting a matching SignalizeReceived; the methods here touch it only while
        /// LocalPadlock is held.
        /// </summary>
        private static readonly IList<IgnorationData> Ignoration = new List<IgnorationData>(1);
        /// <summary>
        /// Lets IsInIgnoreList skip the list scan until an entry has been added.
        /// </summary>
        private static bool _hasIgnorationEntries;
        /// <summary>
        /// How long a heartbeat may go unanswered before the wrapper is reinitialized: 2000 ms.
        /// </summary>
        private static readonly TimeSpan Threshold = TimeSpan.FromMilliseconds(2000f);
        /// <summary>
        /// Created on the first ExecuteHeartbeatCommand; until then SignalizeReceived logs a
        /// warning and does nothing.
        /// </summary>
        private static Timer _completionTimer;

        #endregion

        #region Properties

        public static readonly object LocalPadlock = new object();

        #endregion

        #region Methods

        private static void AddToIgnoreList(int telldusDeviceId)
        {
            Ignoration.Add(new IgnorationData { TelldusDeviceId = telldusDeviceId });
            _hasIgnorationEntries = true;
        }

        private static bool IsInIgnoreList(int telldusDeviceId)
        {
            if (!_hasIgnorationEntries)
                return false;
            return Ignoration.Any(e => e.TelldusDeviceId == telldusDeviceId);
        }

        /// <summary>
        /// Only an id that is in the pending list stops the timer; any other id returns without
        /// effect.
        /// </summary>
        public static void SignalizeReceived(int telldusDeviceId)
        {
            if (_completionTimer == null)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Telldus Heartbeat",
                                            "Completion timer is null.");
                return;
            }

            lock (LocalPadlock)
            {
                if (!IsInIgnoreList(telldusDeviceId))
                    return;

                // Stopping before the 2000 ms elapse keeps the Elapsed handler from reinitializing
                // the wrapper.
                _completionTimer.Stop();
                LogHelper.Logger.LogStatus("BusinessAccess - Telldus Heartbeat",
                                           "Matching heartbeat entry received");
                ClearIgnoreList();
            }
        }

        private static void ClearIgnoreList()
        {
            Ignoration.Clear();
        }

        public static void ExecuteHeartbeatCommand()
        {
            LogHelper.Logger.LogStatus("BusinessAccess - Telldus Heartbeat", "Heartbeat initiating");

            // The first call creates the timer; later calls reuse the same instance.
            if (_completionTimer == null)
                SetupCompletionTimer();

            int first;
            string originalName;

            // The lock order is global then local. SignalizeReceived takes only the local lock and
            // the Elapsed handler only the global one, so none of these methods takes the two in
            // reverse order.
            lock (LockHelper.GlobalPadlock)
            {
                lock (LocalPadlock)
                {
                    // Entries still pending here mean the previous heartbeat got no matching
                    // signal; they are dropped before a new one is recorded.
                    if (_hasIgnorationEntries)
                    {
                        LogHelper.Logger.LogWarning("BusinessAccess - Telldus Heartbeat",
                                                    "Releasing heartbeat entries not matched");
                        ClearIgnoreList();
                    }
                    int number = TellStickWrapper_V30.Instance.tdGetNumberOfDevices();
                    // With no devices, nothing is probed, no entry is added and the timer is not
                    // started.
                    if (number == 0)
                        return;
                    first = TellStickWrapper_V30.Instance.tdGetDeviceId(0);
                    originalName = TellStickWrapper_V30.Instance.tdGetName(first);
                    AddToIgnoreList(first);
                }
                // Writes back the unchanged name outside LocalPadlock, so a SignalizeReceived call
                // on another thread can take that lock during the write.
                TellStickWrapper_V30.Instance.tdSetName(first, originalName);
                if (_completionTimer == null)
                    throw new NullReferenceException("Completion timer is NULL, which is not expected.");
                _completionTimer.Start();
            }
        }

        private static void SetupCompletionTimer()
        {
            // AutoReset false makes the timer fire at most once per Start; Enabled false keeps it
            // idle until ExecuteHeartbeatCommand starts it.
            _completionTimer = new Timer(Threshold.TotalMilliseconds)
                                {
                                    AutoReset = false,
                                    Enabled = false
                                };
            _completionTimer.Elapsed += (sender, args) =>
                                          {
                                              LogHelper.Logger.LogInfo("BusinessAccess - Telldus Heartbeat", "Heartbeat timer elapsed.");
                                              // Namely reinitialize the now unresponsive wrapper instance.
                                              lock (LockHelper.GlobalPadlock)
                                              {
                                                  LogHelper.Logger.LogStatus("BusinessAccess - Telldus Heartbeat", "Commencing new registration.");
                                                  // Cleanup, reinitialization and re-subscription run
                                                  // under the global lock, so ExecuteHeartbeatCommand
                                                  // cannot run against a half-rebuilt wrapper.
                                                  TellStickWrapper_V30.Instance.CleanUp(true);
                                                  TellStickWrapper_V30.Instance.Init();
                                                  ExternalEventMonitoring.Instance.InitTelldusWrapper();
                                                  LogHelper.Logger.LogStatus("BusinessAccess - Telldus Heartbeat", "Reregistered as callback subscriber.");
                                              }
                                          };
        }

        #endregion
    }
}
