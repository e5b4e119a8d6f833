using System.Collections.Generic;
using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;
using System.Collections.ObjectModel;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a evaluation result of a entity rule.
    /// </summary>
    [DataContract(Name = "EntityRuleSetEvalResult", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    [KnownType(typeof(EntityRuleEvaluationResult))]
    [KnownType(typeof(EntityRuleSetEvaluationResult))]
    public class EntityRuleSetEvaluationResult : IEntityRuleEvaluationResult
    {
        #region Methods

        /// <summary>
        /// Creates an evaluation result for the passed rule.
        /// </summary>
        /// <param name="rule">The rule which was evaluated.</param>
        /// <returns></returns>
        public static EntityRuleSetEvaluationResult CreateBy(EntityRuleSet rule, bool fulfilled)
        {
            // SubResults starts as an empty collection so nested results can be added right away;
            // the rule argument is not stored.
            return new EntityRuleSetEvaluationResult()
            {
                Fulfilled = fulfilled,
                SubResults = new Collection<IEntityRuleEvaluationResult>()
            };
        }

        #endregion

        #region Members
        private bool _fulfilled;

        /// <summary>
        /// Gets or sets a valeu indicating whether the rule is fulfilled.
        /// </summary>
        [DataMember]
        public bool Fulfilled
        {
            get { return _fulfilled; }
            set { _fulfilled = value; }
        }

        /// <summary>
        /// Gets or sets the sub results of evaluation
        /// </summary>
        [DataMember]
        public ICollection<IEntityRuleEvaluationResult> SubResults;

        #endregion
    }
}
