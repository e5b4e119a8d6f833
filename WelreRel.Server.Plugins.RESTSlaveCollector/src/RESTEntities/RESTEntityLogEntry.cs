/*
 * Carries one log line about an entity as a sealed data contract, where three properties travel
 * under shorter wire names.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTEntityLogEntry", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTEntityLogEntry
    {
        [DataMember] public int ID { get; set; }

        [DataMember] public String Abbreviation { get; set; }

        [DataMember] public int EntityID { get; set; }

        [DataMember] public String EntityType { get; set; }

        [DataMember] public DateTime Date { get; set; }

        [DataMember] public String Operation { get; set; }

        /// <summary>
        /// Name sets both the element name and the sort key, so members are written as
        /// Abbreviation, Date, EntityID, EntityType, ID, Info, Operation, RelatedID, RelatedValues.
        /// </summary>
        [DataMember(Name = "RelatedID")]
        public String OperationRelatedID { get; set; }

        [DataMember(Name = "RelatedValues")]
        public String OperationRelatedValues { get; set; }

        [DataMember(Name = "Info")]
        public String AdditionalInfo { get; set; }
    }
}
