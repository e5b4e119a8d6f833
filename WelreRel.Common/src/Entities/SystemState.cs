/*
 * Carries one named state variable as a data contract: a name, a type name string, an untyped
 * value and two flags, serialized in member order 2 to 6.
 */
using System;
using WelreRel.Common.Entities.Abstract;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a state variable.
    /// </summary>
    [DataContract
       (Name = "SystemState",
        Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed class SystemState : IdentifiableEntity<Int32>
    {
        /// <summary>
        /// A null backing value, whether never set or set to null, reads back as "System.String",
        /// so DataType never returns null.
        /// </summary>
        private String _dataType = null;

        [DataMember
            (IsRequired = true,
             Name = "Name",
             Order = 2)]
        public String Name
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = false,
             Name = "DataType",
             Order = 3)]
        public String DataType
        {
            get
            {
                return this._dataType == null ? "System.String" : this._dataType;
            }
            set
            {
                this._dataType = value;
            }
        }

        [DataMember
            (IsRequired = false,
             Name = "Value",
             Order = 4)]
        public Object Value
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = true,
             Name = "CanBeDeleted",
             Order = 5)]
        public Boolean CanBeDeleted
        {
            get;
            set;
        }

        [DataMember
            (IsRequired = true,
             Name = "ReadOnly",
             Order = 6)]
        public Boolean ReadOnly
        {
            get;
            set;
        }
    }
}
