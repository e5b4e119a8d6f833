using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelreRel.Common.Entities.Abstract;
using System.Runtime.Serialization;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities
{
	/// <summary>
	/// Defines a rule used to compare device states, and decide wether a scenario
	/// should be activated.
	/// </summary>
	[DataContract(Name = "EntityRule", Namespace = "http://WelreRel.Common/Entities/2010/01")]
	public sealed class EntityRule : IdentifiableEntity<int>, IEntityParameterContainerHolder
	{
        /// <summary>
        /// Constructs a rule string based on the specified rule.
        /// </summary>
        /// <param name="r">The rule to construct string object of.</param>
        /// <returns>A rule string which may be parsed using Parse.</returns>
		public static string GetRuleString(EntityRule r)
		{
			StringBuilder sb = new StringBuilder();

			if(r == null)
				return String.Empty;

			// A fresh GUID tags the start and end elements of each rule. This lets
			// GetRuleStringsAtCurrentLevel find the matching end element even when rules are
			// concatenated.
			Guid id = Guid.NewGuid();

			sb.Append(GetRuleStartElement(id));
			sb.Append("ID");
			sb.Append(RULE__NAMEVALUE_DELIMITER);
			sb.Append(r.ID.ToString());
			sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);

			sb.Append("EntID");
			// Since EntityID may be deliberately null when defining the rule.
			sb.Append(RULE__NAMEVALUE_DELIMITER);
			// A null EntityId is written as "-1", and Parse reads it back as "-1". The null is
			// therefore not preserved across a round trip.
			sb.Append(r.EntityId == null ? "-1" : r.EntityId);
			sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);

			sb.Append("EntTypeN");
			sb.Append(RULE__NAMEVALUE_DELIMITER);
			sb.Append(r.EntityTypeName);
			sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);

			sb.Append("Val");
			sb.Append(RULE__NAMEVALUE_DELIMITER);

			// Values are joined with RULE__VALUE_SPLIT. For example, ["1","2"] is written as
			// "1<|VS|>2". An empty list is written as the null marker, and Parse restores it as an
			// empty list.
			if(r.Values.Count > 0)
			{
				for(int i = 0; i < r.Values.Count; i++)
				{
					sb.Append(r.Values[i]);
					
					if(i != r.Values.Count - 1)
						sb.Append(RULE__VALUE_SPLIT);
				}
			}

			else
				sb.Append(RULE__NULL_VALUE_DEFINITION);

			sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);

			sb.Append("Oper");
			sb.Append(RULE__NAMEVALUE_DELIMITER);
			sb.Append(r.Operator.ToString());

			sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);

			// Hysteresis, MinFulfDur and Params are written only when set. When Parse does not
			// find them, the defaults of a new EntityRule remain.
			if(r.Hysteresis != null && !string.Empty.Equals(r.Hysteresis))
			{
				sb.Append("Hys");
				sb.Append(RULE__NAMEVALUE_DELIMITER);
				sb.Append(r.Hysteresis);
				sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);
			}

			// The duration is written with TimeSpan.ToString, so TimeSpan.Parse in
			// ParseAndSetNameAndValue can read it back. For example, 90 seconds is written as
			// "00:01:30".
			if(r.MinFulfilledDuration.Ticks > 0)
			{
				sb.Append("MinFulfDur");
				sb.Append(RULE__NAMEVALUE_DELIMITER);
				sb.Append(r.MinFulfilledDuration.ToString());
				sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);
			}

			if(r.Parameters != null && r.Parameters.Count > 0)
			{
				sb.Append("Params");
				sb.Append(RULE__NAMEVALUE_DELIMITER);
				sb.Append(ParameterHelper.GetParametersString(r, true));
				sb.Append(RULE__NAMEVALUEPAIR_DELIMITER);
			}

			// The end element must use the same GUID as the start element.
			// GetRuleStringsAtCurrentLevel searches for that exact end element.
			sb.Append(GetRuleEndElement(id));

			return sb.ToString();
		}

        /// <summary>
        /// Gets an EntityRule instance from the <see cref="ruleString"/> passed to this method.
        /// </summary>
        /// <param name="ruleString">A string of a rule based on the rule formatting standards.</param>
        /// <returns>A new EntityRule instance based on the <see cref="ruleString"/>.</returns>
		public static EntityRule Parse(string ruleString)
		{
			// Any string that does not begin with a rule start tag yields null instead of
			// throwing.
			if(ruleString == null || string.Empty.Equals(ruleString) || !ruleString.StartsWith(RULE__START__BEGIN_TAG))
				return null;

			// Remove the reference (i.e. start element) from the string.
			ruleString = ruleString.Remove(0, GetRuleStartElement(Guid.Empty).Length);

			// Remove all nested rule strings from the rule string.
			ruleString = ruleString.Substring(0, ruleString.IndexOf(RULE__END__BEGIN_TAG));

			// Trim down to values.
			EntityRule tmp = new EntityRule();

			// Parse properties.
			string[] namevaluepairs = ruleString.Split(
				new string[] {RULE__NAMEVALUEPAIR_DELIMITER}, 
				StringSplitOptions.RemoveEmptyEntries);
			
			for(int i = 0; i < namevaluepairs.Length; i++)
			{
				// Each pair is applied in order, so a name that appears twice takes its last
				// value.
				ParseAndSetNameAndValue(ref tmp, ref namevaluepairs[i]);
			}

			return tmp;
		}
		
		/// <summary>
		/// Gets a list of the rule strings that are on the same level as the specified rule string.
		/// Non-exclusive.
		/// </summary>
		/// <param name="stringOfRules">The string to get the rules from.</param>
		/// <returns>A <see cref="List"/> containing all rule strings at the first level.</returns>
		public static string[] GetRuleStringsAtCurrentLevel(string stringOfRules)
		{
            List<string> rStr = new List<string>();
			
			// Each pass removes one complete rule from the front of the string. The input must
			// therefore consist only of whole rule strings, each one starting exactly at a start
			// tag.
			while(stringOfRules.Length > 0)
			{
				// Get the embedded guid from the rule element #1.
				Guid g = GetGuidFromFirstRuleElement(stringOfRules);
				
				string end = GetRuleEndElement(g);

				// The slice runs through the end element that carries this rule's own GUID, so
				// nested rules with other GUIDs stay inside it.
				string r = stringOfRules.Substring(0, stringOfRules.IndexOf(end) + end.Length);
				
				stringOfRules = stringOfRules.Remove(0, r.Length);
				rStr.Add(r);
			}
			
			return rStr.ToArray();
		}

		/// <summary>
		/// Sets the Entity ID and Entity Type name from a Id'ed entity.
		/// </summary>
		/// <param name="rule">The rule to apply the values to.</param>
		/// <param name="entity">The entity to assign values from.</param>
		public static void SetEntityData(EntityRule rule, IdentifiableEntity<string> entity)
		{
			rule.SetEntityData(entity);
		}

		/// <summary>
		/// Sets the Entity ID and Entity Type name from a Id'ed entity.
		/// </summary>
		/// <param name="rule">The rule to apply the values to.</param>
		/// <param name="entity">The entity to assign values from.</param>
		public static void SetEntityData(EntityRule rule, IdentifiableEntity<int> entity)
		{
			rule.SetEntityData(entity);
		}
		
		/// <summary>
		/// Sets the related entity ID and <see cref="EntityTypeName"/> property value.
		/// </summary>
		/// <param name="entity">The entity to set entity data from.</param>
		public void SetEntityData(IdentifiableEntity<int> entity)
		{
            // A null entity leaves the rule unchanged.
            if (entity == null) return;

			this.EntityId = entity.ID.ToString();
			// The full type name is stored so the referenced entity's type can be identified
			// later.
			this.EntityTypeName = entity.GetType().FullName;
		}

		/// <summary>
		/// Sets the related entity ID and <see cref="EntityTypeName"/> property value.
		/// </summary>
		/// <param name="entity">The entity to set entity data from.</param>
		public void SetEntityData(IdentifiableEntity<string> entity)
		{
            if (entity == null) return;

			this.EntityId = entity.ID;
			this.EntityTypeName = entity.GetType().FullName;
		}

		private static string GetRuleStartElement(Guid id) { return RULE__START__BEGIN_TAG + id.ToString() + "'>"; }
		private static string GetRuleEndElement(Guid id) { return RULE__END__BEGIN_TAG + id.ToString() + "'>"; }
		
		private static void ParseAndSetNameAndValue(ref EntityRule rule, ref string nameAndValueString)
		{
			// Splitting uses StringSplitOptions.None, so an empty value still gives two parts. A
			// pair without exactly one delimiter is treated as a null value.
			string[] nameValueArray = nameAndValueString.Split(new string[] {RULE__NAMEVALUE_DELIMITER},
			                                                   StringSplitOptions.None);

			if(nameValueArray.Length > 0)
			{
				string value = String.Empty;
				
				if((nameValueArray.Length == 2 && nameValueArray[1].Equals(RULE__NULL_VALUE_DEFINITION)) || 
				   nameValueArray.Length != 2)
				{
					value = RULE__NULL_VALUE_DEFINITION;
				}
				
				else
					value = nameValueArray[1];
				
				// Names are matched case-insensitively through ToUpper. Unknown names are ignored
				// silently.
				switch(nameValueArray[0].ToUpper())
				{
					case "ID":
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.ID = -1;
						
						else
							rule.ID = int.Parse(value);

						break;
					
					case "VAL":
						// Unless specified, rule values should be empty, not null.
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.Values = new List<string>();
						
						else
						{
							rule.Values = value.Split(
								new string[] {RULE__VALUE_SPLIT}, StringSplitOptions.RemoveEmptyEntries).ToList();
						}
						
						break;
					
					case "HYS":
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.Hysteresis = null;
						
						else
							rule.Hysteresis = value;

						break;
					
					case "OPER":
						// Unless specified, default to Equal.
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.Operator = EntityRuleOperator.Equal;
						
						else
							rule.Operator = (EntityRuleOperator) Enum.Parse(
								typeof(EntityRuleOperator), 
								value);
						
						break;
					
					case "PARAMS":
						// Unless specified, default to an empty list.
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.Parameters = new List<EntityParameter>();
						
						else
						{
							// Get parameters.
							rule.Parameters = ParameterHelper.Parse(value, rule, typeof(EntityParameter), true);
						}
						
						break;
					
					case "ENTID":
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.EntityId = "-1";
						
						else
							rule.EntityId = value;

						break;
					
					case "ENTTYPEN":
						if(value.Equals(RULE__NULL_VALUE_DEFINITION))
							rule.EntityTypeName = null;
						
						else
							rule.EntityTypeName = value;

						break;
					
					case "MINFULFDUR":
						// The null marker is not empty, so it reaches TimeSpan.Parse.
						// GetRuleString never writes it for this field.
						if(!string.IsNullOrEmpty(value))
							rule.MinFulfilledDuration = TimeSpan.Parse(value);
						
						else
							rule.MinFulfilledDuration = new TimeSpan();

						break;
				}
			}
		}

		// Warning: this uses stupid algorithms, but we can't descend on the rule level and then back.
		// This format has to be used.
		private static Guid GetGuidFromFirstRuleElement(string s)
		{
			// The start element has a fixed length. The GUID text sits just after "<RStart id='",
			// and a malformed GUID throws from the Guid constructor.
			string startElement = s.Substring(0, GetRuleStartElement(Guid.Empty).Length);
			string guid = startElement.Substring(
				RULE__START__BEGIN_TAG.Length,
				Guid.Empty.ToString().Length);
			
			return new Guid(guid);
		}

		/// <summary>
		/// Gets the supported entity parameters for this entity.
		/// </summary>
		/// <returns>A <see cref="List{T}"/> containing the names of the <see cref="EntityParameter"/> supported by this entity.</returns>
		public List<string> GetSupportedParameters()
		{
			return InternalParamStore.GetSupportedParameters();
		}
		
		/// <summary>
		/// Gets the supported parameters for this entity.
		/// </summary>
		private static readonly string[] _supportedParameters = new string[] {};
		private EntityParameterContainer _internalParameters;

		internal const string RULE__START__BEGIN_TAG = "<RStart id='";
		internal const string RULE__START__END_TAG = "'>";
		internal const string RULE__END__BEGIN_TAG = "<REnd id='";
		internal const string RULE__END__END_TAG = "'>";
		internal const string RULE__VALUE_SPLIT = "<|VS|>";
		internal const string RULE__NAMEVALUEPAIR_DELIMITER = "<|RNVP::RNVP|>";
		internal const string RULE__NAMEVALUE_DELIMITER = "|RNV::RNV|";
		internal const string RULE__NULL_VALUE_DEFINITION = "<NULL>";
		
		/// <summary>
		/// Provides a string representation of this instance.
		/// </summary>
		/// <returns>A string describing this instance.</returns>
		public override string ToString()
		{
			StringBuilder n = new StringBuilder(20);
			
			n.Append("EntityID: ");
			n.Append(this.EntityId == null? "N/A" : this.EntityId);
			n.Append("|");
			n.Append("MinFulfilledDur: ");
			// A zero duration is shown as "0" instead of "00:00:00".
			n.Append((this.MinFulfilledDuration.Ticks == 0 ? "0" : this.MinFulfilledDuration.ToString()));
			n.Append("|");
			n.Append("EntityTypeName: ");
			n.Append(this.EntityTypeName == null ? "N/A" : this.EntityTypeName);

			if(!string.IsNullOrEmpty(this.Hysteresis))
			{
				n.Append("|");
				n.Append("Hysteresis: ");
				n.Append(this.Hysteresis);
			}

			n.Append("|");
			n.Append("Operator: ");
			n.Append(this.Operator);

			if(this.Values.Count > 0)
			{
				n.Append("|");
				n.Append("Values: ");
				
				// Each value is followed by a comma, and the last comma is then cut off. For
				// example, ["a","b"] gives "a,b,", which is trimmed to "a,b".
				string allValues = string.Concat(this.Values.Select(v => v + ",").ToArray());

				if(allValues.Length > 0)
					allValues = allValues.Substring(0, allValues.Length - 1);

				n.Append("{");
				n.Append(allValues);
				n.Append("}");
			}

			return n.ToString();
		}

		/// <summary>
		/// Gets the internal <see cref="EntityParameterContainer"/>, which contains
		/// the backend for the parameter handling.
		/// </summary>
		public EntityParameterContainer InternalParamStore
		{
			get
			{
				// The container is created lazily, so Parameters is usable even on instances whose
				// constructor did not run.
				if(_internalParameters == null)
					_internalParameters = new EntityParameterContainer(_supportedParameters.ToList<string>());
				
				return _internalParameters;
			}
		}
		
		#region Properties

        /// <summary>
        /// Gets or sets the ID of the entity referenced in this rule.
        /// </summary>
		[DataMember(Name = "EntityId", IsRequired = false, Order = 2)]
		public string EntityId { get; set; }
		
        /// <summary>
        /// Gets or sets the fully qualified entity type name of the reference entity.
        /// </summary>
		[DataMember(Name = "EntityTypeName", IsRequired = false, Order = 3)]
		public string EntityTypeName { get; set; }
		
        /// <summary>
        /// Gets or sets a list of the values to be compared.
        /// </summary>
		[DataMember(Name = "Values", IsRequired = true, Order = 4)]
		public List<string> Values { get; set; }

        /// <summary>
        /// Gets or sets the allowable threshold for the hysteresis.
        /// </summary>
		[DataMember(Name = "Hysteresis", IsRequired = true, Order = 5)]
		public string Hysteresis { get; set; }
		
        /// <summary>
        /// Gets or sets the compare operator.
        /// </summary>
		[DataMember(Name = "Operator", IsRequired = true, Order = 6)]
		public EntityRuleOperator Operator { get; set; }
		
        /// <summary>
        /// Gets or sets the parameters specified in this rule.
        /// </summary>
		[DataMember(Name = "Parameters", IsRequired = true, Order = 7)]
		public List<EntityParameter> Parameters { get { return InternalParamStore.Parameters; }
			set { InternalParamStore.Parameters = value; } }

        /// <summary>
        /// Gets or sets the minimum time the rule must be fulfilled consecutively to activate a scenario.
        /// </summary>
		[DataMember(Name = "MinFulfilledDur", IsRequired = true, Order = 8)]
		public TimeSpan MinFulfilledDuration { get; set; }
		#endregion
	}
}
