/*
 * Describes a data source as a sealed data contract: identity and schedule fields, then two
 * parallel groups, LastValue* and UsedValue*, each holding a status, extra data, debug info, three
 * timestamps, the value as text and a failure flag. With no Order set, members are serialized
 * alphabetically by property name, so renaming a property changes both its element name and its
 * position.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTDataSource", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTDataSource
    {
        [DataMember] public int ID { get; set; }

        [DataMember] public string Description { get; set; }

        [DataMember] public Boolean Enabled { get; set; }

        [DataMember] public String Name { get; set; }

        [DataMember] public DateTime LastRun { get; set; }

        [DataMember] public DateTime NextRun { get; set; }

        /// <summary>
        /// Members missing from incoming data keep their defaults: TimeSpan.Zero here,
        /// DateTime.MinValue for the dates, false for the flags and null for strings.
        /// </summary>
        [DataMember] public TimeSpan PollScheduleValue { get; set; }

        [DataMember] public String PollScheduleType { get; set; }

        [DataMember] public TimeSpan PollScheduleRate { get; set; }

        [DataMember] public String Status { get; set; }

        [DataMember] public String EngineeringUnit { get; set; }

        [DataMember] public String LastValueStatus { get; set; }

        [DataMember] public String LastValueAdditionalData { get; set; }

        [DataMember] public String LastValueDebugInfo { get; set; }

        [DataMember] public DateTime LastValueExpires { get; set; }

        [DataMember] public DateTime LastValueLocalTimestamp { get; set; }

        [DataMember] public DateTime LastValueTimestamp { get; set; }

        [DataMember] public String LastValue { get; set; }

        [DataMember] public Boolean LastValueIsFailureValue { get; set; }

        [DataMember] public String UsedValueStatus { get; set; }

        [DataMember] public String UsedValueAdditionalData { get; set; }

        [DataMember] public String UsedValueDebugInfo { get; set; }

        [DataMember] public DateTime UsedValueExpires { get; set; }

        [DataMember] public DateTime UsedValueLocalTimestamp { get; set; }

        [DataMember] public DateTime UsedValueTimestamp { get; set; }

        [DataMember] public String UsedValue { get; set; }

        [DataMember] public Boolean UsedValueIsFailureValue { get; set; }
    }
}
