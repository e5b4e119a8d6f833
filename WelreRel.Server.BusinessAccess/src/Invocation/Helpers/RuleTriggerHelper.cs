/*
 * Decides whether a scenario should fire by evaluating the rule sets attached to it and, when one
 * holds, finding the newest timestamp among the data-source values its rules read.
 * IsEligibleForActivation loads the scenario's rule sets and evaluates them in order with one
 * shared pair of data-source accessors. For a fulfilled set that yields a timestamp, it compares
 * that timestamp with the one cached for the scenario and returns at once. The
 * GetTimeStampForTriggerControllingValue overloads walk a rule set recursively, taking the maximum
 * over rules or nested sets. DateTime.MinValue stands for "no timestamp found" until the public
 * overload turns it into null.
 */
using System.Linq;
using WelreRel.Common;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.DataCollection.Brokers;
using WelreRel.Common.Helpers;
using System;
using System.Collections.Generic;
using static WelreRel.Server.BusinessAccess.DataCollection.DataSourceAccess;
using WelreRel.Server.BusinessAccess.Cache;

namespace WelreRel.Server.BusinessAccess.Invocation.Helpers
{
    public static class RuleTriggerHelper
    {
        /// <param name="timeStampForActivation">
        ///     Timestamp from a value that triggers a rule to be evaluated true.
        ///     The scenario execution carrying on will only consider the timestamp value for matching against 
        ///     ScenarioSequences in order to sleep appropriately, since its execution has now been desynced from the device ON/OFF events.
        /// </param>
        public static bool IsEligibleForActivation(Scenario s, DateTime reference, out DateTime? timeStampForActivation)
        {
            // Get rule sets by scenario id
            List<EntityRuleSet> ers = WelreRel.Server.BusinessAccess.BusinessInstances.EntityRuleSet.GetEntityRuleSetsByEntityIdAndEntityTypeName(s.ID, s.GetType().FullName);
            // A scenario with no rule sets never activates. The warning is written only when the
            // log allowance permits it for EntityRuleSet.
            if(ers.Count == 0) 
            {
                if(LogHelper.AllowanceBag.AllowedToLog(typeof(EntityRuleSet))){
                    LogHelper.Logger.LogWarning("BusinessAccess - Invocation", string.Format("{0} was not tied to a rule set but was expected to be.", LogHelper.BuildScenarioString(s)));
                }
                timeStampForActivation = null;
                return false;
            }

            // The accessors are fetched once and passed by ref to every evaluation. If the
            // evaluator replaces them, the timestamp lookup below uses the replacements.
            DataSourceEntity dsAccess = DataCollection.BusinessInstances.DataSource;
            DataSourceValueEntity dsvAccess = DataCollection.BusinessInstances.DataSourceValue;
            for(int i = 0; i < ers.Count; i++)
            {
                bool ruleResult = DataCollection.BusinessInstances.RuleSetEvaluation.Evaluate(ers[i], reference, ref dsAccess, ref dsvAccess).Fulfilled;
                // The debug line is written only for a fulfilled set whose ID the allowance bag
                // permits. SignalizeLogged then records that this set was logged.
                if (ruleResult && LogHelper.DebugLogging && LogHelper.AllowanceBag.AllowedToLog(typeof(EntityRuleSet), ers[i].ID))
                {
                    string msg = string.Format("Evaluated ruleset with id {0} to true.", ers[i].ID);
                    LogHelper.Logger.LogDebug("BusinessAccess - Invocation", msg);
                    LogHelper.AllowanceBag.SignalizeLogged(typeof(EntityRuleSet), ers[i].ID);
                }

                if (ruleResult)
                {
                    DateTime? controllingValueDate = GetTimeStampForTriggerControllingValue(ers[i], dsAccess, dsvAccess, reference);
                    DateTime? cachedDataTimestamp = DataSourceTimeStampCache.GetTimeStampForScenarioTrigger(s.ID);
                    // A fulfilled set that yields no controlling timestamp does not decide
                    // anything; the loop moves on to the next set.
                    if(controllingValueDate.HasValue)
                    {
                        // With no cached timestamp for this scenario, the first fulfilled set that
                        // has a timestamp activates it.
                        if(!cachedDataTimestamp.HasValue)
                        {
                            timeStampForActivation = controllingValueDate;
                            return true;
                        }
                        else
                        {
                            DateTime cachedControllingTimestamp = cachedDataTimestamp.Value;
                            // Both values are cut to whole seconds before comparing, so
                            // 12:00:05.120 and 12:00:05.870 count as equal. The new DateTime also
                            // has unspecified Kind, but Equals compares ticks only.
                            cachedControllingTimestamp = new DateTime(cachedControllingTimestamp.Year, cachedControllingTimestamp.Month, cachedControllingTimestamp.Day, cachedControllingTimestamp.Hour, cachedControllingTimestamp.Minute, cachedControllingTimestamp.Second);
                            DateTime nowControllingTimestamp = controllingValueDate.Value;
                            nowControllingTimestamp = new DateTime(nowControllingTimestamp.Year, nowControllingTimestamp.Month, nowControllingTimestamp.Day, nowControllingTimestamp.Hour, nowControllingTimestamp.Minute, nowControllingTimestamp.Second);
                            // An equal timestamp means this triggering value was already seen, so
                            // activation is refused. Unlike the no-timestamp case, this ends the
                            // loop without checking later sets.
                            if(cachedControllingTimestamp.Equals(nowControllingTimestamp))
                            {
                                timeStampForActivation = null;
                                return false;
                            }
                            else
                            {
                                timeStampForActivation = controllingValueDate;
                                return true;
                            }
                        }
                    }
                }

            }
            // Reached when no set was both fulfilled and able to yield a timestamp.
            timeStampForActivation = null;
            return false;
        }

