using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a evaluation result of a entity rule.
    /// </summary>
    [DataContract(Name = "EntityRuleEvalResult", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class EntityRuleEvaluationResult : IEntityRuleEvaluationResult
    {
        #region Methods

        /// <summary>
        /// Creates an evaluation result for the passed rule.
        /// </summary>
        /// <param name="rule">The rule which was evaluated.</param>
        /// <returns></returns>
        public static EntityRuleEvaluationResult CreateBy(EntityRule rule, bool fulfilled)
        {
            // The rule argument is not stored; only the fulfilled flag is kept.
            return new EntityRuleEvaluationResult()
            {
                Fulfilled = fulfilled,
            };
        }

        #endregion

        #region Members

        /// <summary>
        /// This flag is part of the data contract.
        /// </summary>
        [DataMember]
        private bool _fulfilled;

        /// <summary>
        /// Gets or sets a valeu indicating whether the rule is fulfilled.
        /// </summary>
        public bool Fulfilled
        {
            get { return _fulfilled; }
            set { _fulfilled = value; }
        }

        #endregion
    }
}
