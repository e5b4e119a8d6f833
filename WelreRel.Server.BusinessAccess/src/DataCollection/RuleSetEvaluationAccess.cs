/*
 * Evaluates a single entity rule or a rule set at a reference time. Each call builds a fresh
 * EntityValueBroker over access objects for data sources and data source values, wraps it in a
 * RuleSetEvaluatorEngine, and returns the engine's result. The rule-set overload with ref
 * parameters lets callers supply their own access instances, while the other overloads take the
 * shared BusinessInstances ones. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess.DataCollection.Brokers;
using WelreRel.Server.BusinessAccess.DataCollection.Engines;

namespace WelreRel.Server.BusinessAccess.DataCollection
{
    public sealed class RuleSetEvaluationAccess
    {
        public EntityRuleEvaluationResult Evaluate(EntityRule er, DateTime reference)
        {
            var accessDelegates = new List<AbstractEntityAccess>() { BusinessInstances.DataSourceValue, BusinessInstances.DataSource };
            var evaluateEntityBroker = new EntityValueBroker(ref accessDelegates);
            var evaluatorEngine = new RuleSetEvaluatorEngine(ref evaluateEntityBroker);
            return evaluatorEngine.EvaluateRule(er, reference);
        }

        /// <summary>
        /// Delegates to the ref overload with the shared BusinessInstances accessors, copied into
        /// locals because ref arguments must be variables.
        /// </summary>
        public EntityRuleSetEvaluationResult Evaluate(EntityRuleSet ers, DateTime reference)
        {
            DataSourceAccess.DataSourceEntity ds = BusinessInstances.DataSource;
            DataSourceAccess.DataSourceValueEntity dsv = BusinessInstances.DataSourceValue;
            return Evaluate(ers, reference, ref ds, ref dsv);
        }

        /// <summary>
        /// The caller's access objects are the ones the broker reads values through. This lets an
        /// evaluation run against alternative data access instead of the shared instances.
        /// </summary>
        public EntityRuleSetEvaluationResult Evaluate(EntityRuleSet ers, DateTime reference,
            ref DataSourceAccess.DataSourceEntity dsAccess,
            ref DataSourceAccess.DataSourceValueEntity dsvAccess)
        {
            var accessDelegates = new List<AbstractEntityAccess>() { dsAccess, dsvAccess };
            var evaluateEntityBroker = new EntityValueBroker(ref accessDelegates);
            var evaluatorEngine = new RuleSetEvaluatorEngine(ref evaluateEntityBroker);
            return evaluatorEngine.EvaluateRuleSet(ers, reference);
        }

    }
}
