using WelreRel.Common.Entities;
using static WelreRel.Server.BusinessAccess.DataCollection.BusinessInstances;
using WelreRel.Common.Helpers;
using System;

namespace WelreRel.Server.BusinessAccess.Invocation.Helpers
{
    /// <summary>
    /// Provides helper methods for working with generic device events
    /// - ie main configuration of what causes a device to trigger.
    /// </summary>
    public static class DeviceEventHelper
    {
        /// <summary>
        /// Evaluates the ruls engines <i>EntityRuleSets</i> bound to a given <i>DeviceEvent</i>
        /// to see if a triggering occured during the <i>current</i> time.
        /// </summary>
        /// <param name="evt">The device event to respond to.</param>
        public static bool DeviceEventRulesFulfilled(DeviceEvent evt)
        {
            // Uses local time. Pass a reference explicitly for repeatable evaluation.
            return DeviceEventRulesFulfilled(evt, DateTime.Now);
        }

        /// <summary>
        /// Evaluates the ruls engines <i>EntityRuleSets</i> bound to a given <i>DeviceEvent</i>
        /// to see if a triggering occured during the <i>reference</i> time.
        /// </summary>
        /// <param name="evt">The device event to respond to.</param>
        /// <param name="reference">The date and time reference to work from.</param>
        public static bool DeviceEventRulesFulfilled(DeviceEvent evt, DateTime reference)
        {
            // Counts sources that have no rule sets. Only whether it is above zero matters to the
            // result.
            int matchEmptyNum = 0;

            // Check to see if at least on engine matches the state for the current
            // time. An empty engine stack will be passed as a hit immiditately.
            // Say the device event is tied to an engine with FUNC(Time) > 10 AND FUNC(Time) < 14
            // and another one with FUNC(Time) > 20 AND FUNC(Time) < 24 - if it is 16.00 both engines will
            // fail to return a fulfilled result.

            // Perform until we get a positive result
            bool atLeastOneEvaluationDone = false;
            bool hasSingleFulfilled = false;

            for (int i = 0; i < evt.GeneratedBy.Count; i++)
            {
                int ruleSetCount = evt.GeneratedBy[i].EntityRuleSets.Count;

                // Sources are checked one by one. An empty GeneratedBy list means no evaluation
                // ever happens, so the method returns true.
                if (ruleSetCount == 0)
                {
                    matchEmptyNum++;
                }
                else
                {
                    for (int j = 0; j < ruleSetCount; j++)
                    {
                        // Set before evaluation, so a rule set that throws still counts as
                        // evaluated and can leave the result false.
                        atLeastOneEvaluationDone = true;

                        // Extract rule set
                        EntityRuleSet set = evt.GeneratedBy[i].EntityRuleSets[j];

                        // Wrap in try, in case we did not get a valid device state back
                        try
                        {
                            // Perform evaluation and see if we got a hit
                            bool res = RuleSetEvaluation.Evaluate(set, reference).Fulfilled;
                            // Once a hit is recorded it is never cleared, so a later failing rule
                            // set cannot undo it.
                            hasSingleFulfilled = (hasSingleFulfilled) ? true : res;
                        }
                        catch (ArgumentException ex)
                        {
                            // if a value is not specified correctly in the config the MEL will cause this exception
                            // eg bind a value iwth a time indicator in a numerical only rule - a warning is output
                            Common.Helpers.LogHelper.Logger.LogWarning("BusinessAccess - Invocation",
                                                                       string.Format("Evaluation of rule failed. Error: {0}{1}",
                                                                                     ex.Message,
                                                                                     LogHelper.BuildExceptionString(ex)));
                        }

                        // If we got a hit - drop now and save cpu cycles
                        if (hasSingleFulfilled)
                        {
                            // Leaves only the inner loop. The outer check below then stops the
                            // scan of the remaining sources.
                            break;
                        }
                    }
                }

                // If we got a hit - drop now and save cpu cycles
                if (hasSingleFulfilled)
                {
                    // Stopping early can skip empty sources that come later. That does not change
                    // the result, because a hit already returns true.
                    break;
                }
            }

            // Return result based on if we got a valid hit or not
            if (!atLeastOneEvaluationDone) return true;
            // Any source with no rule sets makes the event fire even if every evaluated rule set
            // failed. For example, one empty source plus one source whose two sets both fail still
            // returns true.
            return (matchEmptyNum > 0) ? true : hasSingleFulfilled;
        }
    }
}
