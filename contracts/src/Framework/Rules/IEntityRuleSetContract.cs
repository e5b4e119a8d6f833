/*
 * Declares the WCF contract for storing entity rule sets, finding them by an entity id together
 * with a type name, and evaluating a single rule or a whole set to a bool.
 */
using System.Collections.Generic;
using System.ServiceModel;
using WelreRel.Common.Entities;

namespace WelreRel.Common.Contracts.Framework.Rules
{
    /// <summary>
    /// Entity rule sets and their evaluation.
    /// </summary>
    [ServiceContract]
    public interface IEntityRuleSetContract
    {
        /// <summary>
        /// A List&lt;EntityRuleSet&gt; goes over the wire as a serialized collection, so a
        /// generated client proxy may present it as an array.
        /// </summary>
        [OperationContract]
        List<EntityRuleSet> GetEntityRuleSets();

        [OperationContract]
        EntityRuleSet GetEntityRuleSetById(int id);

        [OperationContract]
        int SaveEntityRuleSet(EntityRuleSet ers);

        [OperationContract]
        bool DeleteEntityRuleSetById(int id);

        [OperationContract]
        List<EntityRuleSet> GetEntityRuleSetsByEntityIdAndEntityTypeName(int id, string typeName);

        [OperationContract]
        bool GetRuleEvaluationResult(EntityRule er);

        [OperationContract]
        bool GetRuleSetEvaluationResult(EntityRuleSet ers);
    }
}
