using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess.DataCollection
{
    /// <summary>
    /// Helpers for finding which data sources a rule set tree refers to.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns true if the associated data source ids contain the given data source id.
        /// </summary>
        /// <param name="dataSourceId">DataSource id.</param>
        /// <returns>True if the data source possibly is effecting the rule set</returns>
        public static bool ContainsDataSource(this List<EntityRuleSet> ers, int dataSourceId)
        {
            if (ers == null || ers.Count == 0)
                return false;

            // Flattens the whole tree before searching, so the cost grows with every rule in the
            // list.
            return GetDataSourceIds(ers).Contains(dataSourceId);
        }

        /// <summary>
        /// Gets all data source ids specified in the given rule set list.
        /// </summary>
        /// <param name="ers">Rule set list.</param>
        /// <returns>The data source ids found in the rule sets.</returns>
        public static int[] GetDataSourceIds(this List<EntityRuleSet> ers)
        {
            if (ers == null || ers.Count == 0)
                return new int[0];

            List<int> ids = new List<int>();

            for (int i = 0; i < ers.Count; i++)
            {
                ids.AddRange(GetDataSourceIds(ers[i]));
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Gets all data source ids specified in the given rule set.
        /// </summary>
        /// <param name="ers">Rule set.</param>
        /// <returns>The data source ids found in the rule set.</returns>
        public static int[] GetDataSourceIds(this EntityRuleSet ers)
        {
            if (ers == null)
                return new int[0];

            List<int> ids = new List<int>();

            if (ers.RuleSets.Count > 0)
                ids.AddRange(GetDataSourceIds(ers.RuleSets));

            if (ers.Rules.Count > 0)
                ids.AddRange(GetDataSourceIds(ers.Rules));

            return ids.ToArray();
        }

        /// <summary>
        /// Gets all data source ids specified in the given entity rule list.
        /// </summary>
        /// <param name="er">Entity rule list.</param>
        /// <returns>The data source ids found in the rules.</returns>
        public static int[] GetDataSourceIds(this List<EntityRule> er)
        {
            // Ids may repeat when several rules refer to the same source.
            if (er == null || er.Count == 0)
                return new int[0];

            List<int> ids = new List<int>();

            for (int i = 0; i < er.Count; i++)
            {
                // Rules without an entity id are skipped; a non-numeric id makes int.Parse throw
                // FormatException.
                if (!string.IsNullOrEmpty(er[i].EntityId))
                {
                    ids.Add(int.Parse(er[i].EntityId));
                }
            }

            return ids.ToArray();
        }
    }
}
