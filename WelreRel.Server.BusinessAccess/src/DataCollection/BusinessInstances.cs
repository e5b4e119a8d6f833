/*
 * Exposes four shared access objects: one for rule set evaluation and three for data sources,
 * their values and their groups. Each object is created on the first read of its property and
 * returned on every later read. Nothing in this class resets the stored instances, so all callers
 * share them.
 */
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.DataCollection
{
    public sealed class BusinessInstances
    {
        private static RuleSetEvaluationAccess _ruleSetEvalSingleton;
        private static DataSourceAccess.DataSourceEntity _dataSourceSingleton;
        private static DataSourceAccess.DataSourceValueEntity _dataSourceValueSingleton;
        private static DataSourceAccess.DataSourceGroupEntity _dataSourceGroupSingleton;

        public static DataSourceAccess.DataSourceValueEntity DataSourceValue
        {
            get
            {
                // The ?? form assigns and returns the new instance in one expression, so the first
                // read both creates and stores it.
                return _dataSourceValueSingleton ??
                       (_dataSourceValueSingleton = new DataSourceAccess.DataSourceValueEntity());
            }
        }

        public static DataSourceAccess.DataSourceEntity DataSource
        {
            get
            {
                return _dataSourceSingleton ??
                       (_dataSourceSingleton = new DataSourceAccess.DataSourceEntity());
            }
        }

        public static DataSourceAccess.DataSourceGroupEntity DataSourceGroup
        {
            get
            {
                return _dataSourceGroupSingleton ??
                       (_dataSourceGroupSingleton = new DataSourceAccess.DataSourceGroupEntity());
            }
        }

        public static RuleSetEvaluationAccess RuleSetEvaluation
        {
            get
            {
                return _ruleSetEvalSingleton ?? (_ruleSetEvalSingleton = new RuleSetEvaluationAccess());
            }
        }
    }
}
