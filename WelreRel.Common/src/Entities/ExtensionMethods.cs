/*
 * Collects the data source IDs and entity type names that rule sets refer to by walking their
 * tree. A list of sets concatenates the IDs of each set, and a set combines the IDs of its child
 * sets and of its own rules. A rule contributes its EntityId parsed as an int. Null or empty
 * inputs give empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreRel.Common.Entities
{
    public static class ExtensionMethods
    {
        public static bool ContainsDataSource(this List<EntityRuleSet> ers, int dataSourceId)
        {
            if (ers == null || ers.Count == 0)
                return false;
            else
                return ers.GetDataSourceIds().Contains(dataSourceId);
        }

        public static int[] GetDataSourceIds(this List<EntityRuleSet> ers)
        {
            if (ers == null || ers.Count == 0)
                return new int[] { };

            List<int> retVal = new List<int>();

            for (int i = 0; i < ers.Count; i++)
                retVal.AddRange(ers[i].GetDataSourceIds());
            
            return retVal.ToArray();
        }

        public static int[] GetDataSourceIds(this EntityRuleSet ers)
        {
            if (ers == null)
                return new int[] { };

            List<int> retVal = new List<int>();

            // RuleSets and Rules are read here without null checks, unlike in GetEntityTypeNames,
            // so both lists must exist.
            if(ers.RuleSets.Count > 0)
                retVal.AddRange(ers.RuleSets.GetDataSourceIds());

            if(ers.Rules.Count > 0)
                retVal.AddRange(ers.Rules.GetDataSourceIds());

            return retVal.ToArray();
        }

        public static int[] GetDataSourceIds(this List<EntityRule> er)
        {
            if (er == null || er.Count == 0)
                return new int[] { };

            List<int> retVal = new List<int>();

            for (int i = 0; i < er.Count; i++)
            {
                if (!String.IsNullOrEmpty(er[i].EntityId))
                {
                    // Int32.Parse throws FormatException for a non-numeric EntityId, so the whole
                    // walk fails instead of skipping that rule.
                    retVal.Add(Int32.Parse(er[i].EntityId));
                }
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// The distinct type names of the entities that the rules of the set and its child sets refer to.
        /// </summary>
        public static string[] GetEntityTypeNames(this EntityRuleSet ers)
        {
            if (ers == null)
                return new string[] { };

            List<string> retVal = new List<string>();

            if (ers.RuleSets != null)
                retVal.AddRange(ers.RuleSets.SelectMany(rs => rs.GetEntityTypeNames()));

            if (ers.Rules != null)
                retVal.AddRange(ers.Rules.Where(r => !String.IsNullOrEmpty(r.EntityTypeName)).Select(r => r.EntityTypeName));

            // Distinct works across the whole subtree, so a type named in two child sets appears
            // only once.
            return retVal.Distinct().ToArray();
        }

        /// <summary>
        /// The source as a typed data source, see DataSource.GetTypedDataSource.
        /// </summary>
        public static TDS GetTypedDataSource<TDS>(this DataSource ds) where TDS : new()
        {
            return DataSource.GetTypedDataSource<TDS>(ds);
        }
    }
}
