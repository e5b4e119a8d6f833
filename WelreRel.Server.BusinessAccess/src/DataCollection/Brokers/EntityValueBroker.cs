/*
 * Selects the data source readings a rule should be evaluated against at a reference time.
 * BrokeValues resolves the rule to a data source and passes it to GetApplicableDataSourceValues.
 * That method takes the 50 most recent cached readings up to the reference and filters them by the
 * source's min/max limits, by decimal validity under hysteresis and by the jump check in
 * HandleMaxDiff. It then keeps either a time window or only the newest unexpired reading. With
 * hysteresis and a minimum fulfilled duration, CleanFromValuesNotOfInterestDueToHysteresis trims
 * that window further, and when nothing survives a configured failure value is reused or newly
 * created.
 */
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Server.BusinessAccess.Cache;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;
using WelreRel.Server.BusinessAccess.Helpers;
using WelreRel.Server.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreRel.Server.BusinessAccess.DataCollection.Brokers
{
    public sealed class EntityValueBroker
    {
        /// <summary>
        /// Access objects shared with the caller, stored by reference, so items the caller adds to
        /// the list later are also seen here.
        /// </summary>
        private List<AbstractEntityAccess> AccessList { get; set; }

        public EntityValueBroker(ref List<AbstractEntityAccess> accessList)
        {
            this.AccessList = accessList;
        }

        /// <summary>
        /// Gets a list of decimal values suitable for the given rule.
        /// </summary>
        /// <param name="er"></param>
        /// <param name="reference">Reference (point in time) to work off.</param>
        /// <returns></returns>
        public List<DataSourceValue> BrokeValues(ref EntityRule er, DateTime reference)
        {
            bool hysteresisIsEnabled = !string.IsNullOrEmpty(er.Hysteresis);
            decimal parseTryValue;
            if (hysteresisIsEnabled)
            {
                // Hysteresis counts as enabled only when the text parses to a nonzero decimal, so
                // "0" or unparseable text disables it.
                hysteresisIsEnabled = er.Hysteresis.TryParseAsDecimal(out parseTryValue) ? parseTryValue != 0 : false;
            }

            // Only data source rules are supported, and any other entity type throws
            // NotImplementedException.
            if (er.EntityTypeName == typeof(DataSource).FullName)
            {
                // EntityId must be integer text because int.Parse throws otherwise. Results are
                // always requested newest first.
                int dataSourceId = int.Parse(er.EntityId);
                return this.GetApplicableDataSourceValues(dataSourceId, hysteresisIsEnabled, er, true, reference);
            }
            else
            {
                throw new NotImplementedException(string.Format("EntityTypeName {0} is not supported.", er.EntityTypeName));
            }
        }

        private List<DataSourceValue> GetApplicableDataSourceValues(int dataSourceId, bool hysteresis, EntityRule er, bool orderDesc, DateTime reference)
        {
            // The first instance of each needed access type in the shared list is used, and a new
            // instance is made when none is present.
            DataSourceAccess.DataSourceValueEntity dataSourceValueAccess = (DataSourceAccess.DataSourceValueEntity)this.AccessList.FirstOrDefault(acc => acc is DataSourceAccess.DataSourceValueEntity);
            DataSourceAccess.DataSourceEntity dataSourceAccess = (DataSourceAccess.DataSourceEntity)this.AccessList.FirstOrDefault(acc => acc is DataSourceAccess.DataSourceEntity);
            if (dataSourceValueAccess == null)
                dataSourceValueAccess = new DataSourceAccess.DataSourceValueEntity();
            if (dataSourceAccess == null)
                dataSourceAccess = new DataSourceAccess.DataSourceEntity();
            var ds = dataSourceAccess.GetDataSourceById(dataSourceId, false);
            if (ds == null)
            {
                throw new ArgumentException(string.Format("Argument indicated a data source with id {0} but no source with that id was found.", dataSourceId));
            }

            // Bounds apply only when EvaluateMinMaxValues is set and their text parses. A missing
            // or zero MaxValueDiffBtwTwoReads disables the jump check.
            decimal maxV = 0;
            decimal minV = 0;
            bool parseMaxValueForDataSourceSuccess = false;
            bool parseMinValueForDataSourceSuccess = false;
            bool maxDiffForDataSourceEnabled = ds.MaxValueDiffBtwTwoReads.HasValue && ds.MaxValueDiffBtwTwoReads.Value != 0;

            if (ds.EvaluateMinMaxValues)
            {
                if (!string.IsNullOrEmpty(ds.MaxValue))
                    parseMaxValueForDataSourceSuccess = ds.MaxValue.TryParseAsDecimal(out maxV);
                if (!string.IsNullOrEmpty(ds.MinValue))
                    parseMinValueForDataSourceSuccess = ds.MinValue.TryParseAsDecimal(out minV);
            }

            // Readings at or before the reference are sorted oldest first and only the 50 most
            // recent are kept, so 80 readings leave indexes 30 to 79. The sequence stays ascending
            // until the later OrderByDescending, whatever the variable below is called.
            var cachedValuesBeforeReference = WelreRel.Server.BusinessAccess.BusinessInstances.DataSourceValueCacheAccess.Get(dataSourceId).Where(d => d.Timestamp <= reference).OrderBy(e => e.Timestamp).ToArray();
            if (cachedValuesBeforeReference.Length > 50)
                cachedValuesBeforeReference = cachedValuesBeforeReference.Skip(cachedValuesBeforeReference.Length - 50).ToArray();

            IEnumerable<DataSourceValue> decimalValuesInDescTimestampOrder;

            // Either bound may be missing. Null is passed for an unparsed bound, so only the
            // parsed side is checked.
            if (parseMaxValueForDataSourceSuccess && parseMinValueForDataSourceSuccess)
            {
                decimalValuesInDescTimestampOrder = cachedValuesBeforeReference.Where(v => v.IsValidAsDecimalValue(minV, maxV));
            }
            else if (parseMaxValueForDataSourceSuccess)
            {
                decimalValuesInDescTimestampOrder = cachedValuesBeforeReference.Where(v => v.IsValidAsDecimalValue(null, maxV));
            }
            else if (parseMinValueForDataSourceSuccess)
            {
                decimalValuesInDescTimestampOrder = cachedValuesBeforeReference.Where(v => v.IsValidAsDecimalValue(minV, null));
            }
            else
            {
                decimalValuesInDescTimestampOrder = cachedValuesBeforeReference.AsEnumerable();
            }

            if (hysteresis)
            {
                // Readings are rechecked against the full decimal range as bounds before any
                // hysteresis comparison.
                decimalValuesInDescTimestampOrder = decimalValuesInDescTimestampOrder.Where(v => v.IsValidAsDecimalValue(decimal.MinValue, decimal.MaxValue));
            }

            if (maxDiffForDataSourceEnabled)
            {
                // The absolute value is used, so a negative configured difference behaves like its
                // positive counterpart.
                decimalValuesInDescTimestampOrder = this.HandleMaxDiff(dataSourceId, Math.Abs(ds.MaxValueDiffBtwTwoReads.Value), decimalValuesInDescTimestampOrder.ToArray());
            }

            List<DataSourceValue> retList;

            // A window of readings is kept here: those strictly before the reference that are
            // either unexpired at the reference or still within MinFulfilledDuration of it. With a
            // 10 minute duration, a reading taken 4 minutes before the reference stays even if it
            // has already expired.
            if (hysteresis || er.MinFulfilledDuration.Ticks > 0)
            {
                if (orderDesc)
                {
                    retList = decimalValuesInDescTimestampOrder.Where(v => v.DataSourceID == dataSourceId && v.Timestamp < reference && (v.Expires.CompareTo(reference) > 0 || v.Timestamp.Add(er.MinFulfilledDuration) > reference)).OrderByDescending(v => v.Timestamp).ToList();
                }
                else
                {
                    retList = decimalValuesInDescTimestampOrder.Where(v => v.DataSourceID == dataSourceId && v.Timestamp < reference && v.Expires.CompareTo(reference) > 0).OrderBy(v => v.Timestamp).ToList();
                }
                // The hysteresis trim relies on newest-first order, so ascending order is rejected
                // here.
                if (retList.Count > 0 && hysteresis != false && er.MinFulfilledDuration.Ticks > 0)
                {
                    if (!orderDesc)
                        throw new NotSupportedException("Cannot order by asc");

                    retList = this.CleanFromValuesNotOfInterestDueToHysteresis(er, retList);
                }
            }
            else
            {
                // Without hysteresis or a duration, only the single newest reading still unexpired
                // at the reference is returned. That reading may carry the reference time itself.
                if (orderDesc)
                {
                    retList = decimalValuesInDescTimestampOrder.Where(v => v.DataSourceID == dataSourceId && v.Expires.CompareTo(reference) > 0).OrderByDescending(v => v.Timestamp).Take(1).ToList();
                }
                else
                {
                    retList = decimalValuesInDescTimestampOrder.Where(v => v.DataSourceID == dataSourceId && v.Expires.CompareTo(reference) > 0).OrderBy(v => v.Timestamp).Take(1).ToList();
                }
            }

            // When no reading qualified, the source's configured failure value is returned in
            // place of one.
            if (retList.Count == 0 && !string.IsNullOrEmpty(ds.FailureValue))
            {
                bool createNewFailureValue = true;
                if (cachedValuesBeforeReference.Length > 0)
                {
                    // Only the newest cached reading unexpired at the reference is considered. It
                    // is reused when it is a failure value whose text still matches the configured
                    // one.
                    DataSourceValue failureValue = cachedValuesBeforeReference.Where(v => v.DataSourceID == dataSourceId && v.Expires.CompareTo(reference) > 0).OrderByDescending(v => v.Timestamp).FirstOrDefault();
                    if (failureValue != null && failureValue.IsFailureValue && failureValue.Expires > reference)
                    {
                        if (!NeedsNewFailureValue(ds, failureValue))
                        {
                            createNewFailureValue = false;
                            retList.Add(failureValue);
                        }
                        else
                        {
                            LogHelper.Logger.LogWarning("BusinessAccessDataCollection - Collection", string.Format("Creating new failure value for data source with ID {0}, name {1} even if previous failure value has not expired. Failure value changed?", ds.ID, string.IsNullOrEmpty(ds.Name) ? "N/A" : ds.Name));
                        }
                    }
                }
                if (createNewFailureValue)
                {
                    // When the timestamp cache reports this source as expired, the device event
                    // handler is notified before the new failure value is created.
                    if (DataSourceTimeStampCache.DataSourceValueHasExpiredByDataSourceId(ds.ID))
                    {
                        Invocation.BusinessInstances.DeviceEvent.HandleDataSourceExpirationNotification();
                    }

                    DataSourceValue failureValueCreated;
                    // The created value is added only when creation and saving succeed; otherwise
                    // the returned list stays empty.
                    if (dataSourceAccess.CreateAndSaveFailureValue(ds, null, out failureValueCreated))
                    {
                        retList.Add(failureValueCreated);
                        //jit suggest eval
                        if (failureValueCreated.Expires != DateTime.MaxValue)
                        {
                            // A reevaluation is suggested 100 ms after the failure value expires.
                            // A value whose expiry is DateTime.MaxValue never expires and needs no
                            // such suggestion.
                            InvocationEvalStateHelper.SuggestEval(failureValueCreated.Expires.AddMilliseconds(100));
                        }
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Compares the configured failure value text with the stored reading's text using
        /// case-sensitive ordinal equality and returns false only when they match. For example, "5"
        /// against "5" reuses the stored value, while "5" against "5.0" or against null needs a new
        /// one. The caller only passes a non-empty configured value.
        /// </summary>
        private bool NeedsNewFailureValue(DataSource ds, DataSourceValue failureValue)
        {
            var l = ds.FailureValue;
            var r = failureValue.Value;
            if (!((!string.IsNullOrEmpty(l) || string.IsNullOrEmpty(r)) && (l == null || l.Equals(r)) && (r == null || r.Equals(l))))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trims a newest-first window for a hysteresis rule. Readings up to the checked index are
        /// classified against the band built from the rule's first value and hysteresis width.
        /// Failing readings that are still current are kept, and passing readings are kept only if
        /// newer than the first failing one. For GreaterThan with newest-first [above, above,
        /// under, above], the result is [above, above, under] and the oldest reading is skipped.
        /// </summary>
        private List<DataSourceValue> CleanFromValuesNotOfInterestDueToHysteresis(EntityRule er, List<DataSourceValue> decimalValuesInDescTimestampOrder)
        {
            // Parsed once so that index i lines up between decimalValueList and the readings list.
            List<decimal> decimalValueList = decimalValuesInDescTimestampOrder.Select(v => v.Value.ToDecimalByParsing()).ToList();

            // A missing threshold or hysteresis text counts as 0.
            decimal outerValueRule = !string.IsNullOrEmpty(er.Values[0]) ? er.Values[0].ToDecimalByParsing() : 0;
            decimal hysteresisValueRule = !string.IsNullOrEmpty(er.Hysteresis) ? er.Hysteresis.ToDecimalByParsing() : 0;
            decimal hysteresisMin;
            decimal hysteresisMax;
            var localEntityOperator = er.Operator;

            HysteresisEvaluationEngine.GetHysteresisMinMaxValues(outerValueRule, hysteresisValueRule, er.Operator, out hysteresisMin, out hysteresisMax);
            int maxIdxToCheck = RuleSetEvaluatorEngine.GetMaxIdxToCheck(decimalValueList, decimalValuesInDescTimestampOrder, er.MinFulfilledDuration);

            // Relevance here is judged against the current clock, not against the reference passed
            // to BrokeValues.
            var n = DateTime.Now;

            List<DataSourceValue> stillRelevantValuesInDescTimestampOrder = new List<DataSourceValue>(decimalValuesInDescTimestampOrder.Count);
            List<DataSourceValue> valuesPastMinFulfilledDurationBackwards = new List<DataSourceValue>(decimalValuesInDescTimestampOrder.Count);
            bool foundFailingValueSoFar = false;
            // The index is bounded by the engine-computed limit, inclusive, and by the list
            // length.
            for (int i = 0; i < (maxIdxToCheck + 1) && i < decimalValueList.Count; i++)
            {
                decimal decimalValue = decimalValueList[i];
                LimitType limitType = HysteresisEvaluationEngine.GetLimitTypeForHysteresisEval(hysteresisMin, hysteresisMax, localEntityOperator, decimalValue);

                // Any operator not listed below adds nothing to either list.
                switch (localEntityOperator)
                {
                    case EntityRuleOperator.GreaterThan:
                    case EntityRuleOperator.GreaterThanOrEqual:
                    case EntityRuleOperator.NotEqual:
                        {
                            // For greater-than style rules, an under-limit reading fails the rule.
                            // It counts only if it was taken before now and is still unexpired or
                            // within MinFulfilledDuration.
                            if (limitType == LimitType.UnderLimit
                                && decimalValuesInDescTimestampOrder[i].Timestamp < n
                                && (decimalValuesInDescTimestampOrder[i].Expires > n || decimalValuesInDescTimestampOrder[i].Timestamp.Add(er.MinFulfilledDuration) > n))
                            {
                                stillRelevantValuesInDescTimestampOrder.Add(decimalValuesInDescTimestampOrder[i]);
                                foundFailingValueSoFar = true;
                            }
                            else if (limitType == LimitType.AboveLimit)
                            {
                                if (!foundFailingValueSoFar)
                                    valuesPastMinFulfilledDurationBackwards.Add(decimalValuesInDescTimestampOrder[i]);
                            }
                            break;
                        }
                    // For smaller-than, the roles swap. Under-limit readings are collected only
                    // while no failing reading has been seen.
                    case EntityRuleOperator.LessThan:
                    case EntityRuleOperator.LessThanOrEqual:
                        {
                            if (limitType == LimitType.UnderLimit)
                            {
                                if (!foundFailingValueSoFar)
                                    valuesPastMinFulfilledDurationBackwards.Add(decimalValuesInDescTimestampOrder[i]);
                            }
                            else if (limitType == LimitType.AboveLimit
                                && decimalValuesInDescTimestampOrder[i].Timestamp < n
                                && (decimalValuesInDescTimestampOrder[i].Expires > n || decimalValuesInDescTimestampOrder[i].Timestamp.Add(er.MinFulfilledDuration) > n))
                            {
                                stillRelevantValuesInDescTimestampOrder.Add(decimalValuesInDescTimestampOrder[i]);
                                foundFailingValueSoFar = true;
                            }
                            break;
                        }
                }
            }

            // With no failing reading found, only the newest reading is returned, and only while
            // it has not expired.
            if (stillRelevantValuesInDescTimestampOrder.Count == 0)
            {
                var retList = new List<DataSourceValue>();
                if (decimalValueList.Count > 0 && decimalValuesInDescTimestampOrder[0].Expires > DateTime.Now)
                    retList.Add(decimalValuesInDescTimestampOrder[0]);
                return retList;
            }
            else
            {
                // Passing readings were all collected before the first failing one, so prepending
                // them keeps newest-first order.
                if (foundFailingValueSoFar && valuesPastMinFulfilledDurationBackwards.Count > 0)
                {
                    stillRelevantValuesInDescTimestampOrder = new List<DataSourceValue>(valuesPastMinFulfilledDurationBackwards.Concat(stillRelevantValuesInDescTimestampOrder));
                }
                return stillRelevantValuesInDescTimestampOrder;
            }
        }

        /// <summary>
        /// Clean from any values that do not match (+/-maxDiff) a previous or previous or next value (that has not already been parsed).
        /// </summary>
        /// <param name="dataSourceId"></param>
        /// <param name="maxDiff"></param>
        /// <param name="allValues"></param>
        /// <returns></returns>
        public IEnumerable<DataSourceValue> HandleMaxDiff(int dataSourceId, decimal maxDiff, ICollection<DataSourceValue> allValues)
        {
            // Readings are taken newest first, limited to this source and to those unexpired at
            // the current clock.
            var allDescendingWithExpireDateInFuture = allValues.Where(v => v.DataSourceID == dataSourceId && v.Expires.CompareTo(DateTime.Now) > 0).OrderByDescending(v => v.Timestamp).GetEnumerator();
            List<DataSourceValue> lv = new List<DataSourceValue>();
            DataSourceValue previousIteration = null;
            while(allDescendingWithExpireDateInFuture.MoveNext())
            {
                if (previousIteration == null)
                    lv.Add(allDescendingWithExpireDateInFuture.Current); //frst value
                else
                {
                    // Each reading is compared with the one just before it; a jump larger than
                    // maxDiff drops the earlier reading and keeps the later one. With maxDiff 5
                    // and newest-first 10, 30, 31, the 10 is dropped at 30 and 31 is within 1,
                    // leaving [30, 31].
                    decimal localV, prevLocalV = 0;
                    // A reading with null text is neither compared nor added, but it still becomes
                    // the previous reading for the next step.
                    if(allDescendingWithExpireDateInFuture.Current != null && allDescendingWithExpireDateInFuture.Current.Value != null)
                    {
                        allDescendingWithExpireDateInFuture.Current.Value.TryParseAsDecimal(out localV);
                        previousIteration.Value.TryParseAsDecimal(out prevLocalV);
                        if (Math.Abs(prevLocalV - localV) > maxDiff)
                            lv.Remove(previousIteration);
                        lv.Add(allDescendingWithExpireDateInFuture.Current);
                    }

                }
                previousIteration = allDescendingWithExpireDateInFuture.Current;
            }
            //if we were left with one value, we need to look backwards as well.
            if(lv.Count == 1)
            {
                decimal valueToMatch = 0;
                decimal localValue;
                if (lv[0].Value != null && lv[0].Value.TryParseAsDecimal(out localValue))
                {
                    valueToMatch = localValue;
                }
                // Appends the other unexpired readings of this source that lie within maxDiff of
                // the lone survivor, newest first. Readings whose text does not parse are
                // excluded, and an unparseable survivor is matched against 0.
                var moreValues = allValues.Where(v => v.Value != null && v.Value.TryParseAsDecimal(out localValue)).Where(v => !lv.Contains(v) && Math.Abs(v.Value.ToDecimalByParsing() - valueToMatch) <= maxDiff && v.DataSourceID == dataSourceId && v.Expires.CompareTo(DateTime.Now) > 0).OrderByDescending(v => v.Timestamp);
                lv.AddRange(moreValues);
            }
            return lv.AsEnumerable();
        }
    }
}
