using System;
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Entities;
using System.Reflection;
using System.Globalization;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using WelreRel.Server.BusinessAccess.Invocation.Helpers;
using WelreRel.Server.BusinessAccess.Plugins;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring.Telldus
{
    /// <summary>
    /// Turns raw Telldus sensor callbacks into native sensor events, passes them to plugins and
    /// records or forwards them under the global lock.
    /// </summary>
    internal class TelldusSensorEventInvoker : EventInvoker<NativeSensorEvent>
    {
        #region Constructor

        public TelldusSensorEventInvoker(
            LimitedQueue<NativeEntityEvent> interceptionHistory,
            IExternalEventProcessor queueProcessor,
            TimeSpan forcedEventProcessingDelay,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<NativeSensorEvent> timeframeCheckerNonConvertedDlg
            )
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay,timeframeCheckerNonConvertedDlg)
        {
						//nothing todo
        }

        #endregion Constructor

        #region Methods

        public void EventOccurred(TelldusSensorEventEntry entry)
        {
            // Start time doubles as the event's log tag: the same tick count appears in the
            // "occurred" and "handled" lines so they can be paired.
            DateTime startTime = DateTime.Now;
            if (LogHelper.DebugLogging)
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("SensorEvent {0} occurred.", startTime.Ticks.ToString(CultureInfo.InvariantCulture)));

            string protocol = entry.Protocol.CleanNullTerminatedString();
            string model = entry.Model.CleanNullTerminatedString();
            string value = entry.Value.CleanNullTerminatedString();

            // Plugins get the cleaned raw values before mapping, so they see the reading even when
            // it is later dropped as a duplicate.
            PluginHost.TelldusEvents.OnSensorEvent(protocol, model, entry.Id, entry.DataType, value, entry.TimeStamp);

            NativeSensorEvent nativeEvent = TelldusEntityMapper.ToNativeEvent(protocol, model, entry.Id,
                                                                              entry.DataType, value, entry.TimeStamp, entry.CallbackId, entry.Obj);

            // The send timeframe delay is passed as zero, so only the forced processing delay
            // applies to sensor readings.
            TelldusEntityMapper.ApplyProcessingDelayCondition(nativeEvent, this.ForcedEventProcessingDelay,TimeSpan.Zero); //sensor shouldn't get delayed by a potential send timeframe config

						LogHelper.LogLockTaken(MethodBase.GetCurrentMethod());
            // History and queue processor are shared with other invokers, so both steps run under
            // the one global padlock.
            lock (LockHelper.GlobalPadlock)
            {
                PluginHost.MonitoredEventInterceptor.OnMonitoredSensorEvent(nativeEvent);

                // A missing duplicate check counts as "not seen", so the event is always recorded
                // in the history and handed on. A duplicate is neither.
                if (AlreadyInterceptedEqualEventWithinTimeframeNonConverted == null
                    || !AlreadyInterceptedEqualEventWithinTimeframeNonConverted(nativeEvent))
                {
                    //no PERMANENT internal check needed, because SensorEvents ALWAYS get send with new values, so no equal
                    //states will appear twice within the 'NativeEventsTimeframe' window                    
                    this.InterceptionHistory.Enqueue(nativeEvent);

                    //Check if hardware sends more events than interested in. If not necessary handler == null
                    if (this.QueueProcessor != null) this.QueueProcessor.HandleInterceptedEvent(nativeEvent);
                }
            }
						LogHelper.LogLockReleased(MethodBase.GetCurrentMethod());
            
            if (LogHelper.DebugLogging)
            {
                DateTime finishedTime = DateTime.Now;                
                LogHelper.Logger.LogDebug("BusinessAccess - Monitoring/Enqueueing", string.Format("SensorEvent {0} handled in {1}ms.", startTime.Ticks.ToString(CultureInfo.InvariantCulture),(finishedTime - startTime).TotalMilliseconds));
            }
        }

        #endregion Methods
    }
		
}
