/*
 * Collects the integer data source ids referenced by entity rule sets, where each rule set can
 * hold nested rule sets and rules. The list overloads walk their elements, and the single-set
 * overload passes its RuleSets and Rules to the matching list overloads. ContainsDataSource checks
 * membership in the flattened result, and null or empty inputs give an empty array or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;

namespace WelreRel.Server.BusinessAccess
{
    public static class ExtensionMethods
    {
        public static bool ContainsDataSource(this List<EntityRuleSet> ers, int dataSourceId)
        {
            if (ers == null || ers.Count == 0)
                return false;

            // The whole tree is flattened before the linear search, so there is no early exit once
            // a match is found.
            return ers.GetDataSourceIds().Contains(dataSourceId);
        }

        public static int[] GetDataSourceIds(this List<EntityRuleSet> ers)
        {
            if (ers == null || ers.Count == 0)
                return new int[] { };

            List<int> dataSourceIds = new List<int>();
            for (int i = 0; i < ers.Count; i++)
            {
                // Ids are appended in element order, and duplicates are kept.
                dataSourceIds.AddRange(ers[i].GetDataSourceIds());
            }

            return dataSourceIds.ToArray();
        }

        public static int[] GetDataSourceIds(this EntityRuleSet ers)
        {
            if (ers == null)
                return new int[] { };

            List<int> dataSourceIds = new List<int>();
            
            if (ers.RuleSets != null && ers.RuleSets.Count>0)
                dataSourceIds.AddRange(ers.RuleSets.GetDataSourceIds());

            if (ers.Rules != null && ers.Rules.Count > 0)
                dataSourceIds.AddRange(ers.Rules.GetDataSourceIds());
            
            return dataSourceIds.ToArray();
        }
        
        public static int[] GetDataSourceIds(this List<EntityRule> er)
        {
            if (er == null || er.Count == 0)
                return new int[] { };

            List<int> dataSourceIds = new List<int>();
            for (int i = 0; i < er.Count; i++)
            {
                if (!String.IsNullOrEmpty(er[i].EntityId))
                {
                    // A non-numeric id such as "abc" makes int.Parse throw, while "42" adds 42.
                    dataSourceIds.Add(int.Parse(er[i].EntityId));
                }
            }

            return dataSourceIds.ToArray();
        }
     
        
    }
}
