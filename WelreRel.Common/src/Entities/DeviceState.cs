/*
 * Holds a named, sortable device state whose parameter list lives in an EntityParameterContainer
 * created on first use with an empty supported-name list. Parameters reads and writes go through
 * InternalParamStore, as does GetSupportedParameters.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using WelreRel.Common.Entities.Abstract;


namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A device state entity holds information about specified device state.
    /// </summary>
    [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "DeviceState")]
    public sealed class DeviceState : IdentifiableEntity<Int32>, IEntityParameterContainerHolder, ISortable
    {
        //Name
        [DataMember(IsRequired = true, Name = "Name", Order = 2)]
        public String Name { get; set; }

        //Parameters
        [DataMember(IsRequired = true, Name = "Parameters", Order = 3)]
        public List<EntityParameter> Parameters
        {
            get
            {
                return this.InternalParamStore.Parameters;
            }
            set
            {
                this.InternalParamStore.Parameters = value;
            }
        }

        // Index
        [DataMember(IsRequired = true, Name = "SortNo", Order = 4)]
        public Int32 Index { get; set; }

        public List<String> GetSupportedParameters()
        {
            return this.InternalParamStore.GetSupportedParameters();
        }

        private EntityParameterContainer _internalParameters = null;

        public EntityParameterContainer InternalParamStore
        {
            get
            {
                // The container is created on first access, including from the Parameters setter,
                // so a value assigned before any read still has a store to go into.
                if (_internalParameters == null) _internalParameters = new EntityParameterContainer(new List<String>());
                return _internalParameters;
            }
        }
    }
}
