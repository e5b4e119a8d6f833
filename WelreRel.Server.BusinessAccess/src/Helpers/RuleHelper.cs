using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;

namespace WelreRel.Server.BusinessAccess.Helpers
{
    public static class RuleHelper
    {
        /// <summary>
        /// Holds full type names. StringCollection compares with ordinal, case-sensitive equality,
        /// so names must match Type.FullName exactly.
        /// </summary>
        private static readonly StringCollection TypesWithEntityRuleSets = new StringCollection();

        #region Methods

        /// <summary>
        /// Indicates existence (or absence) of EntityRuleSet for Type on the business layer.
        /// Removes or inserts the flag for the type based on param ersExistsForType.
        /// </summary>
        /// <param name="t">Type</param>
        /// <param name="ersExistsForType"></param>
        public static void SetEntityRuleSetExistenceFlagForType(Type t, bool ersExistsForType)
        {
            if (t == null)
                return;
            if (ersExistsForType)
            {
                // Skips duplicates so each type name appears once and GetEntityRuleSetTypeCount
                // counts distinct types.
                if (TypesWithEntityRuleSets.Contains(t.FullName))
                    return;
                TypesWithEntityRuleSets.Add(t.FullName);
            }
            else
            {
                // Removing a name that is not present does nothing.
                TypesWithEntityRuleSets.Remove(t.FullName);
            }
        }

        /// <summary>
        /// Indicates existence (or absence) of EntityRuleSet for Type on the business layer.
        /// Removes or inserts the flag for the type based on param ersExistsForType.
        /// </summary>
        /// <param name="fullTypeName">FullName from Type</param>
        /// <param name="ersExistsForType"></param>
        public static void SetEntityRuleSetExistenceFlagForType(string fullTypeName, bool ersExistsForType)
        {
            // Null is ignored; an empty string is stored like any other name.
            if (fullTypeName == null)
                return;
            if (ersExistsForType)
            {
                if (TypesWithEntityRuleSets.Contains(fullTypeName))
                    return;
                TypesWithEntityRuleSets.Add(fullTypeName);
            }
            else
            {
                TypesWithEntityRuleSets.Remove(fullTypeName);
            }
        }

        /// <summary>
        /// Determine if an EntityRuleSet exists that can be applied to the specified Type
        /// </summary>
        /// <param name="t"></param>
        /// <returns>bool</returns>
        public static bool EntityRuleSetExistsForType(Type t)
        {
            if (t == null)
                return false;
            return EntityRuleSetExistsForType(t.FullName);
        }

        /// <summary>
        /// Determine if an EntityRuleSet exists that can be applied to the specified Type
        /// </summary>
        /// <param name="fullTypeName"></param>
        /// <returns>bool</returns>
        public static bool EntityRuleSetExistsForType(string fullTypeName)
        {
            if (fullTypeName == null)
                return false;
            return TypesWithEntityRuleSets.Contains(fullTypeName);
        }

        /// <summary>
        /// Returns no. of unique types existing in rule set lookup table
        /// </summary>
        /// <returns>int</returns>
        public static int GetEntityRuleSetTypeCount()
        {
            return TypesWithEntityRuleSets.Count;
        }

        /// <summary>
        /// Flags every entity type named in the specified rule sets as having a rule set.
        /// A null or empty array removes all flags.
        /// </summary>
        /// <param name="ers"></param>
        public static void FlagEntityRuleSetExistenceForAllObjects(EntityRuleSet[] ers)
        {
            // Empty array - remove all flags
            if (ers == null || ers.Length == 0)
            {
                TypesWithEntityRuleSets.Clear();
                return;
            }

            // Distinct drops repeated names within this array. Existing flags are kept, so this
            // call only adds types unless the array is empty.
            var types = ers.Select(curSet => curSet.EntityTypeName).Distinct().ToArray();

            // Valid array - flag all types in array
            // Ex. "Types flagged for EntityRuleSet existense now includes Sensor, Device, DeviceType."
            var sb = new StringBuilder();
            sb.Append("Types flagged for EntityRuleSet existense now includes ");
            for (int i = 0; i < types.Length; i++)
            {
                SetEntityRuleSetExistenceFlagForType(types[i], true);

                // The last of two or more names gets " and ", the others ", ". For A, B, C the log
                // reads "A, B and C."; a single name gets no separator. i never equals
                // types.Length inside the loop, so the else branch applies to every middle item.
                if (i == (types.Length - 1) && i > 0)
                    sb.Append(" and ");
                else if (i != types.Length && i > 0)
                    sb.Append(", ");

                sb.Append(types[i]);
            }
            sb.Append(".");
            LogHelper.Logger.LogInfo("BusinessAccess - System States", sb.ToString());
        }
        #endregion
    }
}
