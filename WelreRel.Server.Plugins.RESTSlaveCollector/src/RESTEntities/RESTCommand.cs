/*
 * Defines the command record the REST collector exchanges, as a data contract of eight string
 * fields that the data contract serializer writes in the fixed Order 0 through 7 rather than
 * alphabetically.
 */
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTCommand", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public class RESTCommand
    {
        /// <summary>
        /// With IsRequired false, incoming data may omit any field, which then stays null; changing
        /// an Order value moves that element on the wire.
        /// </summary>
        [DataMember(IsRequired = false, Order = 0)]
        public string ID { get; set; }

        [DataMember(IsRequired = false, Order = 1)]
        public string Status { get; set; }

        [DataMember(IsRequired = false, Order = 2)]
        public string Target { get; set; }

        [DataMember(IsRequired = false, Order = 3)]
        public string Operation { get; set; }

        [DataMember(IsRequired = false, Order = 4)]
        public string Information { get; set; }

        [DataMember(IsRequired = false, Order = 5)]
        public string Param1 { get; set; }

        [DataMember(IsRequired = false, Order = 6)]
        public string Param2 { get; set; }

        [DataMember(IsRequired = false, Order = 7)]
        public string Param3 { get; set; }
    }
}
