#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;

#endregion

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
    /// <summary>
    /// Centralised calculation methods for checking that a minimum fulfilled duration has been reached for a value in a rule.
    /// </summary>
    public static class MinFulfilledEvaluationEngine
    {
        /// <summary>
        /// Evaluates whether a value in a datapoint rule has been fulfilled for a minimum duration.
        /// </summary>
        /// <param name="reference">The time to consider as "now".</param>
        /// <param name="valueInRule">The value specified in the rule.</param>
        /// <param name="dataSourceValuesInDescTimestampOrder">The values to evaluate with, ordered descending by Timestamp.</param>
        /// <param name="oper">The datapoint rule operator to use during evaluation.</param>
        /// <param name="minFulfilledDuration">The minimum duration that each datapoint value must have fulfilled
        /// the rule for to be considered fulfilled.</param>
        /// <returns><value>true</value> if the rule has been fulfilled for each measured value for minFulfilledDuration; <value>false</value> otherwise.</returns>
        public static Boolean EvaluateByMinFulfilledDuration(DateTime reference,
                                                                    String valueInRule,
                                                                    List<WelreRel.Common.Entities.DataSourceValue>
                                                                        dataSourceValuesInDescTimestampOrder,
                                                                    EntityRuleOperator oper, 
                                                                    TimeSpan minFulfilledDuration)
        {
            // This pre-check rules out the case where no value in the list meets the rule at all.
            // It also rejects an empty list and throws ArgumentNullException for a null list
            // before the queue is built.
            if (ContainsValueThatCanFulfillRule(valueInRule, oper, dataSourceValuesInDescTimestampOrder) == false)
            {
                // The rule cannot be fulfilled so avoid getting into any potential
                // recursion hell below.
                return false;
            }
            // The queue keeps the caller's order, so the first value dequeued is the newest. This
            // relies on the list really being sorted newest first.
            Queue<WelreRel.Common.Entities.DataSourceValue> queue = new Queue<WelreRel.Common.Entities.DataSourceValue>(dataSourceValuesInDescTimestampOrder);
            // GetTriggerSet calls itself once per value it skips, so the depth can reach the
            // number of values in the list.
            MinFulfilledTriggerSet triggerSet = GetTriggerSet(reference, valueInRule, oper, minFulfilledDuration, queue);
            return triggerSet.EvaluationResult;
        }

        /// <summary>
        /// Gets a <see cref="MinFulfilledTriggerSet"/> instance with indication whether the DataCollection system
        /// should fire an alarm and if so, what data source value is the one causing the alarm to fire.
        /// </summary>
        /// <param name="reference">The reference point in time for the evaluation.</param>
        /// <param name="ruleValue">The value declared in the user rule.</param>
        /// <param name="oper">The rule operator.</param>
        /// <param name="minFulfilledDuration">The minimum duration that a data source value must fulfill the rule for.</param>
        /// <param name="valueQueue">The queue of data source values.</param>
        /// <returns>An instance of <see cref="MinFulfilledTriggerSet"/> with indication whether the DataCollection system
        /// should fire an alarm and if so, what data source value is the one causing the alarm to fire.</returns>
        private static MinFulfilledTriggerSet GetTriggerSet(DateTime reference,
                                                            String ruleValue,
                                                            EntityRuleOperator oper,
                                                            TimeSpan minFulfilledDuration,
                                                            Queue<WelreRel.Common.Entities.DataSourceValue> valueQueue)
        {
            // Running out of values without a trigger means the rule was not met.
            if (valueQueue.Count == 0) return new MinFulfilledTriggerSet { EvaluationResult = false };

            Boolean evaluationResult;

            WelreRel.Common.Entities.DataSourceValue current = valueQueue.Dequeue();

            // If either of the below conditions are true we need to look at the next value in the queue
            // because they say that the rule fulfillment that we have considered to be true actually has not occurred.
            Boolean currentValueIsExpired = current.HasExpired(reference);
            Boolean currentValueHasPassedMinFulfilledDuration = current.HasPassedMinimumDurationThreshold(reference, minFulfilledDuration);
            // Both flags true ends the search at once with false, and the older values in the
            // queue are never looked at.
            if (currentValueIsExpired && currentValueHasPassedMinFulfilledDuration) return new MinFulfilledTriggerSet { EvaluationResult = false, Value = current }; // Oldest value has expired but min fulfilled duration is not satisfied, "skip" to hit bottom in recursion.

            if (currentValueIsExpired)
            {
                // Consider newer values to see if a trigger for alarm should be created (and thus the total search
                // considered trigger taken).
                evaluationResult = EvalValue(ruleValue, oper, current.Value);
                // An expired value that meets the rule triggers at once, whatever the duration
                // flag says.
                if (evaluationResult) return new MinFulfilledTriggerSet { EvaluationResult = true, Value = current }; // A trigger is created.
                return GetTriggerSet(reference, ruleValue, oper, minFulfilledDuration, valueQueue);
            }

            // If the rule operator constraint has been fulfilled we should consider more recent values in search for
            // an alarm trigger.
            evaluationResult = EvalValue(ruleValue, oper, current.Value);
            if (evaluationResult) return new MinFulfilledTriggerSet { EvaluationResult = true, Value = current }; // A trigger is created.

            // That was not the case, but, if the min fulfillment requirement has been fulfilled
            // we will simply short circuit the search operations here since there will be no
            // value that can fulfill the rule later on.
            if (currentValueHasPassedMinFulfilledDuration) return new MinFulfilledTriggerSet { EvaluationResult = false, Value = current }; // "Not enough time has passed" - "skip" to hit bottom in recursion.

            // Try next value in queue.
            return GetTriggerSet(reference, ruleValue, oper, minFulfilledDuration, valueQueue);
        }

        /// <summary>
        /// Evaluates the value given according to a rule.
        /// </summary>
        /// <param name="ruleValue">The value in the rule to evaluate against.</param>
        /// <param name="oper">The rule operator.</param>
        /// <param name="curValue">The value to evaluate.</param>
        /// <returns><value>true</value> if the evaluation yields true, <value>false</value> otherwise.</returns>
        private static Boolean EvalValue(String ruleValue, EntityRuleOperator oper, String curValue)
        {
            // A null or empty reading never meets any rule.
            if (String.IsNullOrEmpty(curValue)) return false;

            Decimal numericRuleValue = 0;
            Decimal numericCurValue = 0;
            // The comparison is numeric only when the rule value parses as a decimal; a
            // non-numeric reading then fails. Example: rule "10" with reading "9.5" is compared as
            // numbers, so LessThan is true.
            Boolean ruleValueIsNumeric = ruleValue.TryParseAsDecimal(out numericRuleValue);
            // When the rule value is not numeric, both sides are compared as text with the
            // culture-aware String.CompareTo. Example: "9" compared with "10" as text is greater,
            // because the comparison goes character by character.
            if (ruleValueIsNumeric == true)
            {
                Boolean curValueIsNumeric = curValue.TryParseAsDecimal(out numericCurValue);
                if (curValueIsNumeric == false)
                {
                    // Bail out.
                    return false;
                }
            }

            switch (oper)
            {
                case EntityRuleOperator.Equal:
                    if (ruleValueIsNumeric == true)
                        return numericRuleValue == numericCurValue;
                    else
                        return ruleValue.Equals(curValue);

                case EntityRuleOperator.LessThan:
                    if (ruleValueIsNumeric == true)
                        return numericCurValue < numericRuleValue;
                    else
                        return (curValue.CompareTo(ruleValue) < 0);

                case EntityRuleOperator.LessThanOrEqual:
                    if (ruleValueIsNumeric == true)
                        return numericCurValue <= numericRuleValue;
                    else
                        return (curValue.CompareTo(ruleValue) <= 0);

                case EntityRuleOperator.GreaterThan:
                    if (ruleValueIsNumeric == true)
                        return numericCurValue > numericRuleValue;
                    else
                        return (curValue.CompareTo(ruleValue) > 0);

                case EntityRuleOperator.GreaterThanOrEqual:
                    if (ruleValueIsNumeric == true)
                        return numericCurValue >= numericRuleValue;
                    else
                        return (curValue.CompareTo(ruleValue) >= 0);

                // Operators without a case here throw, and this also aborts the pre-check in
                // ContainsValueThatCanFulfillRule.
                default:
                    throw new ArgumentException(String.Format("Unsupported operator {0}.", oper));
            }
        }

        /// <summary>
        /// Checks if a value left hand side of the operator could possibly fulfill the rule or not.
        /// If the rule operator is equal then we cannot say directly as we need to check real values first.
        /// However, if the operator is some form of lessthan, lessorequalthan, greaterthan or greaterorequalthan
        /// and the value on the left hand side is "greater" or "less" than the value on right hand side
        /// respectively the rule could never be fulfilled no matter which value we check. This would
        /// lead to an infinite recursion in GetTriggerSet and should be prevented by checking with this
        /// one first.
        /// </summary>
        /// <param name="valueInRule">The value declared in the user rule.</param>
        /// <param name="oper">The rule operator.</param>
        /// <param name="valuesInDescOrder">The enumerable of incoming values in descending order.</param>
        /// <returns><value>true</value> if the rule possibly could be fulfilled, <value>false</value> if not.</returns>
        private static Boolean ContainsValueThatCanFulfillRule(String valueInRule,
                                                               EntityRuleOperator oper, 
                                                               IEnumerable<WelreRel.Common.Entities.DataSourceValue> valuesInDescOrder)
        {
            if (valuesInDescOrder == null) throw new ArgumentNullException("valuesInDescOrder");

            // Copying to an array evaluates the sequence only once, even if it is lazy.
            IList<WelreRel.Common.Entities.DataSourceValue> values = valuesInDescOrder.ToArray();
            if (values.Count == 0) return false;

            // Any() stops at the first matching value, so this pre-check costs at most one pass
            // over the list.
            Boolean result =
                values
                    .Where(v => EvalValue(valueInRule, oper, v.Value) == true)
                    .Select(v => v.Value).Any();
            
            return result;
        }
    }
}
