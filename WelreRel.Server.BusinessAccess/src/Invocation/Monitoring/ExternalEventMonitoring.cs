using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Common;
using WelreRel.Common.Helpers;
using WelreRel.Wrappers.Telldus;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Wrappers.RFXCom;
using WelreRel.Server.BusinessAccess.Invocation.Monitoring.RFXCom;
using WelreRel.Common.Exceptions;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    /// <summary>
    /// Handles external event registration and enqueueing for processing based in inbound event type.
    /// </summary>
    public sealed class ExternalEventMonitoring
    {
        /// <summary>
        /// Default value if min queue delay is not specified in system settings or failed to parse.
        /// </summary>
        private const int DefaultValueMinMonitorQueueProcessing = 0;

        /// <summary>
        /// Default value used if default times frame threshold is not set or did not parse.
        /// </summary>
        private const int DefaultValueIdenticalEventsThreshold = 2500;

        /// <summary>
        /// Instance of singleton
        /// </summary>
        private static ExternalEventMonitoring _instance;
        
        /// <summary>
        /// QueueProcessor used to enqueue events to server for processing.
        /// </summary>
        private readonly IExternalEventProcessor _queueProcessor;

        /// <summary>
        /// FIFO queue containing latest history of intercepted entity events.
        /// </summary>
        private readonly LimitedQueue<NativeEntityEvent> _interceptionHistory = new LimitedQueue<NativeEntityEvent>(DefaultValueIdenticalEventsThreshold);

        /// <summary>
        /// FIFO queue containing latest history of intercepted entity events.
        /// </summary>
        private readonly LimitedQueue<NativeRawStringEvent> _rawStringInterceptionHistory = new LimitedQueue<NativeRawStringEvent>(40);

        /// <summary>
        /// Minimum processing period for queue. Events are only processed when at least this amount of time has passed since last processing.
        /// </summary>
        private int _minMonitorQueueProcessing = -1;

        /// <summary>
        /// Tick threshold for timeframe that makes two events identical..
        /// </summary>
        private int _identicalEventsTimePeriodThreshold = -1;

        /// <summary>
        /// Telldus wrapper callback functions.
        /// </summary>
        private TellStickWrapper_V30.RawListeningCallbackFunction _rawListeningCallbackFunction;
        private TellStickWrapper_V30.EventCallbackFunction _eventCallbackFunction;
        private TellStickWrapper_V30.DeviceChangeEventCallbackFunction _deviceChangeEventCallbackFunction;
        private TellStickWrapper_V30.SensorCallbackFunction _sensorCallbackFunction;

        /// <summary>
        /// Constructor passes along the queue processor.
        /// </summary>
        /// <param name="queueProcessor">IExternalEventProcessor used to queue up events for processing</param>
        private ExternalEventMonitoring(IExternalEventProcessor queueProcessor) 
        {
            _queueProcessor = queueProcessor;

            //Update default processing delay. 
            WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.EntitySaved += new EventHandler<EntityStorageEventArgs<SystemSetting>>(SystemSettingEntitySaved);
        }

        #region Singleton Implementation

        /// <summary>
        /// Create instance of ExternalEventMonitoring.
        /// </summary>
        public static ExternalEventMonitoring CreateInstance(IExternalEventProcessor queueProcessor)
        {
            // CreateInstance may be called only once. A second call throws, even if the first one
            // failed in Init, because _instance is set before Init runs.
            if (_instance != null) throw new InvalidOperationException(string.Format("Instance of {0} is already created.", typeof(ExternalEventMonitoring).Name));

            _instance = new ExternalEventMonitoring(queueProcessor);
            // Init may throw on bad configuration. _instance is then left set but only partly
            // initialised, and Instance returns it anyway.
            _instance.Init();
            
            return _instance;
        }

        /// <summary>
        /// Gets instance of ExternalEventMonitoring. 
        /// Needs to be initialized by CreateInstance before hand.
        /// </summary>
        public static ExternalEventMonitoring Instance 
        {
            get
            {
                // Returns null until CreateInstance has run.
                return _instance;
            }
        }

        #endregion

        #region Init

        /// <summary>
        /// Registers event handles for Tellstick.
        /// </summary>
        private void Init()
        {
            bool telldusWrapperEnabled = GetSystemSettingBoolValue("TelldusWrapperEnabled", true);
            bool rfxComWrapperEnabled = GetSystemSettingBoolValue("RFXComWrapperEnabled", false);
            

            if (telldusWrapperEnabled)
            {
                InitTelldusWrapper();
            } 
            else
            {
                // Startup fails when the Telldus wrapper is disabled. RFXCom alone is not
                // accepted.
                throw new NotImplementedException("TelldusWrapper is mandatory");
            }

            if (rfxComWrapperEnabled)
            {
                InitRFXComWrapper();
            }
        }

        /// <summary>
        /// Initialize TelldusWrapper and register interception callback
        /// </summary>
        public void InitTelldusWrapper() 
        {
            //SystemSettings mingles the setting and control over what kind of callbacks there is registered for the Telldus wrapper (Default: Raw, Device, DeviceChange)
            bool telldusRawEvents = GetSystemSettingBoolValue("TelldusCallbackRawEnabled", true);
            bool telldusDeviceEvents = GetSystemSettingBoolValue("TelldusCallbackDeviceEventEnabled", true);
            bool telldusDeviceChangeEvents = GetSystemSettingBoolValue("TelldusCallbackDeviceChangeEnabled", true);
            bool telldusSensorEvents = GetSystemSettingBoolValue("TelldusCallbackSensorEventEnabled", true);
            

            //Start intercepting Raw events.
            if (telldusRawEvents) 
            {
                LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", "Registering Telldus Raw event");

                // Each delegate is kept in a field so it stays reachable while native code holds
                // the callback. A delegate held only locally could be collected, and the next
                // native call into it would fail.
                _rawListeningCallbackFunction = new TellStickWrapper_V30.RawListeningCallbackFunction(TellStickRawEventOccurred);
                TellStickWrapper_V30.Instance.tdRegisterRawDeviceEvent(_rawListeningCallbackFunction, null);
            }

            //Start intercepting Device events.
            if (telldusDeviceEvents) 
            {
                LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", "Registering Telldus Device event");
                
                _eventCallbackFunction = new TellStickWrapper_V30.EventCallbackFunction(TellStickDeviceEventOccurred);
                TellStickWrapper_V30.Instance.tdRegisterDeviceEvent(_eventCallbackFunction, null);
            }

            //Start intercepting DeviceChange events.
            if (telldusDeviceChangeEvents) 
            {
                LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", "Registering Telldus Device Change event");

                _deviceChangeEventCallbackFunction = new TellStickWrapper_V30.DeviceChangeEventCallbackFunction(TellStickDeviceChangeEventOccurred);
                TellStickWrapper_V30.Instance.tdRegisterDeviceChangeEvent(_deviceChangeEventCallbackFunction, null);
            }

            //Start intercepting SensorEvents events.
            if (telldusSensorEvents) 
            {
                LogHelper.Logger.LogInfo("BusinessAccess - Monitoring/Enqueueing", "Registering Telldus Sensor event");

                _sensorCallbackFunction = new TellStickWrapper_V30.SensorCallbackFunction(TellStickSensorEventOccurred);
                TellStickWrapper_V30.Instance.tdRegisterSensorEvent(_sensorCallbackFunction, null);
            }
        }

        /// <summary>
        /// Initialize the RFXComWrapper and register interception callback.
        /// </summary>
        private void InitRFXComWrapper()
        {
            // Disconnect comes first so a repeated init does not leave an earlier connection open
            // before listeners are added and a new connection is made.
            RFXComWrapper.Instance.Disconnect();
            // Log listeners are bound before connecting so messages from the connect step are
            // captured.
            BindLogEventsToRfxTrx();

            //Start intercepting Raw events.
            bool rfxComRawEvents = GetSystemSettingBoolValue("RFXComCallbackRawEnabled", true);
            if (rfxComRawEvents) 
            {
                // The listener is registered before Connect so events arriving right after
                // connecting are not missed.
                RFXComWrapper.Instance.RegisterRawEventListener(RFXComRawEventOccurred);
            }

            // read settings, figure out what to connect to and connect!
            SystemSetting mode = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("RFXComMode");
            // Enum.Parse throws if RFXComMode is missing (mode is null) or names no mode; nothing
            // here catches it, so Init fails.
            RFXComMode connectMode = (RFXComMode) Enum.Parse(typeof(RFXComMode), mode.Value.ToString());
            switch (connectMode) 
            {
                case RFXComMode.COM:
                    SystemSetting comPort = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("RFXComComPortName");
                    if (comPort == null || string.IsNullOrEmpty(comPort.Value.ToString())) 
                    {
                        throw new ConfigurationException("Name of serial port not specified for RFXComWrapper. Disable wrapper or specify ComPort.");
                    }
                    RFXComWrapper.Instance.Connect(comPort.Value.ToString());
                    break;

                case RFXComMode.TCP:
                    SystemSetting tcpPort = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("RFXComTCPPort");
                    if (tcpPort == null || string.IsNullOrEmpty(tcpPort.Value.ToString()))
                    {
                        throw new ConfigurationException("TCP port not specified for RFXComWrapper. Disable wrapper or specify port.");
                    }
                    SystemSetting ip = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("RFXComIPAddress");
                    if (ip == null || string.IsNullOrEmpty(ip.Value.ToString()))
                    {
                        throw new ConfigurationException("IP not specified for RFXComWrapper. Disable wrapper or specify IP.");
                    }
                    // int.Parse throws on a non-numeric port, aborting startup.
                    RFXComWrapper.Instance.Connect(ip.Value.ToString(), int.Parse(tcpPort.Value.ToString()));
                    break;

                default: throw new NotSupportedException(string.Format("Mode {0} not supported.", connectMode));
            }
            
        }

        /// <summary>
        /// Binds log events coming from the RFXtrx driver wrapper to the applications logger.
        /// </summary>
        private void BindLogEventsToRfxTrx() 
        {
            // The debug listener is bound only if debug logging is on at init time. Turning it on
            // later has no effect on the RFXtrx wrapper.
            if (LogHelper.DebugLogging) 
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", "Binding log events to RFXtrx Wrapper");

                RFXComWrapper.Instance.RegisterDebugEventListener(LogHelper.Logger.LogDebug);
            }

            RFXComWrapper.Instance.RegisterErrorMessageEventListener(LogHelper.Logger.LogError);
            RFXComWrapper.Instance.RegisterInfoEventListener(LogHelper.Logger.LogInfo);
            RFXComWrapper.Instance.RegisterStatusEventListener(LogHelper.Logger.LogStatus);
            RFXComWrapper.Instance.RegisterWarningMessageEventListener(LogHelper.Logger.LogWarning);

        }


        /// <summary>
        /// Gets a boolean value from Telldus system setting. Returns default value if it could not find a setting or it did not parse.
        /// </summary>
        /// <param name="systemSettingName">Name of system setting to fetch from database.</param>
        /// <param name="defaultValue">Default boolean value to return if no setting could be found or parse.</param>
        /// <returns>Boolean flag parsed from system setting or the passed default value..</returns>
        private bool GetSystemSettingBoolValue(string systemSettingName, bool defaultValue) 
        {
            SystemSetting setting = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName(systemSettingName);

            try 
            {
                // A missing setting yields the default. An unparsable value logs a warning and
                // also yields the default. A setting whose Value is null throws
                // NullReferenceException, which is not caught here.
                return setting == null ? defaultValue : bool.Parse(setting.Value.ToString());
            }
            catch (FormatException) 
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Failed to parse boolean setting for {0}.", systemSettingName));
            }

            return defaultValue;
        }

        /// <summary>
        /// Method for parsing possible values in system settings.
        /// 
        /// Defaults: Warning and fallback to given default value.
        /// </summary>
        /// <param name="setting">System setting entity - may be null</param>
        /// <returns>System setting value if not null, default value if not found or parse failed</returns>
        private int GetIdenticalEventsTimePeriodThresholdFromSetting(SystemSetting setting)
        {
            if (setting != null)
            {
                // A null value is treated as an empty string, which fails to parse and falls back
                // to 2500 ms. A negative number parses and is returned unchanged.
                string rawValue = setting.Value == null ? string.Empty : setting.Value.ToString();
                int threshold;
                bool successfulTryParse = int.TryParse(rawValue, out threshold);

                if (!successfulTryParse)
                {
                    string logMessage = string.Format("Could not parse {0} in settings. Value will be set to {1}ms.", "IdenticalEventsTimePeriodThreshold", DefaultValueIdenticalEventsThreshold);

                    LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", logMessage);

                    return DefaultValueIdenticalEventsThreshold;
                }
                else
                {
                    return threshold;
                }
            }
            else
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Could not find system setting {0}. Setting to default of {1}.", "IdenticalEventsTimePeriodThreshold", DefaultValueIdenticalEventsThreshold));
            }

            return DefaultValueIdenticalEventsThreshold;
        }

        /// <summary>
        /// Method for parsing possible values in system settings.
        /// 
        /// Defaults: Warning and fallback to given default value.
        /// </summary>
        /// <param name="setting">System setting entity - may be null</param>
        /// <returns>System setting value if not null, default value if not found or parse failed</returns>
        private int GetMinMonitorQueueProcessingDelayFromSetting(SystemSetting setting)
        {
            if (setting != null)
            {
                // A null value is treated as an empty string, which fails to parse and falls back
                // to 0. Zero means no delay, and -1 would make the property reload from settings
                // on its next read.
                string rawValue = setting.Value == null ? string.Empty : setting.Value.ToString();
                int threshold;
                bool successfulTryParse = int.TryParse(rawValue, out threshold);

                if (!successfulTryParse)
                {
                    string logMessage = string.Format("Could not parse {0} in settings. Value will be set to {1}ms.", "MinMonitorQueueProcessingDelay", DefaultValueMinMonitorQueueProcessing);

                    LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", logMessage);

                    return DefaultValueMinMonitorQueueProcessing;
                }
                else
                {
                    return threshold;
                }
            }
            else
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Could not find system setting {0}. Setting to default of {1}.", "MinMonitorQueueProcessingDelay", DefaultValueMinMonitorQueueProcessing));
            }

            return DefaultValueMinMonitorQueueProcessing;
        }

        /// <summary>
        /// Event handler for saving system setting entities.
        /// </summary>
        private void SystemSettingEntitySaved(object sender, EntityStorageEventArgs<SystemSetting> e)
        {
            //Only do something when wasn't null
            if (e.Entity != null)
            {
                SystemSetting entity = e.Entity;

                //Only do something when the default queue delay system setting has been changed
                if ("MinMonitorQueueProcessingDelay".Equals(entity.Name))
                {
                    HandleMinMonitorQueueProcessingDelaySystemSettingSaved(entity);
                }
            }
        }

        /// <summary>
        /// When a system setting has been saved for queue processing delays, we check if its correct and if it is.
        ///  we can store that value in the ExternalEventMonitoring class.
        /// </summary>
        /// <param name="setting">SystemSetting for min queue processing delay threshold</param>
        private void HandleMinMonitorQueueProcessingDelaySystemSettingSaved(SystemSetting setting)
        {
            try
            {
                // Replaces the cached delay in place. A new value applies only to invokers built
                // after this point, because each event builds its own invoker.
                _minMonitorQueueProcessing = GetMinMonitorQueueProcessingDelayFromSetting(setting);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("Failed to handle saving setting MinMonitorQueueProcessingDelay. Error: {0}", LogHelper.BuildExceptionString(ex)));
            }
        }
        #endregion

        #region Eventhandlers

        /// <summary>
        /// Event handler for telldus wrappers interception of sensor events.
        /// </summary>
        /// <param name="protocol">Native Protocol</param>
        /// <param name="model">Native Model</param>
        /// <param name="id">Identifier for device/sensor</param>
        /// <param name="dataType">Type of data from device (0=1=temperature, 2=humidity)</param>
        /// <param name="val">String value of what dataType from device is holding</param>
        /// <param name="timestamp">timestamp for event occuring</param>
        /// <param name="callbackId">CallbackId</param>
        /// <param name="obj">Obj</param>
        /// <param name="ex">managed exception</param>
        /// <returns></returns>
        private int TellStickSensorEventOccurred(string protocol, string model, int id, int dataType, string val, int timestamp, int callbackId, object obj, TellStickWrapper_V30.UnmanagedException ex)
        {
            // Errors reported by the wrapper are logged and swallowed. Returning 0 keeps the
            // native caller going.
            if (ex != null) 
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to handle SensorEvent. Error: {0}", LogHelper.BuildExceptionString(ex.InnerException??ex)));
                return 0;
            }

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("SensorEvent: {0}, {1}, {2}", string.Copy(protocol).CleanNullTerminatedString(), string.Copy(model).CleanNullTerminatedString(), string.Copy(val).CleanNullTerminatedString()));
            }
            
            // A fresh invoker is built for every event. It gets the current delay, where zero or a
            // negative value becomes TimeSpan.Zero. Sensor events share _interceptionHistory with
            // the device and raw invokers.
            TelldusSensorEventInvoker sei = new TelldusSensorEventInvoker(_interceptionHistory, _queueProcessor, (MinMonitorQueueProcessing>0) ? TimeSpan.FromMilliseconds(MinMonitorQueueProcessing) : TimeSpan.Zero, AlreadyInterceptedEqualEventWithinTimeframe);
            // Protocol, model and value are copied into new strings before the hand-off, so the
            // entry never shares string instances with what the native callback passed in.
            TelldusSensorEventEntry eventEntry = new TelldusSensorEventEntry() { CallbackId = callbackId, DataType = dataType, Id = id, Model = string.Copy(model), Obj = obj, Protocol = string.Copy(protocol), TimeStamp = timestamp, Value = string.Copy(val) };

            // Forces a full collection on every sensor event, inside the native callback thread,
            // before the work is queued.
            GC.Collect();
            
            // The entry is passed as the work-item state and cast back on the pool thread. The
            // callback returns to the native caller right away, and the dedup check and enqueue
            // run later on another thread.
            ThreadPool.QueueUserWorkItem((state) => sei.EventOccurred((TelldusSensorEventEntry)state) , eventEntry);
            
            return 0;
        }

        /// <summary>
        /// Event handler for telldus wrappers interception of raw events.
        /// </summary>
        /// <param name="data">Data received from telldus wrapper</param>
        /// <param name="controllerId">controllerId</param>
        /// <param name="callbackId">CallbackId</param>
        /// <param name="obj">Obj</param>
        /// <param name="ex">managed exception</param>
        /// <returns></returns>
        private int TellStickRawEventOccurred(string data, int controllerId, int callbackId, object obj, TellStickWrapper_V30.UnmanagedException ex)
        {
            if (ex != null)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to handle RawEvent. Error: {0}", LogHelper.BuildExceptionString(ex.InnerException??ex)));
                return 0;
            }

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("RawEvent: {0}", string.Copy(data).CleanNullTerminatedString()));
            }

            //  Send event to devices for interception plugins
            TelldusRawEventInvoker rei = new TelldusRawEventInvoker(_interceptionHistory, _rawStringInterceptionHistory, _queueProcessor, (MinMonitorQueueProcessing > 0) ? TimeSpan.FromMilliseconds(MinMonitorQueueProcessing) : TimeSpan.Zero, AlreadyInterceptedEqualEventWithinTimeframe, AlreadyInterceptedEqualEventWithinTimeframe, AlreadyInterceptedRawStringWithinTimeframe);
            // Data is copied before queuing so the pool thread works on its own string instance.
            TelldusRawEventEntry eventEntry = new TelldusRawEventEntry() { CallbackId = callbackId, ControllerId = controllerId, Data = string.Copy(data), Obj = obj };

            GC.Collect();

            //Subthread will always crash if managed object will be disposed (not copied)
            ThreadPool.QueueUserWorkItem((state) => rei.EventOccurred((TelldusRawEventEntry)state), eventEntry);

            return 0;
        }

        /// <summary>
        /// Event handler for telldus wrappers interception of device events.
        /// </summary>
        /// <param name="deviceId">id of device sending event</param>
        /// <param name="method">method</param>
        /// <param name="data">Data containing device specific code used to switch on/off</param>
        /// <param name="callbackId">CallbackId</param>
        /// <param name="obj">Obj</param>
        /// <param name="ex">managed exception</param>
        /// <returns></returns>
        private int TellStickDeviceEventOccurred(int deviceId, int method, string data, int callbackId, object obj, TellStickWrapper_V30.UnmanagedException ex)
        {
            if (ex != null)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to handle DeviceEvent. Error: {0}", LogHelper.BuildExceptionString(ex.InnerException??ex)));
                return 0;
            }

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceEvent: {0}, {1}, {2}", deviceId, string.Copy(data).CleanNullTerminatedString(), method));
            }

            // Device events use the NativeDeviceEvent overload of the duplicate check, which only
            // matches Fetch operations with the same device code and type.
            TelldusDeviceEventInvoker dei = new TelldusDeviceEventInvoker(_interceptionHistory, _queueProcessor, (MinMonitorQueueProcessing > 0) ? TimeSpan.FromMilliseconds(MinMonitorQueueProcessing) : TimeSpan.Zero, AlreadyInterceptedEqualEventWithinTimeframe);
            TelldusDeviceEventEntry eventEntry = new TelldusDeviceEventEntry() { CallbackId = callbackId, Data = string.Copy(data), DeviceId = deviceId, Method = method, Obj = obj };

            GC.Collect();

            //Subthread will always crash if managed object will be disposed (not copied)
            ThreadPool.QueueUserWorkItem((state) => dei.EventOccurred((TelldusDeviceEventEntry)state), eventEntry);

            return 0;
        }

        /// <summary>
        /// Event handler for telldus wrappers interception of device change events.
        /// </summary>
        /// <param name="deviceId">id of device changed</param>
        /// <param name="changeEvent">changeEvent</param>
        /// <param name="changeType">changeType</param>
        /// <param name="callbackId">CallbackId</param>
        /// <param name="obj">Obj</param>
        /// <param name="ex">managed exception</param>
        /// <returns></returns>
        private int TellStickDeviceChangeEventOccurred(int deviceId, int changeEvent, int changeType, int callbackId, object obj, TellStickWrapper_V30.UnmanagedException ex)
        {
            if (ex != null)
            {
                LogHelper.Logger.LogCritical("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to handle DeviceChangeEvent. Error: {0}", LogHelper.BuildExceptionString(ex.InnerException??ex)));
                return 0;
            }

            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("DeviceChangeEvent: {0}, {1}, {2}", deviceId, changeEvent, changeType));
            }

            // Change events take two check delegates and do no GC.Collect before queuing, unlike
            // the other Telldus handlers.
            TelldusDeviceChangeEventInvoker dcei = new TelldusDeviceChangeEventInvoker(_interceptionHistory, _queueProcessor, (MinMonitorQueueProcessing > 0) ? TimeSpan.FromMilliseconds(MinMonitorQueueProcessing) : TimeSpan.Zero, AlreadyInterceptedEqualEventWithinTimeframe, AlreadyInterceptedEqualEventWithinTimeframe);
            TelldusDeviceChangeEventEntry eventEntry = new TelldusDeviceChangeEventEntry() { CallbackId = callbackId, DeviceId = deviceId, ChangeType = changeType, ChangeEvent = changeEvent, Obj = obj };

            //Subthread will always crash if managed object will be disposed (not copied)
            ThreadPool.QueueUserWorkItem((state) => dcei.EventOccurred((TelldusDeviceChangeEventEntry)state), eventEntry);

            return 0;
        }

        /// <summary>
        /// Event handler for RFXComWrapper. Receives inbound events from devices and systems speaking the rfxcom protocol.
        /// </summary>
        private void RFXComRawEventOccurred(object sender, RFXComEventArgs args)
        {
            if (LogHelper.DebugLogging)
            {
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("RawEvent: {0}", args));
            }

            //Send event to devices for interception plugins
            RFXComRawEventInvoker rei = new RFXComRawEventInvoker(_interceptionHistory, _queueProcessor, (MinMonitorQueueProcessing > 0) ? TimeSpan.FromMilliseconds(MinMonitorQueueProcessing) : TimeSpan.Zero, AlreadyInterceptedEqualEventWithinTimeframe, AlreadyInterceptedEqualEventWithinTimeframe);
            // The decoded message is flattened into key/value pairs on the wrapper's thread,
            // before the hand-off, so the pool thread does not need the event args.
            ICollection<KeyValuePair<string, string>> eventPropertiesCollection = args.DecodedMessage.CreateKeyValuePairCollection();
            
            RFXComRawEventEntry eventEntry = new RFXComRawEventEntry() { Data = args.ToString(), DecodedData = eventPropertiesCollection};

            //Subthread will always crash if managed object will be disposed (not copied)
            ThreadPool.QueueUserWorkItem((state) => rei.EventOccurred((RFXComRawEventEntry)state), eventEntry);

        }

        #endregion

        #region Properties

        /// <summary>
        /// Minimum processing delay before processing events. If set to zero, processing delay is disabled.
        /// </summary>
        private int MinMonitorQueueProcessing
        {
            get
            {
                //If it has not been parsed before; get it, parse it and return it.
                if (_minMonitorQueueProcessing == -1)
                {
                    // The lock log calls bracket the lock block so lock contention can be traced
                    // by method.
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                    lock (LockHelper.GlobalPadlock)
                    {
                        SystemSetting minMonitorQueueProcessing = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("MinMonitorQueueProcessingDelay");
                        _minMonitorQueueProcessing = GetMinMonitorQueueProcessingDelayFromSetting(minMonitorQueueProcessing);
                    }

                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
                //Just return the property
                return _minMonitorQueueProcessing;
            }
        }

        /// <summary>
        /// Tick threshold for timeframe that makes two events identical.
        /// </summary>
        private int IdenticalEventsTimePeriodThreshold
        {
            get
            {
                //If it has not been parsed before; get it, parse it and return it.
                if (_identicalEventsTimePeriodThreshold == -1)
                {
                    LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());

                    lock(LockHelper.GlobalPadlock)
                    {
                        SystemSetting identicalEventsTimePeriodThreshold = WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting.GetSystemSettingByName("IdenticalEventsTimePeriodThreshold");
                        _identicalEventsTimePeriodThreshold = GetIdenticalEventsTimePeriodThresholdFromSetting(identicalEventsTimePeriodThreshold);
                    }

                    LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
                }
                //Just return the property
                return _identicalEventsTimePeriodThreshold;
            }
        }

        /// <summary>
        /// Check if the reference time is again the evtTimestamp and if the difference between them is within currently saved threshold(identicalEventsTimePeriodThreshold -> synchronized with app.config).
        /// </summary>
        /// <param name="reference">reference time may be current server time seems to work</param>
        /// <param name="evtTimestamp">event time a reference time is beeing compared to</param>
        /// <returns>true if is inside the threshold, false if is outside</returns>
        private bool InCriticalTimePeriod(DateTime reference, DateTime evtTimestamp)
        {
            // Compares in ticks, so a threshold of 2500 ms is 25,000,000 ticks. A timestamp later
            // than the reference gives a negative difference and always counts as inside the
            // period.
            return (reference.Ticks - evtTimestamp.Ticks) < TimeSpan.FromMilliseconds(IdenticalEventsTimePeriodThreshold).Ticks;
        }
        #endregion

        #region Helpermethods
        /// <summary>
        /// Checks if native sensor event is already intercepted within timeframe.
        /// </summary>
        /// <param name="nativeEvent">event for reference</param>
        /// <returns>false no matter what</returns>
        private bool AlreadyInterceptedEqualEventWithinTimeframe(NativeSensorEvent nativeEvent)
        {
            // Sensor events are never suppressed as repeats; this always returns false.
            return false;
        }

        /// <summary>
        /// Checks if native raw string event is already intercepted within timeframe.
        /// </summary>
        /// <param name="rawStringEvent">event for reference</param>
        /// <returns>true if the reference event has been handled within the timeframe -> threshold value from the app.config. Observe : Only equal strings and not sensor events</returns>
        private bool AlreadyInterceptedRawStringWithinTimeframe(NativeRawStringEvent rawStringEvent)
        {
            // Sensor-class raw strings are never treated as repeats here, so repeated sensor
            // readings always reach processing. A null event or null string also returns false.
            if (rawStringEvent == null || rawStringEvent.RawString == null || rawStringEvent.RawString.StartsWith("class:sensor;"))
                return false;
            // Takes a snapshot under InterceptionPadlock so the history can change while the time
            // filter runs. The history holds at most 40 entries, so older repeats drop out no
            // matter how recent they are.
            lock (LockHelper.InterceptionPadlock)
            {
                //Create a snapshot of the History
                NativeRawStringEvent[] currentEvents = _rawStringInterceptionHistory.ToArray();

                //Find elements with the proper timestamp
                var eventsInsideTimeFrame = currentEvents.Where(evt => InCriticalTimePeriod(DateTime.Now, evt.Timestamp)).ToList();

                //Early exit
                if (eventsInsideTimeFrame.Count == 0)
                    return false;

                //test on anything in DT timeframe
                if (eventsInsideTimeFrame.Any(evt => evt.RawString.Equals(rawStringEvent.RawString)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if native raw event is already intercepted within timeframe.
        /// </summary>
        /// <param name="nativeEvent">event for reference</param>
        /// <returns>true - device events in the DT time period with the same raw data component</returns>
        private bool AlreadyInterceptedEqualEventWithinTimeframe(NativeRawEvent nativeEvent)
        {
            //Find elements with right type and correct timestamp and ToList to make it a persistant set
            var eventsInsideTimeFrame = _interceptionHistory.Where(evt => (evt is NativeRawEvent) && InCriticalTimePeriod(DateTime.Now, evt.Timestamp)).ToList();

            //Early exit
            if (!eventsInsideTimeFrame.Any())
                return false;

            //test on anything in DT timeframe
            if (eventsInsideTimeFrame.Any(evt => ((NativeRawEvent)evt).RawData.Equals(nativeEvent.RawData)))
                return true;

            return false;
        }

        /// <summary>
        ///Checks if native device event is already intercepted within timeframe.
        /// </summary>
        /// <param name="nativeEvent">event for reference</param>
        /// <returns>true if some history of native device events have the same device class</returns>
        private bool AlreadyInterceptedEqualEventWithinTimeframe(NativeDeviceEvent nativeEvent)
        {
            bool success = false;
            try
            {
                // Only Fetch operations with a device are checked. Any other operation, or an
                // empty history, is never treated as a repeat.
                if (nativeEvent.Device == null || nativeEvent.Operation != EntityOperationType.StateChange || _interceptionHistory.Count == 0)
                    return false;
                var deviceEventsInsideTimeFrame = _interceptionHistory.Where(evt => (evt is NativeDeviceEvent)
                                                                                    && InCriticalTimePeriod(DateTime.Now, evt.Timestamp)
                                                                                    && ((NativeDeviceEvent)evt).Operation == EntityOperationType.StateChange)
                                                                      .ToList();
                if (!deviceEventsInsideTimeFrame.Any())
                    return false;

                var castedList = deviceEventsInsideTimeFrame.Select(evt => new {evt, castedEvt = (NativeDeviceEvent)evt})
                                                            .Select(a => new
                                                            {
                                                                a.evt,
                                                                a.castedEvt,
                                                                a.castedEvt.Device
                                                            });
                //test on anything in DT timeframe
                if (castedList.Where(a => a.castedEvt.Device.DeviceCode != null && a.castedEvt.Device.DeviceCode.Equals(nativeEvent.Device.DeviceCode) && a.castedEvt.Device.Type.ID == nativeEvent.Device.Type.ID).Select(a => 1).Any())
                    return true;
                return false;
                
            }
            catch (Exception ex)
            {
                // Any failure gives false, so on error the event is processed rather than dropped.
                LogHelper.Logger.LogWarning("BusinessAccess - Monitoring/Enqueueing", string.Format("Failed to detect if event was intercepted within timeframe. Defaulting to false. Error:{0}", LogHelper.BuildExceptionString(ex)));
                success = false;
            }
            
            return success;
        }

        /// <summary>
        /// Return a list of historically matching events from beeing serialized
        /// </summary>
        /// <returns>List<NativeEntityEvent> from _interceptionHistory queue</returns>
        public List<NativeEntityEvent> GetHistoricInterceptedEvents()
        {
            // Returns a copy, so callers can enumerate it while new events arrive.
            return _interceptionHistory.ToList();
        }

        /// <summary>
        /// /// Return a list of historically matching events from beeing serialized and future serialization
        /// </summary>
        /// <param name="d">Data for future serialization</param>
        /// <returns>List<NativeEntityEvent> from _interceptionHistory queue that are newer than parameter d</returns>
        public List<NativeEntityEvent> GetHistoricInterceptedEventsNewerThan(DateTime d)
        {
            // Uses a strict greater-than, so an event whose timestamp equals d is left out.
            return _interceptionHistory.Where(dt => dt.Timestamp > d).ToList();
        }
        #endregion
    }
}
