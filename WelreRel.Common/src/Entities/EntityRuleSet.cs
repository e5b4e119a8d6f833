using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;
using WelreRel.Common;

namespace WelreRel.Common.Entities
{
	/// <summary>
	/// A custom entity that is used in scenario trigger definitions. This
	/// object should allow us to define an entity not only with multiple
	/// definitions, but also with logic that defines if the entity is true
	/// or false. This should allow for querying and definition of trigger entities.
	/// </summary>
	[DataContract(Name = "EntityRuleSet", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class EntityRuleSet : IdentifiableEntity<Int32>
	{

		#region string entity constants

		internal const String RULE_SET__START__BEGIN_TAG = "<RSStart id='";
		internal const String RULE_SET__START__END_TAG = "'>";
		
		internal const String RULE_SET__END__BEGIN_TAG = "<RSEnd id='";
		internal const String RULE_SET__END__END_TAG = "'>";

		/// <summary>
		/// Delimiters are multi-character tokens so that ordinary names and values are unlikely to
		/// split by accident; a value that contains one would still break parsing.
		/// </summary>
		internal const String RULE_SET__NAMEVALUEPAIR_DELIMITER = "<|RSNVP::RSNVP|>";
		internal const String RULE_SET__NAMEVALUE_DELIMITER = "|RSNV::RSNV|";
		internal const String RULE_SET__NULL_VALUE_DEFINITION = "<NULL>";
		#endregion

		#region constructors

		public EntityRuleSet()
			: base()
		{

		}

		public EntityRuleSet(IdentifiableEntity<Int32> owner)
		{
			if(owner != null)
			{
				this.EntityId = owner.ID;
				this.EntityTypeName = owner.GetType().FullName;
			}
		}

		#endregion

		#region fields

		private Int32? _entityId;
		private String _entityTypeName;
		private LogicalOperation _op;
		private EntityFallbackMode _fallback;

		private List<EntityRule> _rules;
		private List<EntityRuleSet> _ruleSets;

		#endregion

		#region properties

		[DataMember(IsRequired = false, Name = "EntityId", Order = 2)]
		public Int32? EntityId
		{
			get { return _entityId; }
			set { _entityId = value; }
		}

		[DataMember(IsRequired = false, Name = "EntityTypeName", Order = 3)]
		public String EntityTypeName
		{
			get { return _entityTypeName; }
			set { _entityTypeName = value; }
		}

		[DataMember(IsRequired = true, Name = "Operation", Order = 4)]
		public LogicalOperation Operation
		{
			get { return _op; }
			set { _op = value; }
		}

		[DataMember(IsRequired = true, Name = "Fallback", Order = 5)]
		public EntityFallbackMode Fallback
		{
			get { return _fallback; }
			set { _fallback = value; }
		}

		[DataMember(IsRequired = true, Name = "Rules", Order = 6)]
		public List<EntityRule> Rules
		{
			get { return _rules; }
			set { _rules = value; }
		}

		[DataMember(IsRequired = true, Name = "RuleSets", Order = 7)]
		public List<EntityRuleSet> RuleSets
		{
			get { return _ruleSets; }
			set { _ruleSets = value; }
		}

		#endregion

		#region rule set string serialization

		#region public

		/// <summary>
		/// Generate rule set string from a propertly formatted rule set instance. <br/><br/>
		/// <code>
		/// RS: =>{<RSStart id='...'>RULE__GROUPS<RSEnd id='...'>} <br/>
		/// RULE_GROUPS: =>{RULES|RULESETS} <br/>
		/// RULE: =>{<REGrpStart id='...'>VALUES<REGrpEnd id='...'>} <br/>
		/// VALUES: =>{NAME=VALUE<|VALEND::VALEND|>} <br/>
		/// </code>
		/// </summary>
		/// <param name="rs"></param>
		/// <returns>formatted rule set string</returns>
		public static String GetRuleSetString(EntityRuleSet rs)
		{
			StringBuilder sb = new StringBuilder();
			if(rs == null)
				return String.Empty;
			

			// Each rule set gets a fresh Guid in its start and end tags, so the parser can find
			// the matching end tag of a nested set by id instead of counting nesting depth.
			Guid ruleSetId = Guid.NewGuid();
			sb.Append(GetRuleSetStartElement(ruleSetId));

			// ID and Operation are only written when there are children, so an empty rule set
			// round-trips with ID -1 on the wire missing and Operation at its default.
			if((rs.Rules != null && rs.Rules.Count > 0) || (rs.RuleSets != null && rs.RuleSets.Count > 0))
			{
				sb.Append("ID"); sb.Append(RULE_SET__NAMEVALUE_DELIMITER);
				sb.Append(rs.ID.ToString()); sb.Append(RULE_SET__NAMEVALUEPAIR_DELIMITER);

				sb.Append("Operation"); sb.Append(RULE_SET__NAMEVALUE_DELIMITER);
				sb.Append(rs.Operation.ToString()); sb.Append(RULE_SET__NAMEVALUEPAIR_DELIMITER);
			}
			
			if(rs.Rules != null)
			{
				for(int i = 0; i < rs.Rules.Count; i++)
				{
					String r = EntityRule.GetRuleString(rs.Rules[i]);
					if(r != null && !String.Empty.Equals(r))
						sb.Append(r);
				}
			}

			if(rs.RuleSets != null)
			{
				for(int i = 0; i < rs.RuleSets.Count; i++)
				{
					String r = GetRuleSetString(rs.RuleSets[i]);
					if(r != null && !String.Empty.Equals(r))
						sb.Append(r);
				}
			}

			sb.Append(GetRuleSetEndElement(ruleSetId));

			return sb.ToString();
		}

		/// <summary>
		/// Parse rule set string and create the rule set instance. This method
		/// will work recursively to create all of the object definitions in the 
		/// string.
		/// </summary>
		/// <param name="ruleSetString">String representing rule set.</param>
		/// <returns>EntityRuleSet instance.</returns>
		public static EntityRuleSet Parse(String ruleSetString)
		{
			if(ruleSetString == null || String.Empty.Equals(ruleSetString) || !ruleSetString.StartsWith(RULE_SET__START__BEGIN_TAG))
				return null;

			// Remove root rule set element to expose just this level's elements
			ruleSetString = ruleSetString.Remove(0, GetRuleSetStartElement(Guid.Empty).Length);
			ruleSetString = ruleSetString.Substring(0, ruleSetString.Length - GetRuleSetEndElement(Guid.Empty).Length);

			// Now we have stripped off the current rule set start tag and end rule tag
			// time to begin parsing the guts, but first we need to find out if the guts 
			// include just rules, or could possibly include rule sets themselves.

			// Is there a rule start tag in the string?
			int indexOfRuleStartTag = ruleSetString.IndexOf("<RStart id='");
			// Is there a rule set start tag in the string?
			int indexOfRuleSetStartTag = ruleSetString.IndexOf(RULE_SET__START__BEGIN_TAG);

			// A missing tag is pushed to Int32.MaxValue so the smaller index picks whichever kind
			// is present; if both are missing the minimum stays -1.
			if(indexOfRuleStartTag != -1 && indexOfRuleSetStartTag == -1)
				indexOfRuleSetStartTag = Int32.MaxValue;
			else if(indexOfRuleStartTag == -1 && indexOfRuleSetStartTag != -1)
				indexOfRuleStartTag = Int32.MaxValue;

			int indexOfFirstType = (indexOfRuleSetStartTag < indexOfRuleStartTag) ? indexOfRuleSetStartTag : indexOfRuleStartTag;

			bool haveRuleSets = false;
			bool haveRules = false;

			String nameAndValueString;
			if(indexOfFirstType == -1)
			{
				// If neither rules nor rule sets then the ruleSetString should be name and value strings
				nameAndValueString = ruleSetString;
			}
			else
			{
				nameAndValueString = ruleSetString.Substring(0, indexOfFirstType);
				// Rules are written before rule sets, so rules belong to this level only when they
				// come first; any rule set start tag marks the nested rule sets that follow.
				haveRules = indexOfRuleStartTag < indexOfRuleSetStartTag;
				haveRuleSets = indexOfRuleSetStartTag != Int32.MaxValue;
			}

			// Remove the name and value string, leaving only the rules, rulesets
			ruleSetString = ruleSetString.Substring(nameAndValueString.Length);

			EntityRuleSet erset = new EntityRuleSet();

			// Get name and value string: parse and set values in rule set object
			String[] nameValues = nameAndValueString.Split(new String[] { RULE_SET__NAMEVALUEPAIR_DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
			// Each pair runs through ParseAndSetNameAndValue in order, so a repeated name keeps
			// the last value.
			for(int i = 0; i < nameValues.Length; i++)
			{
				ParseAndSetNameAndValue(ref erset, ref nameValues[i]);
			}

			// If there are rules or rulesets in the rule set string
			if(ruleSetString.Length > 0)
			{
				// The nested rule sets follow the rules of this level.
				int indexOfNestedRuleSets = ruleSetString.IndexOf(RULE_SET__START__BEGIN_TAG);
				// If these are rules parse the rules
				if(haveRules)
				{
					String ruleString = haveRuleSets ? ruleSetString.Substring(0, indexOfNestedRuleSets) : ruleSetString;
					String[] ruleStrings = EntityRule.GetRuleStringsAtCurrentLevel(ruleString);
					List<EntityRule> rules = new List<EntityRule>();
					for(int i = 0; i < ruleStrings.Length; i++)
					{
						rules.Add(EntityRule.Parse(ruleStrings[i]));
					}
					erset.Rules = rules;
				}
				// if these are rulesets parse the rule sets
				if(haveRuleSets)
				{
					String[] ruleSetStrings = GetRuleSetStringsAtCurrentLevel(ruleSetString.Substring(indexOfNestedRuleSets));
					List<EntityRuleSet> ruleSets = new List<EntityRuleSet>();
					for(int i = 0; i < ruleSetStrings.Length; i++)
					{
						// Recursion ends when a nested string holds no rule or rule-set start tag.
						ruleSets.Add(EntityRuleSet.Parse(ruleSetStrings[i]));
					}
					erset.RuleSets = ruleSets;
				}
			}

			return erset;
		}

		#endregion

		#region private

		/// <summary>
		/// Parse the string of rule sets at the current level. Although parse
		/// function will automatically parse child rule sets recursively,
		/// sometimes it is necessary to parse at the current level. This 
		/// method handles that scenario.
		/// </summary>
		/// <param name="stringOfRuleSets">string containing possibly > 0 rule sets</param>
		/// <returns>array of separate rule set strings</returns>
		private static String[] GetRuleSetStringsAtCurrentLevel(String stringOfRuleSets)
		{
			List<String> ruleSets = new List<String>();
			String rs;

			while(stringOfRuleSets.Length > 0)
			{
				String eTag;

				Guid id = GetGuidFromFirstRuleSetElement(stringOfRuleSets);
				eTag = GetRuleSetEndElement(id);

				// Cuts at the first end tag carrying this id; because each id is unique, nested
				// sets in between with other ids are skipped.
				rs = stringOfRuleSets.Substring(0, stringOfRuleSets.IndexOf(eTag) + eTag.Length);
				stringOfRuleSets = stringOfRuleSets.Remove(0, rs.Length);
				ruleSets.Add(rs);
			}

			return ruleSets.ToArray();
		}

		/// <summary>
		/// Strip off the ID of this rule set by looking at the rule set start
		/// element and converting the ID guid embedded in that element into the
		/// appropriate guid structure.
		/// </summary>
		/// <param name="s">string to parse</param>
		/// <returns>guid found in this element</returns>
		private static Guid GetGuidFromFirstRuleSetElement(String s)
		{
			String startElement = s.Substring(0, GetRuleSetStartElement(Guid.Empty).Length);
			// Reads the 36 characters after "<RSStart id='", for example a tag of 50 characters
			// gives the Guid text between positions 13 and 49.
			return new Guid(startElement.Substring(RULE_SET__START__BEGIN_TAG.Length, Guid.Empty.ToString().Length));
		}

		private static String GetRuleSetStartElement(Guid id)
		{
			return RULE_SET__START__BEGIN_TAG + id.ToString() + RULE_SET__START__END_TAG;
		}

		private static String GetRuleSetEndElement(Guid id)
		{
			return RULE_SET__END__BEGIN_TAG + id.ToString() + RULE_SET__END__END_TAG;
		}

		/// <summary>
		/// Given a rule set object and a name and value string, parse the name and
		/// value then set the corresponding value in the rule set object.
		/// </summary>
		/// <param name="ruleSet"></param>
		/// <param name="nameAndValueString"></param>
		private static void ParseAndSetNameAndValue(ref EntityRuleSet ruleSet, ref String nameAndValueString)
		{
			String[] nameValueArray = nameAndValueString.Split(new String[] { RULE_SET__NAMEVALUE_DELIMITER }, StringSplitOptions.None);

			if(nameValueArray.Length > 0)
			{
				String value;
				if(nameValueArray.Length == 2)
				{
					// The null marker and a missing value after the delimiter are treated alike,
					// and both map to the defaults below.
					if(nameValueArray[1].Equals(RULE_SET__NULL_VALUE_DEFINITION))
						value = RULE_SET__NULL_VALUE_DEFINITION;
					else
						value = nameValueArray[1];
				}
				else
					value = RULE_SET__NULL_VALUE_DEFINITION;

				switch(nameValueArray[0].ToUpper())
				{
					// Unknown names are ignored so extra pairs do not stop parsing.
					default:
						break;

					case "ID":
						if(value.Equals(RULE_SET__NULL_VALUE_DEFINITION))
							ruleSet.ID = -1;
						else
							ruleSet.ID = Int32.Parse(value);
						break;

					case "OPERATION":
						if(value.Equals(RULE_SET__NULL_VALUE_DEFINITION))
							ruleSet.Operation = LogicalOperation.And;
						else
							ruleSet.Operation = (LogicalOperation)Enum.Parse(typeof(LogicalOperation), value);
						break;
				}
			}
		}

		#endregion
		#endregion

	}

}
