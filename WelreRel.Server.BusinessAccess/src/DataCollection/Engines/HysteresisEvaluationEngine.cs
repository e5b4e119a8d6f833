using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common;

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
    /// <summary>
    /// Evaluates a threshold rule against readings ordered newest first. A limit is widened by a
    /// hysteresis margin, so values between the widened limit and the criteria value count as
    /// Unknown and keep whatever state older readings establish.
    /// </summary>
    public static class HysteresisEvaluationEngine
    {
        /// <summary>
        /// Recursive walk for LessThan, LessThanOrEqual and Equal, where UnderLimit fulfils the rule.
        /// Each call consumes one reading from both queues, so recursion depth is at most the
        /// number of readings.
        /// </summary>
        private static HysteresisTriggerSet GetTriggerSet_LessOrEqualOperator(DateTime reference,
            decimal hysteresisMin,
            decimal hysteresisMax,
            EntityRuleOperator oper,
            TimeSpan minFulfilledDuration,
            Queue<decimal> decimalQueue,
            Queue<DataSourceValue> valueQueue,
            bool foundUnknownLimitType)
        {
            // Running out of readings means no decisive state was found, and this is reported as
            // NotEnoughData and false.
            if (valueQueue.Count == 0)
                return new HysteresisTriggerSet() { EvaluationResult = false, Limit = LimitType.NotEnoughData };

            // Both queues are dequeued in step, so they must hold the same number of readings in
            // the same order. A shorter decimal queue makes Dequeue throw.
            DataSourceValue value = valueQueue.Dequeue();
            decimal decVal = decimalQueue.Dequeue();

            LimitType limit = GetLimitTypeForHysteresisEval(hysteresisMin, hysteresisMax, oper, decVal);

            if (limit == LimitType.UnderLimit)
            {
                // A fulfilling reading that reports HasExpired and
                // HasPassedMinimumDurationThreshold is skipped in favour of older readings, but
                // only while no Unknown reading has been seen closer to the present.
                if (value.HasExpired(reference) && value.HasPassedMinimumDurationThreshold(reference, minFulfilledDuration)
                    && !foundUnknownLimitType)
                {
                    return GetTriggerSet_LessOrEqualOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalQueue, valueQueue, foundUnknownLimitType);
                }
                else
                {
                    return new HysteresisTriggerSet() { Value = value, Limit = limit, EvaluationResult = true };
                }
            }
            else if (limit == LimitType.AboveLimit)
            {
                // An opposite-limit reading ends the walk as not fulfilled if it is older than
                // minFulfilledDuration, or if the next older reading is. Otherwise it is too
                // recent to be final and older readings are consulted.
                if (MinimumDurationThresholdPassed(reference, value.Timestamp, minFulfilledDuration) ||
                    (valueQueue.Count > 0 && MinimumDurationThresholdPassed(reference, valueQueue.Peek().Timestamp, minFulfilledDuration)))
                {
                    // result can be finalized
                    return new HysteresisTriggerSet() { EvaluationResult = false, Limit = limit, Value = value };
                }
                else
                {
                    // The recursion continues with the same queues, so the calls below see only
                    // older readings.
                    HysteresisTriggerSet subResult = GetTriggerSet_LessOrEqualOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalQueue, valueQueue, foundUnknownLimitType);

                    // if the sub result cannot be figured out only via consecutive values, 
                    // return this result as the actual result
                    if (subResult.Limit != limit)
                    {
                        // An older reading with a different decisive limit wins, and its own Value
                        // is reported.
                        return GetSubResultSet(subResult, value, true);
                    }
                    else
                    {
                        return new HysteresisTriggerSet() { Value = value, Limit = limit, EvaluationResult = false };
                    }
                }
            }
            else if (limit == LimitType.Unknown)
            {
                // An in-band reading cannot decide anything alone. The flag passed as true stops
                // older fulfilling readings from being skipped by the expiry check.
                HysteresisTriggerSet subResult = GetTriggerSet_LessOrEqualOperator(reference, hysteresisMin, hysteresisMax, oper,
                    minFulfilledDuration, decimalQueue, valueQueue, true);

                // The newest reading stays as Value, and the older deciding reading becomes
                // BoundaryValue.
                return GetSubResultSet(subResult, value, false);
            }
            else
            {
                // Reached only for a limit value other than the three handled above.
                return new HysteresisTriggerSet() { EvaluationResult = false, Limit = LimitType.NotEnoughData };
            }
        }

        /// <summary>
        /// Mirror of the LessThan walk for GreaterThan and GreaterThanOrEqual, where AboveLimit fulfils
        /// the rule and UnderLimit is the opposite state.
        /// </summary>
        private static HysteresisTriggerSet GetTriggerSet_GreaterOperator(DateTime reference,
           decimal hysteresisMin,
           decimal hysteresisMax,
           EntityRuleOperator oper,
           TimeSpan minFulfilledDuration,
           Queue<decimal> decimalQueue,
           Queue<DataSourceValue> valueQueue,
           bool foundUnknownLimitType)
        {
            if (valueQueue.Count == 0)
                return new HysteresisTriggerSet() { EvaluationResult = false, Limit = LimitType.NotEnoughData };

            DataSourceValue value = valueQueue.Dequeue();
            decimal decVal = decimalQueue.Dequeue();

            LimitType limit = GetLimitTypeForHysteresisEval(hysteresisMin, hysteresisMax, oper, decVal);

            if (limit == LimitType.AboveLimit)
            {
                if (value.HasExpired(reference) && value.HasPassedMinimumDurationThreshold(reference, minFulfilledDuration)
                     && !foundUnknownLimitType)
                {
                    return GetTriggerSet_GreaterOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalQueue, valueQueue, foundUnknownLimitType);
                }
                else
                {
                    return new HysteresisTriggerSet() { Value = value, Limit = limit, EvaluationResult = true };
                }
            }
            else if (limit == LimitType.UnderLimit)
            {
                if (MinimumDurationThresholdPassed(reference, value.Timestamp, minFulfilledDuration) ||
                    (valueQueue.Count > 0 && MinimumDurationThresholdPassed(reference, valueQueue.Peek().Timestamp, minFulfilledDuration)))
                {
                    // result can be finalized
                    return new HysteresisTriggerSet() { EvaluationResult = false, Limit = limit, Value = value };
                }
                else
                {
                    HysteresisTriggerSet subResult = GetTriggerSet_GreaterOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalQueue, valueQueue, foundUnknownLimitType);

                    // if the sub result cannot be figured out only via consecutive values, 
                    // return this result as the actual result
                    if (subResult.Limit != limit)
                    {
                        return GetSubResultSet(subResult, value, true);
                    }
                    else
                    {
                        return new HysteresisTriggerSet() { Value = value, Limit = limit, EvaluationResult = false };
                    }
                }
            }
            else if (limit == LimitType.Unknown)
            {
                HysteresisTriggerSet subResult = GetTriggerSet_GreaterOperator(reference, hysteresisMin, hysteresisMax, oper,
                    minFulfilledDuration, decimalQueue, valueQueue, true);

                return GetSubResultSet(subResult, value, false);
            }
            else
            {
                return new HysteresisTriggerSet() { EvaluationResult = false, Limit = LimitType.NotEnoughData };
            }
        }

        /// <summary>
        /// Merges a deeper result into the current level. A NotEnoughData or Unknown result below
        /// always yields NotEnoughData, with EvaluationResult left at its default.
        /// </summary>
        private static HysteresisTriggerSet GetSubResultSet(HysteresisTriggerSet subResult, DataSourceValue curDataSourceValue,
            bool subResultIsSuperior)
        {
            if (subResult.Limit != LimitType.NotEnoughData && subResult.Limit != LimitType.Unknown)
            {
                // When subResultIsSuperior is false, BoundaryValue passes up the deepest boundary
                // found, or else the reading that decided.
                return new HysteresisTriggerSet()
                {
                    Value = subResultIsSuperior ? subResult.Value : curDataSourceValue,
                    Limit = subResult.Limit,
                    EvaluationResult = subResult.EvaluationResult,
                    BoundaryValue = subResultIsSuperior ? null : (subResult.BoundaryValue ?? subResult.Value),
                };
            }
            else
            {
                return new HysteresisTriggerSet()
                {
                    Value = subResultIsSuperior ? subResult.Value : curDataSourceValue,
                    Limit = LimitType.NotEnoughData,
                };
            }
        }

        /// <summary>
        /// This check is strict. A reading exactly minFulfilledDuration old has not passed.
        /// </summary>
        private static bool MinimumDurationThresholdPassed(DateTime reference, DateTime timestamp, TimeSpan minFulfilledDuration)
        {
            return timestamp.Add(minFulfilledDuration) < reference;
        }

        /// <summary>
        /// Both lists must be ordered newest first and aligned index by index. Only
        /// EvaluationResult leaves this method, and an empty list gives false.
        /// </summary>
        public static bool EvaluateByHysteresisValue(DateTime reference, decimal criteriaValue, decimal hysteresisValue,
            EntityRuleOperator oper, List<decimal> decimalValuesInDescTimestampOrder, List<DataSourceValue> dataSourceValuesInDescTimestampOrder,
            TimeSpan minFulfilledDuration)
        {
            decimal hysteresisMin;
            decimal hysteresisMax;
            GetHysteresisMinMaxValues(criteriaValue, hysteresisValue, oper, out hysteresisMin, out hysteresisMax);

            // hysteresis min and max are calculted and determined.
            // now we will operate only with these values. based on hysteresis rules
            Queue<decimal> decimalValuesQueue = new Queue<decimal>(decimalValuesInDescTimestampOrder);
            // The queues are consumed by the recursion, and the caller's lists are not changed.
            Queue<DataSourceValue> dataSourceValuesQueue = new Queue<DataSourceValue>(dataSourceValuesInDescTimestampOrder);

            // Equal shares the LessThan walk, so for Equal an UnderLimit reading fulfils the rule.
            switch (oper)
            {
                case EntityRuleOperator.LessThan:
                case EntityRuleOperator.LessThanOrEqual:
                case EntityRuleOperator.Equal:
                    HysteresisTriggerSet resultSmall = GetTriggerSet_LessOrEqualOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalValuesQueue, dataSourceValuesQueue, false);
                    return resultSmall.EvaluationResult;
                case EntityRuleOperator.GreaterThan:
                case EntityRuleOperator.GreaterThanOrEqual:
                    HysteresisTriggerSet resultGreater = GetTriggerSet_GreaterOperator(reference, hysteresisMin, hysteresisMax, oper,
                        minFulfilledDuration, decimalValuesQueue, dataSourceValuesQueue, false);
                    return resultGreater.EvaluationResult;
                // Unreachable for unsupported operators, because GetHysteresisMinMaxValues has
                // already thrown for them.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Calculates the hysteresis min and max values.
        /// </summary>
        public static void GetHysteresisMinMaxValues(decimal baseValue, decimal hysteresisValue, EntityRuleOperator oper, out decimal hysteresisMin, out decimal hysteresisMax)
        {
            // With criteria 20 and hysteresis 2: Equal gives 18..22, LessThan and LessThanOrEqual
            // give 20..22, and GreaterThan and GreaterThanOrEqual give 18..20. A zero margin collapses
            // the band to the single criteria value.
            hysteresisMin = baseValue;
            hysteresisMax = baseValue;

            // An entity rule with equality operator will turn true as soon as value matches
            // to the criteria's base value. Value must change either from below or above the criteria value.
            // If criteria's hysteresis value is not zero, both limits will move +/- hysteresis threshold.
            switch (oper)
            {
                case EntityRuleOperator.Equal:
                    hysteresisMin -= hysteresisValue;
                    hysteresisMax += hysteresisValue;
                    break;
                case EntityRuleOperator.LessThan:
                case EntityRuleOperator.LessThanOrEqual:
                    hysteresisMax += hysteresisValue;
                    break;
                case EntityRuleOperator.GreaterThan:
                case EntityRuleOperator.GreaterThanOrEqual:
                    hysteresisMin -= hysteresisValue;
                    break;
                default:
                    // Unsupported operators throw, even though EvaluateByHysteresisValue has a
                    // default branch returning false.
                    throw new ArgumentException(string.Format("Unsupported operator {0}.", oper));
            }
        }

        /// <summary>
        /// Classifies one value against the band. For GreaterThan with a band of 18..20, a value of
        /// 18 or less is UnderLimit, more than 20 is AboveLimit, and anything between is Unknown.
        /// </summary>
        public static LimitType GetLimitTypeForHysteresisEval(decimal hysteresisMin, decimal hysteresisMax,
            EntityRuleOperator oper, decimal value)
        {
            switch (oper)
            {
                // For GreatherThan operators, Min limit is used as the smaller limit and value must be over it to trigger
                case EntityRuleOperator.GreaterThan:
                    // Checking the lower limit first matters when min equals max, because a value
                    // equal to both counts as UnderLimit.
                    if (value <= hysteresisMin)
                        return LimitType.UnderLimit;

                    if (value > hysteresisMax)
                        return LimitType.AboveLimit;

                    break;
                case EntityRuleOperator.GreaterThanOrEqual:
                    // The upper limit is checked first, so with a zero margin a value equal to the
                    // criteria counts as AboveLimit.
                    if (value >= hysteresisMax)
                        return LimitType.AboveLimit;

                    if (value <= hysteresisMin)
                        return LimitType.UnderLimit;

                    break;
                case EntityRuleOperator.LessThan:
                    // For LessThan, a value exactly equal to the minimum is Unknown rather than
                    // UnderLimit.
                    if (value < hysteresisMin)
                        return LimitType.UnderLimit;

                    if (value >= hysteresisMax)
                        return LimitType.AboveLimit;

                    break;
                case EntityRuleOperator.LessThanOrEqual:
                    if (value <= hysteresisMin)
                        return LimitType.UnderLimit;

                    if (value >= hysteresisMax)
                        return LimitType.AboveLimit;

                    break;
                case EntityRuleOperator.Equal:
                    if (value <= hysteresisMin)
                        return LimitType.UnderLimit;

                    if (value >= hysteresisMax)
                        return LimitType.AboveLimit;

                    break;
            }
            // This is also reached for any operator not listed above.
            return LimitType.Unknown;
        }
    }
}
