/*
 * Holds one system log line, with its date, severity, category and text, as a sealed data contract
 * in the same contract namespace as the other REST entities.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTSystemLogEntry", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTSystemLogEntry
    {
        [DataMember] public DateTime Date { get; set; }

        [DataMember] public String Severity { get; set; }

        [DataMember] public String Category { get; set; }

        [DataMember] public String Information { get; set; }
    }
}
