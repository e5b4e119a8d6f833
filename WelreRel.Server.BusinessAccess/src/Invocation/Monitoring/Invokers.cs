/*
 * Generic base classes for monitoring event invokers, holding the dependencies shared by derived
 * invokers. EventInvoker keeps an external event processor, a bounded history of intercepted
 * native events, a forced processing delay, and a duplicate-check delegate for the raw event type.
 * ConverterEventInvoker adds a second duplicate-check delegate for the type that raw events may be
 * converted into, so a derived invoker can apply the right check to either form. Neither class
 * contains behaviour; everything is assigned once in the constructors and kept readonly.
 */
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using System;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    abstract class EventInvoker<TNonConverted> where TNonConverted : NativeEntityEvent
    {

        protected readonly IExternalEventProcessor QueueProcessor;
        /// <summary>
        /// Shared history of intercepted events, holding both raw and converted events because its
        /// element type is the common base NativeEntityEvent.
        /// </summary>
        protected readonly LimitedQueue<NativeEntityEvent> InterceptionHistory;

        

        /// <summary>
        /// Asked whether an equal raw event was already intercepted within some timeframe. A true
        /// answer lets a derived invoker skip the event.
        /// </summary>
        protected readonly AlreadyInterceptedEqualEventWithinTimeframeHandler<TNonConverted> AlreadyInterceptedEqualEventWithinTimeframeNonConverted;

        protected readonly TimeSpan ForcedEventProcessingDelay;

        protected EventInvoker(
            LimitedQueue<NativeEntityEvent> interceptionHistory,
             IExternalEventProcessor queueProcessor,
            TimeSpan forcedEventProcessingDelay,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<TNonConverted> timeframeCheckerNonConvertedDlg)
        {
            QueueProcessor = queueProcessor;
            InterceptionHistory = interceptionHistory;
            
            AlreadyInterceptedEqualEventWithinTimeframeNonConverted = timeframeCheckerNonConvertedDlg;
            ForcedEventProcessingDelay = forcedEventProcessingDelay;
        }
      
    }

    abstract class ConverterEventInvoker<TNonConverted, TConverted> : EventInvoker<TNonConverted>
        where TNonConverted : NativeEntityEvent
        where TConverted : NativeEntityEvent
    {

        /// <summary>
        /// Same duplicate check as the base delegate, but typed for the converted event, so
        /// converted and unconverted events can be judged by different rules.
        /// </summary>
        protected readonly AlreadyInterceptedEqualEventWithinTimeframeHandler<TConverted> AlreadyInterceptedEqualEventWithinTimeframeConverted;

        protected ConverterEventInvoker(
            LimitedQueue<NativeEntityEvent> interceptionHistory,
            IExternalEventProcessor queueProcessor,
            TimeSpan forcedEventProcessingDelay,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<TNonConverted> timeframeCheckerNonConvertedDlg,
            AlreadyInterceptedEqualEventWithinTimeframeHandler<TConverted> timeframeCheckerConvertedDlg) : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg)
        {
            AlreadyInterceptedEqualEventWithinTimeframeConverted = timeframeCheckerConvertedDlg;
        }


    }

}
