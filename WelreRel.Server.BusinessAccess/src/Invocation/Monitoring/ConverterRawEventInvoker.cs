/*
 * Adds one more duplicate check to the converter event invoker. The history, processor, delay and
 * the two timeframe checkers for unconverted and converted events go to the base class, while a
 * third checker for raw strings is stored here for derived invokers.
 */
using WelreRel.Common;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Server.BusinessAccess.Invocation.ExternalEventHandling;
using System;

namespace WelreRel.Server.BusinessAccess.Invocation.Monitoring
{
    internal abstract class ConverterRawEventInvoker<TNonConverted, TConverted> : ConverterEventInvoker<TNonConverted, TConverted>
        where TNonConverted : NativeEntityEvent
        where TConverted : NativeEntityEvent
    {
        /// <summary>
        /// Readonly and set only in the constructor, so derived classes see the delegate they were
        /// built with, null included if null was passed.
        /// </summary>
        protected readonly AlreadyInterceptedEqualRawStringWithinTimeframeHandler AlreadyInterceptedEqualRawStringWithinTimeframe;

        protected ConverterRawEventInvoker(LimitedQueue<NativeEntityEvent> interceptionHistory, IExternalEventProcessor queueProcessor, TimeSpan forcedEventProcessingDelay, AlreadyInterceptedEqualEventWithinTimeframeHandler<TNonConverted> timeframeCheckerNonConvertedDlg, AlreadyInterceptedEqualEventWithinTimeframeHandler<TConverted> timeframeCheckerConvertedDlg, AlreadyInterceptedEqualRawStringWithinTimeframeHandler timeframeCheckerRawStringDlg)
            : base(interceptionHistory, queueProcessor, forcedEventProcessingDelay, timeframeCheckerNonConvertedDlg, timeframeCheckerConvertedDlg)
        {
            this.AlreadyInterceptedEqualRawStringWithinTimeframe = timeframeCheckerRawStringDlg;
        }
    }
}
