/*
 * Reports a scenario's identity and its Active and Enabled flags as a sealed data contract
 * serialized alphabetically by property name; flags absent from incoming data read as false.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTScenario", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTScenario
    {
        [DataMember] public int ID { get; set; }

        [DataMember] public String Abbreviation { get; set; }

        [DataMember] public String Name { get; set; }

        [DataMember] public Boolean Active { get; set; }

        [DataMember] public Boolean Enabled { get; set; }
    }
}
