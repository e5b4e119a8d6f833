/*
 * Flattens a device, with its type and group, into one sealed data contract, so a client gets
 * fields such as TypeName, TypeID, GroupID and GroupName directly rather than as nested objects.
 * Members have no Order, so they are serialized alphabetically by property name.
 */
using System;
using System.Runtime.Serialization;

namespace WelreRel.Server.Plugins.RESTSlaveCollector.RESTEntities
{
    [DataContract(Name = "RESTDevice", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]
    public sealed class RESTDevice
    {
        [DataMember] public int ID { get; set; }

        [DataMember] public Boolean AutoSynchronizeAllowed { get; set; }

        /// <summary>
        /// The Current* and ManualTarget* pairs each carry a dim level and a state ID; as
        /// non-nullable ints they read 0 when absent from incoming data, which looks the same as a
        /// 0 that was sent.
        /// </summary>
        [DataMember] public int CurrentDimLevel { get; set; }

        [DataMember] public int CurrentStateID { get; set; }

        [DataMember] public string Description { get; set; }

        [DataMember] public string DeviceCode { get; set; }

        [DataMember] public Boolean DisabledByServer { get; set; }

        [DataMember] public Boolean Enabled { get; set; }

        [DataMember] public Boolean InSemiAutoMode { get; set; }

        [DataMember] public int ManualTargetDimLevel { get; set; }

        [DataMember] public int ManualTargetStateID { get; set; }

        [DataMember] public int ModeID { get; set; }

        [DataMember] public string ModeType { get; set; }

        [DataMember] public string Name { get; set; }

        [DataMember] public string NativeID { get; set; }

        [DataMember] public string TypeName { get; set; }

        [DataMember] public string TypeProtocol { get; set; }

        [DataMember] public string TypeModel { get; set; }

        [DataMember] public int TypeID { get; set; }

        [DataMember] public string TypeCategory { get; set; }

        [DataMember] public Boolean SupportsAbsoluteDimLvl { get; set; }

        [DataMember] public int GroupID { get; set; }

        [DataMember] public string GroupName { get; set; }
    }

}
