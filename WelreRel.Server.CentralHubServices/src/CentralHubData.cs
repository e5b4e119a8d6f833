/*
 * Keeps a server connected to and registered with a central hub over a WCF net.tcp duplex client.
 * The constructor caches the identity and license settings and subscribes to system-setting saves.
 * When communication is allowed, it also opens the channel, registers and starts a heartbeat
 * timer. Each timer tick sends a heartbeat, and a false reply or an error forces the client to be
 * rebuilt, which resets the registration status to NotRegistered, before registering again. Saves
 * of the communication, identity, license and heartbeat settings update the cached fields and
 * unregister, re-register or restart the timer on the saving thread, while the timer thread shares
 * _client and the registration status with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Timers;
using WelreRel.Common.CentralHub.Entities;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.Peripheral;

namespace WelreRel.Server.CentralHubServices
{
    /// <summary>
    /// The constructor assigns the static Instance and subscribes to a static settings event, so
    /// constructing another instance replaces Instance while the earlier object keeps receiving
    /// setting saves.
    /// </summary>
    public class CentralHubData
    {
        #region Constants

        /// <summary>
        /// Category strings passed to the logger so startup, shutdown, event-handling and execution
        /// entries can be grouped; some setting-parse warnings raised at runtime are still logged
        /// under the startup category.
        /// </summary>
        private const string LogCategoryHubClientStartup = "Hub Client - Startup";
        private const string LogCategoryHubClientShutdown = "Hub Client - Shutdown";
        private const string LogCategoryHubClientEventHandling = "Hub Client - Event Handling";
        private const string LogCategoryHubClientExecution = "Hub Client - Execution";
        /// <summary>
        /// Fallback hub endpoint returned by GetEndpointBindingAddress when the CentralHubAddress
        /// setting is missing, empty or cannot be read.
        /// </summary>
        internal const string DefaultHubAddress = "net.tcp://live.hub.example:12100/CentralHub/";

        #endregion

        #region Private fields

        /// <summary>
        /// Current duplex client. It is null until OpenChannel creates one and is set back to null
        /// by ForceCommunicationChannelShutdown, so callers check it, mostly through
        /// ClientAvailableAndReady, before using it.
        /// </summary>
        private CentralHubClient _client;

        /// <summary>
        /// Last known registration result. It starts Unknown, is overwritten from each Register or
        /// key-change response, and is reset to NotRegistered whenever an unregister path runs or
        /// the channel is torn down.
        /// </summary>
        private RegistrationStatus _registrationStatus = RegistrationStatus.Unknown;
        /// <summary>
        /// Cached copies of the ServerIdentity, LicenseKey and LicenseName settings, loaded in the
        /// constructor and replaced by the EntitySaved handlers; null means the setting is absent
        /// or was cleared.
        /// </summary>
        private string _serverId;
        private string _licenseKey;
        private string _licenseName;
        /// <summary>
        /// Null means the setting has not been read yet; the CommunicationAllowed getter then loads
        /// and caches it, and the communication-allowed handler overwrites it directly.
        /// </summary>
        private bool? _communicationAllowed;
        /// <summary>
        /// Set only when the CentralHubHeartbeatEnabled setting is saved; that handler then uses it
        /// to decide whether the timer is restarted.
        /// </summary>
        private bool? _heartbeatEnabled;
        //
        // Default heartbeat value, one minute.
        //
        private int? _heartbeatInterval;

        private readonly object _lock = new object();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so HeartbeatTimer_Elapsed
        /// can run at the same time as setting handlers on other threads; it is configured in the
        /// constructor and started only through StartTimer.
        /// </summary>
        private readonly System.Timers.Timer _heartbeatTimer = new System.Timers.Timer();

        //
        // Flag for indication that service is being shut down.
        //
        private volatile bool _shuttingDown;
        //
        // Flag for heartbeat processing.
        //
        private bool _currentlyInTimerElapsed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public CentralHubData(bool establishCommunicationAtStartupIfAllowed)
        {
            // The handler is attached once here and StartTimer and StopTimer only toggle Enabled,
            // so the subscription survives every restart. AutoReset keeps the timer firing each
            // interval until it is stopped.
            _heartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
            _heartbeatTimer.AutoReset = true;

            // The identity and license values are loaded before anything registers, because
            // Register and HasEnoughLicenceDataToRegister read these fields.
            _serverId = GetServerId();
            _licenseKey = GetLicenseKey();
            _licenseName = GetLicenseName();

            // Setting changes are applied live from here on, and this subscription is made even
            // when no communication is established at startup, so a later save of
            // CentralHubCommunicationAllowed can still start it.
            BusinessInstances.SystemSetting.EntitySaved += SystemSetting_EntitySaved;

            // CommunicationAllowed reads and caches the setting on first access; when it is false,
            // no channel or timer is started here.
            if (establishCommunicationAtStartupIfAllowed && CommunicationAllowed)
            {
                // Opens the channel and starts the heartbeat timer. EstablishCommunication already
                // attempts a registration, so the check below calls the hub again only if that
                // attempt did not leave the status Registered.
                EstablishCommunication();

                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister && Status != RegistrationStatus.Registered)
                {
                    var result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    // A null Registration maps to Unknown. For example, if the hub answers
                    // Registered, later Register calls are skipped; an answer with no Registration
                    // leaves Unknown, so the next Register call contacts the hub again.
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }

            }

            // Instance is assigned only after the startup connection and registration attempts
            // have finished, so code reading it sees an object whose initial attempt is complete.
            Instance = this;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~CentralHubData()
        {
            // Each shutdown step has its own try so a failure in stopping the timer does not skip
            // closing the channel; all exceptions are swallowed because nothing can handle them
            // during finalization.
            try { StopTimer(); }
            catch
            {
            }
            try { ForceCommunicationChannelShutdown(); }
            catch
            {
            }

        }

        #endregion

        #region Properties

        /// <summary>
        /// Process-wide handle to the most recently constructed instance; it is null until a
        /// constructor completes.
        /// </summary>
        public static CentralHubData Instance { get; set; }

        #endregion

        #region Handle timer and connection

        /// <summary>
        /// Starts timer.
        /// </summary>
        private void StartTimer()
        {
            // The order is stop, wait for any running heartbeat, set the interval, then enable. A
            // changed HeartbeatInterval therefore takes effect even if the timer was already
            // running.
            LogHelper.Logger.LogStatus(LogCategoryHubClientStartup, "Starting timer");

            //
            // Stop timer if running.
            //
            StopTimer();

            //
            // Wait until timer execution is finished, or until 20 seconds have passed.
            //
            WaitUntilTimerElapsedHasFinished();

            //
            // Set interval.
            //
            _heartbeatTimer.Interval = HeartbeatInterval;

            //
            // Set enabled to start the timer.
            //
            _heartbeatTimer.Enabled = true;

            LogHelper.Logger.LogStatus(LogCategoryHubClientStartup, "Timer started");
        }

        /// <summary>
        /// Polls every 200 ms for at most 20 seconds while a heartbeat callback is in progress, so
        /// a restart does not overlap an in-flight heartbeat; after the limit it returns anyway and
        /// the caller goes on.
        /// </summary>
        private void WaitUntilTimerElapsedHasFinished()
        {
            var endTime = DateTime.Now.AddSeconds(20);
            while(_currentlyInTimerElapsed && DateTime.Now < endTime)
                Thread.Sleep(200);
        }

        /// <summary>
        /// Stops timer.
        /// </summary>
        private void StopTimer()
        {
            // Enabled is read first only to decide whether to log. Disabling is attempted
            // regardless and any exception from it is ignored, so calling StopTimer on a stopped
            // timer, or from the finalizer, is harmless.
            var stopping = false;

            if (_heartbeatTimer.Enabled)
            {
                LogHelper.Logger.LogStatus(LogCategoryHubClientShutdown, "Stopping running timer");
                stopping = true;
            }

            try
            {
                _heartbeatTimer.Enabled = false;
            }
            catch { }

            if (stopping)
            {
                LogHelper.Logger.LogStatus(LogCategoryHubClientShutdown, "Timer was stopped");
            }
        }

        /// <summary>
        /// Forces shutdown of comm channel. Unregister if registered.
        /// </summary>
        private void ForceCommunicationChannelShutdown()
        {
            // With no client there is nothing to release, which also makes repeated shutdowns
            // harmless.
            if (_client == null) return;

            // Unregistering is attempted only over an open channel while registered, and its
            // failure is ignored because the channel is being dropped anyway.
            if (_client.State == CommunicationState.Opened && Status == RegistrationStatus.Registered)
            {
                try
                {
                    LogHelper.Logger.LogStatus(LogCategoryHubClientShutdown, string.Format("Unregistering at local hub."));

                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());
                }
                catch { }
            }

            // The status becomes NotRegistered whether or not the unregister call worked, so later
            // Register calls will not be skipped because of an old Registered status.
            Status = RegistrationStatus.NotRegistered;

            try
            {
                // Close is skipped for a client that is already closed. Closing a faulted WCF
                // client throws, which the empty catch absorbs, and the inner channel is still
                // disposed below.
                if (_client != null && _client.State != CommunicationState.Closed)
                {
                    _client.Close();

                    LogHelper.Logger.LogStatus(LogCategoryHubClientShutdown,
                                               string.Format("Service channel for Hub Communicator closed."));
                }
            }
            catch
            {
            }

            try
            {
                // Disposing the inner channel is a separate attempt, so it still runs when Close
                // failed.
                if (_client.InnerChannel != null)
                    _client.InnerChannel.Dispose();
            }
            catch
            {
            }

            // Clearing the field makes ClientAvailableAndReady false until OpenChannel creates a
            // new client.
            _client = null;
        }

        /// <summary>
        /// Gets whether service is shutting down or not.
        /// </summary>
        public bool ShuttingDown
        {
            // Backed by a volatile field so a value set on one thread is seen by the timer thread.
            // While it is true, HandleSendOfHeartbeat skips the heartbeat call, but the timer
            // itself keeps firing.
            get { return _shuttingDown; }
            set { _shuttingDown = value; }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Heartbeat timer elapsed.
        /// </summary>
        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Marks the callback as running so WaitUntilTimerElapsedHasFinished can delay a
            // restart; the finally block clears it on every exit path.
            _currentlyInTimerElapsed = true;

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug(LogCategoryHubClientExecution, "Heartbeat timer elapsed.");
            }

            try
            {
                // HandleSendOfHeartbeat catches its own failures, so the handlers below see only
                // exceptions raised while it logs or while its reconnect attempt logs.
                HandleSendOfHeartbeat();
            }
            catch (ThreadAbortException ex)
            {
                //
                // The thread has been aborted. Log it and pass the exception on.
                //
                try
                {
                    // A thread abort is logged and rethrown. If the logging itself fails, the
                    // abort exception is thrown from the inner catch instead.
                    LogHelper.Logger.LogWarning(LogCategoryHubClientShutdown, string.Format("Thread aborted. Exception: {0}", LogHelper.BuildExceptionString(ex)));
                }
                catch
                {
                    throw ex;
                }
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    // Any other exception is logged as fatal and rethrown to the timer, using the
                    // same rethrow-if-logging-fails pattern as the abort case.
                    LogHelper.Logger.LogFatal(LogCategoryHubClientShutdown, string.Format("Main Thread Error. Exception: {0}", LogHelper.BuildExceptionString(ex)));
                }
                catch { throw ex; }
                throw;
            }
            finally
            {
                if (LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug(LogCategoryHubClientExecution, "Heartbeat timer executed.");
                }
                _currentlyInTimerElapsed = false;
            }
        }

        /// <summary>
        /// Handles send of heartbeats to Central Hub.
        /// </summary>
        private void HandleSendOfHeartbeat()
        {
            //
            // Send heartbeat to notify that server is alive.
            //
            try
            {
                // While shutting down, no heartbeat is sent. A false reply from the hub and each
                // exception type below lead to the same recovery: a forced channel rebuild
                // followed by a registration attempt.
                if (!ShuttingDown)
                {
                    // The heartbeat argument is the current local time in ticks. With no client
                    // the call throws, and the general catch below then attempts the reopen.
                    if (!_client.Heartbeat(DateTime.Now.Ticks))
                    {
                        LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, "Heartbeat failed.");

                        //
                        // Try to re-open channel and re-register.
                        //
                        TryOpenChannelIfAllowed(true, true);
                    }
                    else
                    {
                        if (LogHelper.DebugLogging)
                        {
                            LogHelper.Logger.LogDebug(LogCategoryHubClientExecution, "Heartbeat sent.");
                        }
                    }
                }
            }
            catch (CommunicationObjectFaultedException ex)
            {
                // The catches differ only in the logged message.
                // CommunicationObjectFaultedException derives from CommunicationException, so it
                // must stay first to be reported separately.
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Heartbeat failed with CommunicationObjectFaultedException. Error: {0}", LogHelper.BuildExceptionString(ex)));
                TryOpenChannelIfAllowed(true, true);
            }
            catch (CommunicationException ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Heartbeat failed with CommunicationException. Error: {0}", LogHelper.BuildExceptionString(ex)));
                TryOpenChannelIfAllowed(true, true);
            }
            catch (TimeoutException ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Heartbeat failed with TimeoutException. Error: {0}", LogHelper.BuildExceptionString(ex)));
                TryOpenChannelIfAllowed(true, true);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Heartbeat failed with Exception. Error: {0}", LogHelper.BuildExceptionString(ex)));
                TryOpenChannelIfAllowed(true, true);
            }
        }

        /// <summary>
        /// Rebuilds the channel, and registers if asked, only while communication is allowed. Every
        /// exception is logged and swallowed so timer and settings threads continue. With force
        /// true, an open channel is also torn down and recreated, which resets Status to
        /// NotRegistered so Register then contacts the hub again.
        /// </summary>
        private void TryOpenChannelIfAllowed(bool force, bool register)
        {
            try
            {
                if (CommunicationAllowed)
                {
                    OpenChannel(force);

                    if (register)
                    {
                        Register();
                    }
                }
            }
            catch(Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Failed to open channel to central hub. Failed with Exception. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        #endregion
        
        #region System Setting .EntitySaved

        /// <summary>
        /// Dispatches on the saved setting's name. Other names are ignored, as is an event with no
        /// entity. Exceptions from a handler, for example from an unguarded Register call,
        /// propagate back to the code that saved the setting.
        /// </summary>
        private void SystemSetting_EntitySaved(object sender, EntityStorageEventArgs<SystemSetting> e)
        {
            if (e.Entity != null)
            {
                var setting = e.Entity;

                // Names are compared with ordinal, case-sensitive string equality, so only the
                // exact spellings below match.
                var isCentralHubCommunicationAllowed = "CentralHubCommunicationAllowed".Equals(setting.Name);
                if (isCentralHubCommunicationAllowed)
                {
                    HandleSavedSystemSetting_CommunicationAllowed(setting);
                }
                else
                {
                    var isServerId = "ServerIdentity".Equals(setting.Name);
                    if (isServerId)
                    {
                        HandleSavedSystemSetting_ServerIdentityChanged(setting);
                    }
                    else
                    {
                        var isLicenseName = "LicenseName".Equals(setting.Name);
                        if (isLicenseName)
                        {
                            HandleSavedSystemSetting_LicenseNameChanged(setting);
                        }
                        else
                        {
                            var isLicenseKeyName = "LicenseKey".Equals(setting.Name);
                            if (isLicenseKeyName)
                            {
                                HandleSavedSystemSetting_LicenseKeyChanged(setting);
                            }
                            else
                            {
                                var isHeartbeatEnabled = "CentralHubHeartbeatEnabled".Equals(setting.Name);
                                if (isHeartbeatEnabled)
                                {
                                    HandleSavedSystemSetting_HeartbeatEnabledChanged(setting);
                                }
                                else
                                {
                                    var isHeartbeatInterval = "CentralHubHeartbeatInterval".Equals(setting.Name);
                                    if (isHeartbeatInterval)
                                    {
                                        HandleSavedSystemSetting_HeartbeatIntervalChanged(setting);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void HandleSavedSystemSetting_HeartbeatIntervalChanged(SystemSetting s)
        {
            try
            {
                // Only the cached value changes. For example, a saved value of 30000 caches 30000
                // ms, but the running timer keeps its old interval until StartTimer runs again,
                // such as after the heartbeat-enabled setting is saved. On a parse failure the
                // previous cache is kept.
                _heartbeatInterval = Convert.ToInt32(s.Value);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientStartup, string.Format("Could not parse integer for heartbeat interval. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }

        private void HandleSavedSystemSetting_HeartbeatEnabledChanged(SystemSetting s)
        {
            var boolVal = false;
            try
            {
                // A value that cannot be converted leaves boolVal false, so a bad setting disables
                // the heartbeat instead of keeping the previous state.
                boolVal = Convert.ToBoolean(s.Value);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientStartup, string.Format("Could not parse boolean for enable/disable hub communication. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }

            _heartbeatEnabled = boolVal;

            // The timer is always stopped and restarted only when heartbeat and communication are
            // both enabled. StartTimer re-reads HeartbeatInterval, so this is also where a newly
            // saved interval takes effect.
            StopTimer();

            if (_heartbeatEnabled.Value && CommunicationAllowed)
            {
                StartTimer();
            }
        }

        private void HandleSavedSystemSetting_ServerIdentityChanged(SystemSetting s)
        {
            // Three transitions are handled. An empty id becoming set registers under the new id.
            // A changed id unregisters the old id and then registers the new one. A set id
            // becoming empty unregisters and clears it. Saving the same id again, or empty over
            // empty, does nothing.
            var value = s.Value == null ? null : s.Value.ToString();

            RequestResult result;

            if (string.IsNullOrEmpty(_serverId) && !string.IsNullOrEmpty(value))
            {
                //
                // Set server id.
                //
                _serverId = value;

                //
                // Register.
                //
                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                {
                    // Registration waits for an open client and enough license data; if either is
                    // missing, the id is still cached and a later reconnect's Register call uses
                    // it.
                    result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }
            }
            else if (!string.IsNullOrEmpty(_serverId) && !string.IsNullOrEmpty(value) && !value.Equals(_serverId))
            {
                //
                // Unregister (with old id).
                //
                if (ClientAvailableAndReady)
                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                // If Unregister throws, the exception leaves the handler before the id is
                // replaced, so the cached id still matches the hub. Otherwise Status is reset even
                // when no open client made the call, so it never claims a registration under the
                // old id.
                Status = RegistrationStatus.NotRegistered;

                //
                // Set new server id.
                //
                _serverId = value;

                //
                // Register.
                //
                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                {
                    result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }
            }
            else if (!string.IsNullOrEmpty(_serverId) && string.IsNullOrEmpty(value))
            {
                //
                // Unregister (with old id).
                //
                if (ClientAvailableAndReady)
                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                Status = RegistrationStatus.NotRegistered;

                //
                // Set server id to null.
                //
                _serverId = null;
            }
        }

        private void HandleSavedSystemSetting_LicenseKeyChanged(SystemSetting s)
        {
            // Follows the same three transitions as the server identity handler, except that a
            // changed key on a registered server asks the hub to move the existing registration to
            // the new key instead of unregistering.
            var value = s.Value == null ? null : s.Value.ToString();
            RequestResult result;

            if (string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(value))
            {
                //
                // Set license key.
                //
                _licenseKey = value;

                //
                // Register.
                //
                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                {
                    result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }
            }
            else if (!string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(value) && !value.Equals(_licenseKey))
            {
                // The in-place change needs enough license data (checked with the old key still
                // cached), an open client and a Registered status; otherwise the code falls back
                // to unregister, replace and register.
                if (HasEnoughLicenceDataToRegister && ClientAvailableAndReady && Status == RegistrationStatus.Registered)
                {
                    //
                    // We have a license key (old) and we have a new license key, different from the old one. We have a registration and a name.
                    // We will try to notify the Central Hub about the change of Key.
                    //

                    string lanIp;
                    try
                    {
                        // The first argument is the public IP as text. If that lookup fails, a
                        // random GUID string is sent instead, the same fallback
                        // RequestServerIdFromCentralHub uses.
                        lanIp = EnvironmentHelper.GetPublicIp().ToString();
                    }
                    catch
                    {
                        lanIp = Guid.NewGuid().ToString();
                    }

                    try
                    {
                        // The new key is cached only after the hub call returns. On failure the
                        // old key stays cached and the exception is wrapped with a user-facing
                        // message and thrown to the code that saved the setting.
                        result = _client.RequestChangeOfLicenseKeyForExistingServerId(lanIp, value, _licenseName, _serverId, GetDictionaryDataForRegistration());

                        _licenseKey = value;

                        Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;

                    }
                    catch(Exception ex)
                    {
                        throw new InternalOperationException("Failed to request change of existing license key in the Live Server. You may not be able to keep your Live ID after your license key has changed. If the connection with WelreRel Live is deactivated, you might have to reactivate and request a new Live ID from WelreRel Live.", ex);
                    }
                }
                else
                {
                    //
                    // Too hard to handle, just unregister, set and register.
                    //

                    //
                    // Unregister (with old id).
                    //
                    if (ClientAvailableAndReady)
                        _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                    Status = RegistrationStatus.NotRegistered;

                    _licenseKey = value;

                    //
                    // Register.
                    //
                    if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                    {
                        result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                        Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(_licenseKey) && string.IsNullOrEmpty(value))
            {
                //
                // Unregister (with old id).
                //
                if (ClientAvailableAndReady)
                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                // Clearing the key unregisters under the current server id; afterwards
                // HasEnoughLicenceDataToRegister is false unless the id is Demo, so reconnects
                // will not register.
                Status = RegistrationStatus.NotRegistered;

                //
                // Set license key to null.
                //
                _licenseKey = null;
            }
        }

        private void HandleSavedSystemSetting_LicenseNameChanged(SystemSetting s)
        {
            // Follows the server identity handler for LicenseName: the first value registers, a
            // different value unregisters and re-registers under the same id, and clearing the
            // name unregisters.
            var value = s.Value == null ? null : s.Value.ToString();
            RequestResult result;

            if (string.IsNullOrEmpty(_licenseName) && !string.IsNullOrEmpty(value))
            {
                //
                // Set license name.
                //
                _licenseName = value;

                //
                // Register.
                //
                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                {
                    result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }
            }
            else if (!string.IsNullOrEmpty(_licenseName) && !string.IsNullOrEmpty(value) && !value.Equals(_licenseName))
            {
                //
                // Unregister (with old id).
                //
                if (ClientAvailableAndReady) 
                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                Status = RegistrationStatus.NotRegistered;

                //
                // Set new license name.
                //
                _licenseName = value;

                //
                // Register.
                //
                if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister)
                {
                    result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                    Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                }
            }
            else if (!string.IsNullOrEmpty(_licenseName) && string.IsNullOrEmpty(value))
            {
                //
                // Unregister (with old id).
                //
                if (ClientAvailableAndReady)
                    _client.Unregister(_serverId, GetDictionaryDataForRegistration());

                Status = RegistrationStatus.NotRegistered;

                //
                // Set license name to null.
                //
                _licenseName = null;
            }
        }

        /// <summary>
        /// Callback for the System Setting where communication is allowed or not.
        /// </summary>
        /// <param name="s">The saved system setting.</param>
        private void HandleSavedSystemSetting_CommunicationAllowed(SystemSetting s)
        {
            var communicationAllowed = false;

            try
            {
                // A value that fails to convert leaves communicationAllowed false and caches
                // false, so bad input closes communication below.
                communicationAllowed = Convert.ToBoolean(s.Value);
                _communicationAllowed = communicationAllowed;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientStartup, string.Format("Could not parse boolean for enable/disable hub communication. Disabling communication. Error: {0}", LogHelper.BuildExceptionString(ex)));
                _communicationAllowed = false;
            }

            if (communicationAllowed)
            {
                // Enabling opens the channel and starts the timer. The extra Register call runs
                // only when a server id is known and the attempt inside EstablishCommunication did
                // not already reach Registered.
                EstablishCommunication();

                if (_serverId != null)
                {
                    if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister && Status != RegistrationStatus.Registered)
                    {
                        var result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                        Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
                    }
                }
            }
            else
            {
                // Disabling stops the timer, unregisters if possible and drops the client. Saving
                // the setting as true again is what reopens it.
                CloseCommunication();
            }
        }

        #endregion

        /// <summary>
        /// Plain wrapper over _registrationStatus with no locking; both the timer thread and the
        /// setting handlers write it.
        /// </summary>
        private RegistrationStatus Status
        {
            get { return _registrationStatus; }
            set { _registrationStatus = value; }
        }

        /// <summary>
        /// Skips the hub call when already Registered, so callers can invoke it after every
        /// reconnect. Because a forced reconnect resets Status to NotRegistered, the call goes
        /// through after OpenChannel(true) when the other conditions hold.
        /// </summary>
        private void Register()
        {
            if (ClientAvailableAndReady && HasEnoughLicenceDataToRegister && Status != RegistrationStatus.Registered)
            {
                var result = _client.Register(_serverId, _licenseKey, _licenseName, GetDictionaryDataForRegistration());
                Status = result.Registration == null ? RegistrationStatus.Unknown : result.Registration.Value;
            }
        }

        private bool ClientAvailableAndReady
        {
            get
            {
                // True only for a created client in the Opened state; a faulted, closing or closed
                // client counts as unavailable.
                return _client != null && _client.State == CommunicationState.Opened;
            }
        }

        private bool HasEnoughLicenceDataToRegister
        {
            get
            {
                // For example, a key K and a name N qualify with any server id; with a key but no
                // name, only a server id exactly equal to Demo qualifies.
                return (!string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(_licenseName)) || "Demo".Equals(_serverId);
            }
        }

        #region Private methods

        /// <summary>
        /// Gets binding.
        /// </summary>
        private static Binding GetBinding()
        {
            // NetTcpBinding with default settings. Its default transport security uses Windows
            // credentials, which CreateClientAndSetCredentials supplies.
            return new NetTcpBinding();
        }

        /// <summary>
        /// Gets endpoint address.
        /// </summary>
        private static EndpointAddress GetEndpointAddress()
        {
            // The address is read from settings each time a client is created, so a changed
            // CentralHubAddress takes effect on the next reconnect.
            return new EndpointAddress(GetEndpointBindingAddress());
        }

        private static string GetEndpointBindingAddress()
        {
            try
            {
                var setting = BusinessInstances.SystemSetting.GetSystemSettingByName("CentralHubAddress");

                // A missing setting, a null value or empty text falls back to the default address.
                // So does any exception while reading settings, which is logged first.
                if (setting == null || setting.Value == null || string.IsNullOrEmpty(setting.Value.ToString()))
                    return DefaultHubAddress;
                return setting.Value.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogError(LogCategoryHubClientStartup, ex);
                return DefaultHubAddress;
            }

        }

        /// <summary>
        /// Establishes communication channel with hub.
        /// </summary>
        private void EstablishCommunication()
        {
            // Forces a fresh channel and a registration attempt, then starts the heartbeat. The
            // timer is started even if opening failed, so the next heartbeat retries the
            // connection.
            TryOpenChannelIfAllowed(true, true);

            StartTimer();
        }

        /// <summary>
        /// Closes communication channel to hub.
        /// </summary>
        public void CloseCommunication()
        {
            // The heartbeat is stopped before the channel is torn down, so no new timer tick sends
            // a heartbeat over the client being dropped.
            StopTimer();

            ForceCommunicationChannelShutdown();
        }

        /// <summary>
        /// Opens channel to central hub.
        /// </summary>
        /// <param name="force">Force opening and re-initiation of channel.</param>
        private void OpenChannel(bool force)
        {
            var doCreate = true;

            // A client that exists but is not Opened, for example one that is faulted, is also shut
            // down here, so its status is reset before the new client is created below.
            if (ClientAvailableAndReady)
            {
                // Only an Opened client with force false is kept. Every other existing client is
                // shut down first, which unregisters it if possible and resets Status.
                if (!force && _client.State == CommunicationState.Opened)
                {
                    LogHelper.Logger.LogStatus(LogCategoryHubClientStartup, string.Format("Channel is already opened."));
                    doCreate = false;
                }
                else
                    ForceCommunicationChannelShutdown();
            }
            else if (_client != null)
                ForceCommunicationChannelShutdown();

            try
            {
                if (doCreate)
                {
                    // Failures here, including Open throwing for an unreachable hub, are caught
                    // below. _client may then be null or hold a client that is not Opened, which
                    // ClientAvailableAndReady treats as unavailable.
                    CreateClientAndSetCredentials();

                    LogHelper.Logger.LogStatus(LogCategoryHubClientStartup, string.Format("Opening service channel for Hub Communicator."));

                    _client.Open();

                    SetClientTimeoutProperties();

                    LogHelper.Logger.LogStatus(LogCategoryHubClientStartup,
                                               string.Format("Service channel for Hub Communicator opened."));
                }
            }
            catch (Exception ex)
            {
                // An allowance check decides whether this failure is written and is told when it
                // was, so repeated connection failures, such as one per heartbeat, do not each
                // produce an error entry.
                if (LogHelper.AllowanceBag.AllowedToLog(typeof(CentralHubData)))
                {
                    LogHelper.Logger.LogError(LogCategoryHubClientStartup, LogHelper.BuildExceptionString(ex));

                    LogHelper.AllowanceBag.SignalizeLogged(typeof(CentralHubData));
                }
            }
        }

        /// <summary>
        /// Applies a 15-second operation timeout to both the duplex and the plain inner channel, so
        /// a hub call such as Heartbeat fails with a timeout after 15 seconds instead of using the
        /// binding's send timeout.
        /// </summary>
        private void SetClientTimeoutProperties()
        {
            if (_client.InnerDuplexChannel != null)
                _client.InnerDuplexChannel.OperationTimeout = new TimeSpan(0, 0, 15);
            if (_client.InnerChannel != null)
                _client.InnerChannel.OperationTimeout = new TimeSpan(0, 0, 15);
        }

        private void CreateClientAndSetCredentials()
        {
            // A new callback object and instance context are built for each client, so hub
            // callbacks go to a fresh CentralHubCallback after every reconnect. The credential is
            // set here, before OpenChannel calls Open.
            _client = new CentralHubClient(new InstanceContext(new CentralHubCallback()), GetBinding(), GetEndpointAddress());
            if (_client.ChannelFactory.Credentials != null)
                _client.ChannelFactory.Credentials.Windows.ClientCredential = new NetworkCredential("HubClientUser", "<password>");
        }

        /// <summary>
        /// Each of these three readers returns the setting's value as text, or null when the
        /// setting or its value is missing. Only the constructor uses them; later changes arrive
        /// through the EntitySaved handlers.
        /// </summary>
        private string GetServerId()
        {
            var sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("ServerIdentity");
            return sysSetting == null || sysSetting.Value == null ? null : sysSetting.Value.ToString();
        }

        private string GetLicenseKey()
        {
            var sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("LicenseKey");
            return sysSetting == null || sysSetting.Value == null ? null : sysSetting.Value.ToString();
        }

        private string GetLicenseName()
        {
            var sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("LicenseName");
            return sysSetting == null || sysSetting.Value == null ? null : sysSetting.Value.ToString();
        }

        private Dictionary<string, string> GetDictionaryDataForRegistration()
        {
            // Builds the metadata sent with register and unregister calls: server version,
            // platform string, a comma-joined peripheral list and uptime. For example, peripherals
            // named A and B give "A,B", and none give an empty string.
            var retVal = new Dictionary<string, string>();
            try
            {
                var peripheralNames = PeripheralAccess.GetPeripheralDevices().Select(s => s.Name).ToList();
                var sb = new StringBuilder();
                foreach (var peripheralName in peripheralNames)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(peripheralName);
                }

                retVal.Add("ServerVersion", "3.2.1.0");
                retVal.Add("Platform", PlatformHelper.GetOSString());
                retVal.Add("Peripherals", sb.ToString());
                // Uptime is optional, and the key is omitted if it cannot be computed. Any other
                // failure returns the keys added so far, possibly none, instead of failing the hub
                // call.
                try
                {
                    retVal.Add("Uptime", (DateTime.Now - StaticStore.ServerStarted).ToString());
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning(LogCategoryHubClientExecution, string.Format("Failed to create dictionary for hub communication. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
            return retVal;
        }

        /// <summary>
        /// Gets the amount of milliseconds between the alive messages to the central hub
        /// </summary>
        private int HeartbeatInterval
        {
            // The value is in milliseconds and is read once from CentralHubHeartbeatInterval and
            // cached. A missing setting or an unconvertible value gives 60000, one minute; after
            // that only the interval-saved handler changes the cache.
            get
            {
                //
                // not cached, get from db and cache
                //
                if (_heartbeatInterval == null)
                {
                    var sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("CentralHubHeartbeatInterval");
                    if (sysSetting != null)
                    {
                        try
                        {
                            _heartbeatInterval = Convert.ToInt32(sysSetting.Value);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.LogWarning(LogCategoryHubClientStartup, string.Format("Could not parse integer for heartbeat. Error: {0}", LogHelper.BuildExceptionString(ex)));

                            //
                            // default heartbeat time
                            //
                            _heartbeatInterval = 60000;
                        }
                    }
                    else _heartbeatInterval = 60000;
                }

                return _heartbeatInterval.Value;
            }
        }

        /// <summary>
        /// Gets whether communication is allowed or not.
        /// </summary>
        private bool CommunicationAllowed
        {
            // Read lazily and cached, with a missing or unconvertible setting counting as not
            // allowed. Only the communication-allowed handler replaces the cache, so a change that
            // does not raise EntitySaved is not noticed.
            get
            {
                //
                // not cached, get from db and cache
                //
                if (_communicationAllowed == null)
                {
                    var sysSetting = BusinessInstances.SystemSetting.GetSystemSettingByName("CentralHubCommunicationAllowed");
                    if (sysSetting != null)
                    {
                        try
                        {
                            _communicationAllowed = Convert.ToBoolean(sysSetting.Value);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.LogWarning(LogCategoryHubClientStartup, string.Format("Could not parse boolean for enable/disable hub communication. Error: {0}", LogHelper.BuildExceptionString(ex)));
                            _communicationAllowed = false;
                        }
                    }
                    else _communicationAllowed = false;
                }

                return _communicationAllowed.Value;
            }

        }

        public ChannelCommunicationState GetChannelCommunicationState()
        {
            // A disabled state takes priority over any client state, and with communication
            // allowed but no client the state is Unknown. Otherwise the WCF state is mapped by
            // name, for example Opened to ChannelCommunicationState.Opened; a name with no match
            // is logged and reported as Unknown.
            if (!CommunicationAllowed)
            {
                return ChannelCommunicationState.Disabled;
            }
            else
            {
                if (_client == null)
                {
                    return ChannelCommunicationState.Unknown;
                }
                else
                {
                    var state = _client.State.ToString();
                    try
                    {
                        //
                        // ChannelCommunicationState is the same as CommunicationState from WCF service, but added the values -1 and -2.
                        //
                        return (ChannelCommunicationState)Enum.Parse(typeof(ChannelCommunicationState), state);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.LogError(LogCategoryHubClientEventHandling, string.Format("Failed to parse state value for communication state. Error: {0}", LogHelper.BuildExceptionString(ex)));
                    }
                    return ChannelCommunicationState.Unknown;
                }
            }
        }

        public RegistrationStatus GetRegistrationStatus()
        {
            // Disabled communication reports NotRegistered and an Unknown channel reports Unknown,
            // whatever Status holds. For each real channel state, including Faulted or Closed, the
            // cached Status is returned unchanged.
            var communicationState = GetChannelCommunicationState();
            switch (communicationState)
            {
                case ChannelCommunicationState.Unknown:
                    return RegistrationStatus.Unknown;
                case ChannelCommunicationState.Disabled:
                    return RegistrationStatus.NotRegistered;
                default:
                    return Status;
            }
        }

        #endregion

        public RequestResult RequestServerIdFromCentralHub()
        {
            // Asks the hub for a server id over an open channel, sending the license key and name
            // with no extra data. The default result is returned only when communication is
            // disabled. When it is allowed but the channel is not Opened, the method returns null,
            // so callers must handle both.
            var retVal = new RequestResult
            {
                Registration = RegistrationStatus.Unknown,
                Result = ResultStatus.CommunicationDisabled,
                Message = "Communication with hub is disabled."
            };

            if (!CommunicationAllowed)
            {
                return retVal;
            }
            else
            {
                var channelCommunicationState = GetChannelCommunicationState();

                if (channelCommunicationState == ChannelCommunicationState.Opened)
                {
                    string lanIp;
                    try
                    {
                        lanIp = EnvironmentHelper.GetPublicIp().ToString();
                    }
                    catch
                    {
                        lanIp = Guid.NewGuid().ToString();
                    }

                    // The hub response is returned unchanged, and neither _serverId nor Status is
                    // updated here. If the returned id is later saved as the ServerIdentity
                    // setting, the identity handler registers with it.
                    return _client.RequestServerId(lanIp, _licenseKey, _licenseName, null);
                }
            }
            
            return null;
        }
    }
}
