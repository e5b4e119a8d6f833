using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a schedule.
    /// </summary>
    [DataContract(Name = "Schedule", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class Schedule : IdentifiableEntity<int>
    {
        /// <summary>
        /// The list of ScheduleEntries belonging to this schedule.
        /// </summary>
        private List<ScheduleEntry> _entries = new List<ScheduleEntry>();
        /// <summary>
        /// The name of the schedule.
        /// </summary>
        private string _name;
        /// <summary>
        /// Whether or not the schedule is enabled.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// The device owning this schedule.
        /// </summary>
        private Device _ownerDevice;
        /// <summary>
        /// The <see cref="EntityRuleSet"/> for this instance. Do not set when you are using as a <see cref="ScenarioAction"/> since the scenario will overwrite it.
        /// </summary>
        private EntityRuleSet _ruleSet;
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember(IsRequired = false, Name = "Name", Order = 2)]
        public string Name { get { return _name; } set { _name = value; } }
        /// <summary>
        /// Gets or sets the enabled.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Enabled", Order = 3)]
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        /// <summary>
        /// Gets or sets the entries.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Entries", Order = 4)]
        public List<ScheduleEntry> Entries
        {
            get
            {
                // Never returns null, even after deserialization skips the field initializer.
                if (_entries == null)
                    _entries = new List<ScheduleEntry>();
                return _entries;
            }
            set
            {
                // Assigning null stores an empty list, so readers never have to test for null.
                if (value != null)
                    _entries = value;
                else
                    _entries = new List<ScheduleEntry>();
            }
        }
        /// <summary>
        /// Gets or sets the owner device.
        /// </summary>
        [DataMember(IsRequired = false, Name = "OwnerDevice", Order = 5)]
        public Device OwnerDevice
        {
            get { return _ownerDevice; }
            set { _ownerDevice = value; }
        }
        /// <summary>
        /// Gets or sets the <see cref="EntityRuleSet"/> for this instance. Do not set when you are using as a <see cref="ScenarioAction"/> since the scenario will overwrite it.
        /// </summary>
        [DataMember(IsRequired = false, Name = "RuleSet", Order = 6)]
        public EntityRuleSet RuleSet { get { return _ruleSet; } set { _ruleSet = value; } }
        /// <summary>
        /// Convenience propoerty that retreives the collection of rules from the <see cref="EntityRuleSet"/> in this instance.
        /// </summary>
        public List<EntityRule> Rules
        {
            get
            {
                // The getter returns null with no rule set; only the setter creates one.
                if (this.RuleSet == null)
                    return null;
                return this.RuleSet.Rules;
            }
            set 
            {
                // A new rule set combines rules with And and is not lightweight.
                if (this.RuleSet == null)
                    this.RuleSet = new EntityRuleSet()
                    {
                        IsLightweight = false,
                        Operation = LogicalOperation.And
                    };
                // Null becomes an empty list, so once set the rule list is never null.
                if (value == null)
                    this.RuleSet.Rules = new List<EntityRule>();
                else
                    this.RuleSet.Rules = value;
            }
        }
        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public Schedule()
        {
        }
    }
}
