namespace WelreRel.Common.Entities.Abstract
{
    /// <summary>
    /// The quite diverse Rule hierarchy (Rule, TimeRule, PeriodicTimeRule ...) works in slightly different was which sometimes
    /// makes it hard to achieve sufficient precision when evaluating against rules (e.g a time that should lug less than a minute 
    /// gets fulfilled by a day...).
    /// The IRuleEvaluationResults have been added to be more precise when it comes to expressing the results of those evaluations.
    /// </summary>
    public interface IEntityRuleEvaluationResult
    {
        /// <summary>
        /// Indicates whether the processed item (e.g. a time) is considered as fulfilled by the rule
        /// </summary>
        bool Fulfilled { get; set; }
    }
}
