/*
 * Evaluates a tree of rule sets against collected data-source values and returns a result tree
 * with one sub-result per evaluated rule or child set. EvaluateRuleSet either folds its own rules
 * with And, Or or ExclusiveOr, or recurses into its child rule sets when it has no rules. Each
 * rule fetches its values through the shared EntityValueBroker. It then passes the next time the
 * outcome may change to InvocationEvalStateHelper and compares the values by operator. The
 * comparison is string, decimal, minimum-fulfilled-duration or hysteresis based. The static
 * VerboseLogging flag is shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.DataCollection.Brokers;
using WelreRel.Server.BusinessAccess.Helpers;
#pragma warning disable 1591

namespace WelreRel.Server.BusinessAccess.DataCollection.Engines
{
    public sealed class RuleSetEvaluatorEngine
    {
        /// <summary>
        /// Source tag passed with every log entry written by this engine, so its errors, warnings
        /// and debug lines can be filtered together.
        /// </summary>
        private const string LogSource = "BusinessAccessDataCollection - RuleEvaluation";

        /// <summary>
        /// Static, so switching it on from any instance turns on per-value debug logging in every
        /// engine in the process.
        /// </summary>
        private static bool s_VerboseLogging = false;
        /// <summary>
        /// Broker that supplies the data-source values for each rule; set once in the constructor
        /// and read only through ValueBroker.
        /// </summary>
        private EntityValueBroker _valueBroker;

        /// <summary>
        /// The broker arrives by ref but only the reference it holds is stored, so reassigning the
        /// caller's variable afterwards does not change the broker this engine uses.
        /// </summary>
        public RuleSetEvaluatorEngine(ref EntityValueBroker broker)
        {
            ValueBroker = broker;
        }

        public static bool VerboseLogging
        {
            get
            {
                return s_VerboseLogging;
            }

            set
            {
                s_VerboseLogging = value;
            }
        }

        /// <summary>
        /// A set with at least one rule is evaluated from its rules alone and its RuleSets are not
        /// consulted. Only a set with an empty Rules list recurses into its children through
        /// EvaluateRuleSets, which calls back into this method for each child. A null set is logged
        /// as an error and a null Rules list as a warning, and both then throw ArgumentException.
        /// </summary>
        public EntityRuleSetEvaluationResult EvaluateRuleSet(EntityRuleSet ers, DateTime reference)
        {
            if (ers == null)
            {
                LogHelper.Logger.LogError(LogSource, "Failed to evaluate EntityRuleSet. Object is null.");
                throw new ArgumentException("Failed to evaluate EntityRuleSet. Object is null.");
            }

            if (ers.Rules == null)
            {
                LogHelper.Logger.LogWarning(LogSource, string.Format("Failed to evaluate EntityRuleSet. Rules are NULL in object {0}.", ers.ID));
                throw new ArgumentException(string.Format("Failed to evaluate EntityRuleSet. Rules are NULL in object {0}.", ers.ID));
            }

            if (ers.Rules.Count > 0)
            {
                return EvaluateRules(ers, ers.Rules, ers.Operation, reference);
            }
            else
            {
                return EvaluateRuleSets(ers, reference, ers.RuleSets, ers.Operation);
            }
        }

        /// <summary>
        /// A rule missing either its entity type name or its entity id is reported as not fulfilled
        /// rather than rejected. Only rules whose type name equals the full name of DataSource are
        /// evaluated; any other type throws NotSupportedException. The evaluation-time suggestion
        /// is made from the brokered values before the comparison, so it happens whatever the
        /// rule's outcome.
        /// </summary>
        public EntityRuleEvaluationResult EvaluateRule(EntityRule er, DateTime reference)
        {
            if (string.IsNullOrEmpty(er.EntityTypeName) || string.IsNullOrEmpty(er.EntityId))
            {
                return EntityRuleEvaluationResult.CreateBy(er, false);
            }

            if (er.EntityTypeName.Equals(typeof(DataSource).FullName))
            {
                // The rule is handed to the broker by ref, and the possibly reassigned er is what
                // the comparison below receives.
                List<DataSourceValue> dataSourceValues = ValueBroker.BrokeValues(ref er, reference);
                if (VerboseLogging)
                {
                    LogHelper.Logger.LogDebug(LogSource, string.Format("Broker responded with {0} values.", dataSourceValues.Count));
                    for (int i = 0; i < dataSourceValues.Count; i++)
                    {
                        LogHelper.Logger.LogDebug(LogSource, string.Format("Value {0}: {1}", i, dataSourceValues[i]));
                    }
                }

                // Must run on the raw brokered list, including values that later fail to parse as
                // decimals, so the suggested time reflects every value the broker returned.
                SetEvalStateValue(ref dataSourceValues, er.MinFulfilledDuration);

                return EvaluateRuleByDataSourceValues(ref er, ref dataSourceValues);
            }

            throw new NotSupportedException(string.Format("EntityTypeName {0} not supported.", er.EntityTypeName));
        }

        /// <summary>
        /// Private wrapper over _valueBroker; nothing outside the constructor assigns it.
        /// </summary>
        private EntityValueBroker ValueBroker
        {
            get
            {
                return _valueBroker;
            }
            set
            {
                _valueBroker = value;
            }
        }

        /// <summary>
        /// Finds the earliest future moment at which the rule's outcome can change and passes it to
        /// InvocationEvalStateHelper.SuggestEval; an empty or null list suggests nothing. Example
        /// with now at 10:00: values expiring at 10:05 and 10:30 give 10:05. With a two-minute
        /// minimum duration and one of them stamped 9:59, it becomes applicable at 10:01, which is
        /// earlier, so 10:01 is suggested.
        /// </summary>
        private void SetEvalStateValue(ref List<DataSourceValue> dsValues, TimeSpan minFulfilledDuration)
        {
            if (dsValues != null && dsValues.Count > 0)
            {
                DateTime firstExpires = dsValues
                    .OrderBy(value => value.Expires)
                    .Where(value => value.Expires > DateTime.Now)
                    .Select(value => value.Expires)
                    .FirstOrDefault();

                // When no value expires in the future, FirstOrDefault yields the default DateTime
                // with zero ticks; it is replaced by DateTime.MaxValue so the comparison below
                // treats it as "never".
                if (firstExpires.Ticks == 0) firstExpires = DateTime.MaxValue;

                if (minFulfilledDuration.Ticks != 0)
                {
                    // Each value becomes applicable once it has held for the minimum duration
                    // after its timestamp; only values not yet expired whose applicable time is
                    // still ahead are considered, and the earliest of them is taken.
                    DateTime firstApplicable = dsValues
                        .Select(d => new{ d = d, applicable = d.Timestamp.Add(minFulfilledDuration) })
                        .OrderBy(a => a.applicable)
                        .Where(a => a.d.Expires > DateTime.Now && a.applicable > DateTime.Now)
                        .Select(a => a.applicable)
                        .FirstOrDefault();

                    // The zero-tick check skips the default returned when no value qualified, and
                    // the earliest applicable time wins only if it comes before the first expiry.
                    if (firstApplicable.Ticks > 0 && firstApplicable < firstExpires)
                    {
                        firstExpires = firstApplicable;
                    }
                }

                InvocationEvalStateHelper.SuggestEval(firstExpires);
            }
        }

        /// <summary>
        /// Routes a rule to the list-based or single-value comparison by its operator. When the
        /// broker returned nothing, the outcome is decided here without parsing anything.
        /// </summary>
        private EntityRuleEvaluationResult EvaluateRuleByDataSourceValues(ref EntityRule er, ref List<DataSourceValue> dsValues)
        {
            // erValues is read only by the no-data switch below; the comparison methods read
            // er.Values directly.
            List<string> erValues = er.Values ?? new List<string>();

            // With no collected values, only negative operators can hold. NotEqual is true only
            // if the rule names a value to differ from, and NotIn is always true.
            if (dsValues.Count == 0)
            {
                switch (er.Operator)
                {
                    case EntityRuleOperator.NotEqual:
                        if (erValues.Count == 0)
                        {
                            return EntityRuleEvaluationResult.CreateBy(er, false);
                        }
                        else
                        {
                            return EntityRuleEvaluationResult.CreateBy(er, true);
                        }
                    case EntityRuleOperator.NotIn:
                        return EntityRuleEvaluationResult.CreateBy(er, true);
                    default:
                        return EntityRuleEvaluationResult.CreateBy(er, false);
                }
            }

            // Between, In and NotIn compare against a list of rule values, the six relational
            // operators against exactly one; any other operator throws NotSupportedException with
            // the rule in its message.
            switch (er.Operator)
            {
                case EntityRuleOperator.Between:
                case EntityRuleOperator.In:
                case EntityRuleOperator.NotIn:
                    return EvaluateRule_DataSourceValues_MultipleValuesInRule(ref er, ref dsValues);

                case EntityRuleOperator.Equal:
                case EntityRuleOperator.NotEqual:
                case EntityRuleOperator.GreaterThan:
                case EntityRuleOperator.GreaterThanOrEqual:
                case EntityRuleOperator.LessThan:
                case EntityRuleOperator.LessThanOrEqual:
                    return EvaluateRuleByDataSourceValuesForSingleValueInRule(ref er,ref dsValues);

                default:
                    throw new NotSupportedException(string.Format("Operator {0} is unsupported for rule evaluation. Rule: {1}", er.Operator, er));
            }
        }

        /// <summary>
        /// Hysteresis is rejected outright for list operators, and only the first collected value,
        /// dsValues[0], is compared; the rest of the list is ignored.
        /// </summary>
        private EntityRuleEvaluationResult EvaluateRule_DataSourceValues_MultipleValuesInRule(ref EntityRule er, ref List<DataSourceValue> dsValues)
        {
            EntityRuleOperator op = er.Operator;

            if (!string.IsNullOrEmpty(er.Hysteresis))
            {
                throw new InvalidOperationException(string.Format("Hysteresis is not allowed for operator {0}.", op));
            }

            if (dsValues.Count == 0)
            {
                return EntityRuleEvaluationResult.CreateBy(er, false);
            }

            switch (op)
            {
                case EntityRuleOperator.Between:
                    {
                        // Between needs exactly a lower and an upper bound, and both bounds
                        // are inclusive. For example, bounds 18 and 22 accept 18, 20 and 22.
                        if (er.Values.Count != 2)
                        {
                            throw new ArgumentException(string.Format("Invalid number of values in rule. A rule with operator {0} must have {1} values to be evaluated. Rule: {2}", op, 2, er));
                        }
                        try
                        {
                            decimal value0 = er.Values[0].ToDecimalByParsing();
                            decimal value1 = er.Values[1].ToDecimalByParsing();
                            decimal valueC = dsValues[0].Value.ToDecimalByParsing();
                            return EntityRuleEvaluationResult.CreateBy(er, value0 <= valueC && valueC <= value1);
                        }
                        catch (Exception e)
                        {
                            // Any parse failure of either bound or of the collected value surfaces
                            // as ArgumentException, with the original exception kept as the inner
                            // exception.
                            throw new ArgumentException(string.Format("Could not parses in either rule or data source value as decimal."), e);
                        }
                    }
                case EntityRuleOperator.In:
                case EntityRuleOperator.NotIn:
                    {
                        try
                        {
                            // Membership uses List.Contains with default string equality, which is
                            // exact and case-sensitive, so a collected "1.0" is not found in a
                            // rule list holding "1".
                            string dsValue = dsValues[0].Value;
                            bool isInList = er.Values.Contains(dsValue);
                            return EntityRuleEvaluationResult.CreateBy(er, op == EntityRuleOperator.In ? isInList : !isInList);
                        }
                        catch (Exception e)
                        {
                            throw new ArgumentException(string.Format("Invalid data in rule or collected value."), e);
                        }
                    }
                default:
                    throw new ArgumentException(string.Format("Operator {0} not supported by method.", op));
            }
        }

        /// <summary>
        /// A rule without exactly one value is reported as not fulfilled rather than throwing,
        /// unlike Between. Each operator uses the first collected value when no minimum duration is
        /// set, and otherwise passes the whole list to MinFulfilledEvaluationEngine. GreaterThan
        /// and LessThan can instead pass it to HysteresisEvaluationEngine.
        /// </summary>
        private EntityRuleEvaluationResult EvaluateRuleByDataSourceValuesForSingleValueInRule(ref EntityRule er, ref List<DataSourceValue> dsValues)
        {
            if (er.Values.Count != 1)
            {
                return EntityRuleEvaluationResult.CreateBy(er, false);
            }

            string rValue = er.Values[0];

            // A null or empty hysteresis string means 0, which every branch below treats as
            // hysteresis being off.
            decimal hysteresis = !string.IsNullOrEmpty(er.Hysteresis) ? er.Hysteresis.ToDecimalByParsing() : 0;

            EntityRuleOperator op = er.Operator;

            switch (op)
            {
                // Equal never inspects hysteresis, so a nonzero value is accepted and has no
                // effect here.
                case EntityRuleOperator.Equal:
                    {
                        if (dsValues.Count == 0)
                        {
                            return EntityRuleEvaluationResult.CreateBy(er, true);
                        }

                        decimal rdec = 0;
                        // A rule value that parses as decimal selects numeric equality; otherwise
                        // the collected value is compared as a plain string.
                        bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);

                        if (er.MinFulfilledDuration.Ticks == 0)
                        {
                            if (rdecIsSuccess)
                            {
                                decimal vdec = 0;
                                bool vdecIsSuccess = dsValues[0].Value.TryParseAsDecimal(out vdec);
                                if (vdecIsSuccess)
                                {
                                    // Decimal equality ignores scale, so a rule value "5" matches
                                    // a collected "5.00".
                                    return EntityRuleEvaluationResult.CreateBy(er, vdec.Equals(rdec));
                                }

                                // A numeric rule value against a collected value that does not
                                // parse counts as not equal, so the rule is not fulfilled.
                                return EntityRuleEvaluationResult.CreateBy(er, false);
                            }

                            return EntityRuleEvaluationResult.CreateBy(er, dsValues[0].Value.Equals(rValue));
                        }
                        else
                        {
                            // With a minimum duration the whole value history is passed as
                            // strings, together with the rule value and operator, and the verdict
                            // comes from MinFulfilledEvaluationEngine; the current time is taken
                            // here, not from the reference argument.
                            bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                            return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                        }
                    }
                case EntityRuleOperator.NotEqual:
                    {
                        // NotEqual accepts no hysteresis, and any nonzero value falls through to
                        // the exception below.
                        if (hysteresis == 0)
                        {
                            if (er.MinFulfilledDuration.Ticks == 0)
                            {
                                decimal rdec = 0;
                                bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);
                                if (rdecIsSuccess)
                                {
                                    decimal vdec = 0;
                                    bool vdecIsSuccess = dsValues[0].Value.TryParseAsDecimal(out vdec);
                                    if (vdecIsSuccess)
                                    {
                                        // Numeric inequality uses the same scale-insensitive
                                        // equality, so "5" against "5.00" is not fulfilled.
                                        return EntityRuleEvaluationResult.CreateBy(er, !vdec.Equals(rdec));
                                    }

                                    // Unlike a plain negation of Equal, a numeric rule value
                                    // against a collected value that does not parse also yields
                                    // not fulfilled here.
                                    return EntityRuleEvaluationResult.CreateBy(er, false);
                                }

                                // Ordinal string comparison, so values differing only in letter
                                // case count as different.
                                return EntityRuleEvaluationResult.CreateBy(er, !dsValues[0].Value.Equals(rValue));
                            }
                            else
                            {
                                bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                                return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                            }     
                        }

                        throw new ArgumentException(string.Format("Hysteresis can not be set for operator {0}. Rule: {1}", op, er));
                    }
                case EntityRuleOperator.GreaterThan:
                    {
                        if (dsValues.Count == 0)
                        {
                            return EntityRuleEvaluationResult.CreateBy(er, true);
                        }

                        decimal rdec = 0;
                        bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);

                        // Hysteresis is used only when it is nonzero and the rule value is
                        // numeric; otherwise a plain comparison runs.
                        if (hysteresis == 0 || !rdecIsSuccess)
                        {
                            if (er.MinFulfilledDuration.Ticks == 0)
                            {
                                try
                                {
                                    decimal vdec = dsValues[0].Value.ToDecimalByParsing();
                                    return EntityRuleEvaluationResult.CreateBy(er, vdec > rdec);
                                }
                                catch
                                {
                                    // Reached when the collected value does not parse as decimal;
                                    // string.CompareTo uses the current culture's ordering, so "b"
                                    // is greater than "a".
                                    return EntityRuleEvaluationResult.CreateBy(er, dsValues[0].Value.CompareTo(rValue) > 0);
                                }
                            }
                            else
                            {
                                bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                                return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                            }
                        }
                        else
                        {
                            List<decimal> dsValuesInDecimal;
                            List<DataSourceValue> dsValuesWithDecimalData;
                            // Only values that parse as decimals reach the hysteresis engine, in
                            // two lists that stay aligned index by index.
                            CreateDecimalLists(dsValues, out dsValuesInDecimal, out dsValuesWithDecimalData);
                            // The hysteresis engine receives the rule threshold, the band width,
                            // the operator and the minimum duration, and decides from the whole
                            // value history rather than only the latest value.
                            bool fulfilled = HysteresisEvaluationEngine.EvaluateByHysteresisValue(DateTime.Now, rdec, hysteresis, op, dsValuesInDecimal, dsValuesWithDecimalData, er.MinFulfilledDuration);

                            return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                        }
                    }
                case EntityRuleOperator.GreaterThanOrEqual:
                    {
                        decimal rdec = 0;
                        bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);

                        // GreaterThanOrEqual has no hysteresis path; a nonzero hysteresis with a
                        // numeric rule value falls to the exception at the end of this case.
                        if (hysteresis == 0 || !rdecIsSuccess)
                        {
                            if (er.MinFulfilledDuration.Ticks == 0)
                            {
                                try
                                {
                                    decimal vdec = dsValues[0].Value.ToDecimalByParsing();
                                    return EntityRuleEvaluationResult.CreateBy(er, vdec >= rdec);
                                }
                                catch
                                {
                                    // Culture-aware string ordering, where equal strings give 0
                                    // and so count as fulfilled.
                                    return EntityRuleEvaluationResult.CreateBy(er, dsValues[0].Value.CompareTo(rValue) >= 0);
                                }
                            }
                            else
                            {
                                bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                                return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                            }
                        }

                        // Reached only with a nonzero hysteresis and a rule value that parses as
                        // decimal.
                        throw new ArgumentException(string.Format("Hysteresis can not be set for operator {0}. Rule: {1}", op, er));
                    }

                case EntityRuleOperator.LessThan:
                    {
                        if (dsValues.Count == 0)
                        {
                            return EntityRuleEvaluationResult.CreateBy(er, true);
                        }

                        decimal rdec = 0;
                        bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);

                        // Mirrors GreaterThan with the comparison reversed, including the string
                        // fallback and the hysteresis path.
                        if (hysteresis == 0 || !rdecIsSuccess)
                        {
                            if (er.MinFulfilledDuration.Ticks == 0)
                            {
                                try
                                {
                                    decimal vdec = dsValues[0].Value.ToDecimalByParsing();
                                    return EntityRuleEvaluationResult.CreateBy(er, vdec < rdec);
                                }
                                catch
                                {
                                    // Culture-aware string ordering, used when the collected value
                                    // does not parse; "a" is less than "b".
                                    return EntityRuleEvaluationResult.CreateBy(er, dsValues[0].Value.CompareTo(rValue) < 0);
                                }
                            }
                            else
                            {
                                bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                                return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                            }
                        }
                        else
                        {
                            List<decimal> dsValuesInDecimal;
                            List<DataSourceValue> dsValuesWithDecimalData;
                            // Builds the same aligned decimal and source lists as the GreaterThan
                            // hysteresis path, dropping values that do not parse.
                            CreateDecimalLists(dsValues, out dsValuesInDecimal, out dsValuesWithDecimalData);
                            bool fulfilled = HysteresisEvaluationEngine.EvaluateByHysteresisValue(DateTime.Now, rdec, hysteresis, op, dsValuesInDecimal, dsValuesWithDecimalData, er.MinFulfilledDuration);

                            return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                        }
                    }

                case EntityRuleOperator.LessThanOrEqual:
                    {
                        decimal rdec = 0;
                        bool rdecIsSuccess = rValue.TryParseAsDecimal(out rdec);

                        // Same as GreaterThanOrEqual: hysteresis is accepted only when the rule
                        // value does not parse.
                        if (hysteresis == 0 || !rdecIsSuccess)
                        {
                            if (er.MinFulfilledDuration.Ticks == 0)
                            {
                                try
                                {
                                    decimal vdec = dsValues[0].Value.ToDecimalByParsing();
                                    return EntityRuleEvaluationResult.CreateBy(er, vdec <= rdec);
                                }
                                catch
                                {
                                    return EntityRuleEvaluationResult.CreateBy(er, dsValues[0].Value.CompareTo(rValue) <= 0);
                                }
                            }
                            else
                            {
                                bool fulfilled = MinFulfilledEvaluationEngine.EvaluateByMinFulfilledDuration(DateTime.Now, rValue, dsValues, op, er.MinFulfilledDuration);

                                return EntityRuleEvaluationResult.CreateBy(er, fulfilled);
                            }
                        }

                        // Reached only with a nonzero hysteresis and a numeric rule value, as in
                        // GreaterThanOrEqual.
                        throw new ArgumentException(string.Format("Hysteresis can not be set for operator {0}. Rule: {1}", op, er));
                    }

                default:
                    throw new ArgumentException(string.Format("Operator {0} not supported by method.", op));
            }
        }

        /// <summary>
        /// Produces two parallel lists in the input order: the values whose text parses as decimal,
        /// and their parsed decimals. Index i refers to the same value in both. Values that do not
        /// parse are dropped, so both lists can be shorter than the input or empty.
        /// </summary>
        private void CreateDecimalLists(IEnumerable<DataSourceValue> values, out List<decimal> decimalValues, out List<DataSourceValue> dataSourceValuesWithDecimalData)
        {
            dataSourceValuesWithDecimalData = values.Where(v =>
            {
                decimal result = 0;
                return v.Value.TryParseAsDecimal(out result);
            })
            .ToList();

            // Parses a second time from the already filtered list, so every element here is known
            // to parse.
            decimalValues = dataSourceValuesWithDecimalData.Select(v => v.Value.ToDecimalByParsing()).ToList();
        }

        /// <summary>
        /// Returns the last index worth checking, or -1 when nothing qualifies. Without a minimum
        /// duration it is simply the decimal count minus one, so three decimals give 2. With a
        /// duration it counts values in the given order up to the first one that has both held past
        /// its duration and expired. For example, if the third of four values is the first such
        /// stale one, the result is 1. An empty list gives -1 on the duration path and also -1
        /// without one.
        /// </summary>
        public static int GetMaxIdxToCheck(List<decimal> valuesInDecimalByDescOrder, List<DataSourceValue> valuesByOrigByDescOrder, TimeSpan minFulfilledDuration)
        {
            bool minFulfilledDurationTriggerd = minFulfilledDuration.Ticks > 0;

            int maxIdxToCheck = 0;
            // One snapshot of the time is taken so every value is judged against the same instant.
            DateTime now = DateTime.Now;

            if (minFulfilledDurationTriggerd)
            {
                maxIdxToCheck = -1;
                foreach (DataSourceValue valueOrig in valuesByOrigByDescOrder)
                {
                    DataSourceValue cValue = valueOrig;

                    // A value stops the scan only when both conditions hold; one that has expired
                    // but has not yet reached its duration, or the reverse, is still counted.
                    if (cValue.Timestamp.Add(minFulfilledDuration) < now && cValue.Expires < now)
                    {
                        break;
                    }
                    maxIdxToCheck++;
                }
            }
            else
            {
                maxIdxToCheck = valuesInDecimalByDescOrder.Count - 1;
            }

            return maxIdxToCheck;
        }

        #region evalationRuleSet proxies

        /// <summary>
        /// Every rule is evaluated and added to SubResults even after the outcome is settled, for
        /// example after an And has already turned false. The result therefore always holds one
        /// sub-result per rule, in rule order. For And with results true, false, true the
        /// accumulator goes true, true, false, false.
        /// </summary>
        private EntityRuleSetEvaluationResult EvaluateRules(EntityRuleSet ruleSet, List<EntityRule> rules, LogicalOperation operation, DateTime reference)
        {
            // The accumulator starts as the identity of the operation: true for And, false for Or.
            // It also starts false for ExclusiveOr, which yields the XOR of all results, true when an odd
            // number are fulfilled.
            EntityRuleSetEvaluationResult rseRes = EntityRuleSetEvaluationResult.CreateBy(ruleSet, operation != LogicalOperation.ExclusiveOr && operation != LogicalOperation.Or);

            for (int ruleIdx = 0; ruleIdx < rules.Count; ruleIdx++)
            {
                EntityRuleEvaluationResult rEval;
                switch (operation)
                {
                    case LogicalOperation.ExclusiveOr:
                        rEval = EvaluateRule(rules[ruleIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled ^ rEval.Fulfilled;
                        rseRes.SubResults.Add(rEval);
                        break;
                    case LogicalOperation.And:
                        rEval = EvaluateRule(rules[ruleIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled && rEval.Fulfilled;
                        rseRes.SubResults.Add(rEval);
                        break;
                    case LogicalOperation.Or:
                        rEval = EvaluateRule(rules[ruleIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled || rEval.Fulfilled;
                        rseRes.SubResults.Add(rEval);
                        break;
                    default:
                        // An unsupported operation throws on the first rule, before any sub-result
                        // is added.
                        throw new NotSupportedException(string.Format("Logical operation {0} not supported.", operation));
                }
            }

            return rseRes;
        }

        /// <summary>
        /// Folds the child rule sets with the same accumulator scheme as EvaluateRules, recursing
        /// through EvaluateRuleSet for each child, so the depth of recursion follows the depth of
        /// the tree.
        /// </summary>
        private EntityRuleSetEvaluationResult EvaluateRuleSets(EntityRuleSet ers, DateTime reference, List<EntityRuleSet> ruleSets, LogicalOperation operation)
        {
            // A set with neither rules nor child sets is fulfilled regardless of its operation and
            // carries no sub-results.
            if (ruleSets.Count == 0)
            {
                return EntityRuleSetEvaluationResult.CreateBy(ers, true);
            }

            // Starts true for And and false for Or and ExclusiveOr, so with children false, true,
            // true an ExclusiveOr ends false and an Or ends true.
            EntityRuleSetEvaluationResult rseRes = EntityRuleSetEvaluationResult.CreateBy(ers, operation != LogicalOperation.ExclusiveOr && operation != LogicalOperation.Or);

            for (int ruleSubSetIdx = 0; ruleSubSetIdx < ruleSets.Count; ruleSubSetIdx++)
            {
                EntityRuleSetEvaluationResult rsEval;

                switch (operation)
                {
                    case LogicalOperation.ExclusiveOr:
                        rsEval = EvaluateRuleSet(ruleSets[ruleSubSetIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled ^ rsEval.Fulfilled;
                        rseRes.SubResults.Add(rsEval);
                        break;
                    case LogicalOperation.And:
                        rsEval = EvaluateRuleSet(ruleSets[ruleSubSetIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled && rsEval.Fulfilled;
                        rseRes.SubResults.Add(rsEval);
                        break;
                    case LogicalOperation.Or:
                        rsEval = EvaluateRuleSet(ruleSets[ruleSubSetIdx], reference);
                        rseRes.Fulfilled = rseRes.Fulfilled || rsEval.Fulfilled;
                        rseRes.SubResults.Add(rsEval);
                        break;
                    default:
                        throw new NotSupportedException(string.Format("Logical operation {0} not supported.", operation));
                }
            }

            return rseRes;
        }

        #endregion
    }
}