        /// <summary>
        /// Wraps the two accessors in an EntityValueBroker for the recursive walk and converts the
        /// MinValue sentinel to null.
        /// </summary>
        public static DateTime? GetTimeStampForTriggerControllingValue(EntityRuleSet ers, DataSourceEntity dsAccess, DataSourceValueEntity dsvAccess, DateTime reference)
        {

            List<AbstractEntityAccess> accesses = new List<AbstractEntityAccess>() { dsAccess, dsvAccess };
            EntityValueBroker broker = new EntityValueBroker(ref accesses);
            DateTime value = GetTimeStampForTriggerControllingValue(ers, broker, reference);
            // If no rule reads a DataSource that has values, the walk returns MinValue and the
            // caller receives null.
            return value != DateTime.MinValue ? (DateTime?)value : null;
        }

        private static DateTime GetTimeStampForTriggerControllingValue(EntityRuleSet ers, EntityValueBroker valueBroker, DateTime reference)
        {
            // A set with direct rules is judged by those rules alone; its nested sets are
            // consulted only when it has none.
            if (ers.Rules.Count > 0) return GetTimeStampForTriggerControllingValue(ers.Rules, valueBroker, reference);
            /* else */ return GetTimeStampForTriggerControllingValue(ers.RuleSets, valueBroker, reference);
        }

        private static DateTime GetTimeStampForTriggerControllingValue(List<EntityRuleSet> entityRuleSets, EntityValueBroker valueBroker, DateTime reference) 
        {
            // MinValue is the neutral start for a maximum and is also the result for an empty
            // list. For example, children at 10:00 and 10:05 yield 10:05.
            DateTime value = DateTime.MinValue;
            for(int i = 0; i < entityRuleSets.Count; i++)
            {
                DateTime current = GetTimeStampForTriggerControllingValue(entityRuleSets[i], valueBroker, reference);
                if (current > value) value = current;
            }
            return value;
        }

        private static DateTime GetTimeStampForTriggerControllingValue(List<EntityRule> entityRules, EntityValueBroker valueBroker, DateTime reference)
        {
            DateTime value = DateTime.MinValue;
            for(int i = 0; i < entityRules.Count; i++)
            {
                DateTime current = GetTimeStampForTriggerControllingValue(entityRules[i], valueBroker, reference);
                if (current > value) value = current;
            }
            return value;
        }

        private static DateTime GetTimeStampForTriggerControllingValue(EntityRule er, EntityValueBroker valueBroker, DateTime reference)
        {
            // A rule lacking a type name or entity ID contributes MinValue instead of throwing.
            // Any type other than DataSource throws NotSupportedException.
            if(string.IsNullOrEmpty(er.EntityTypeName) || string.IsNullOrEmpty(er.EntityId)) return DateTime.MinValue;
            else if (er.EntityTypeName.Equals(typeof(DataSource).FullName))
            {
                List<DataSourceValue> values = valueBroker.BrokeValues(ref er, reference);
                if(values != null && values.Count > 0) 
                {
                    // Takes the newest timestamp among the brokered values; the list overloads
                    // above then take the maximum across rules.
                    return values.OrderByDescending(v => v.Timestamp).Select(v => v.Timestamp).First();
                }
                else return DateTime.MinValue;
            }
            else throw new NotSupportedException(string.Format("EntityTypeName {0} not supported.", er.EntityTypeName));
        }
    }
}
