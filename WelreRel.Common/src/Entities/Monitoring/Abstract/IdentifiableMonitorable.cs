/*
 * Base for monitorable records that carry a generic ID, a source, a timestamp and a parameter list
 * held in a lazily created EntityParameterContainer. The Parameters property,
 * GetSupportedParameters and the overridable InternalParamStore all work on that one container.
 * ToString writes "[ID:…,Src:…,Timestamp:…]" and shows "N/A" for a null source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using BitFactory.Logging;

namespace WelreRel.Common.Entities.Monitoring.Abstract
{
    /// <summary>
    /// The KnownType entry lets the serializer handle the EntityParameter items in Parameters.
    /// </summary>
    [DataContract]
    [KnownType(typeof(EntityParameter))]
    public abstract class IdentifiableMonitorable<Key> : IMonitorable
    {
        #region "Properties"
        [DataMember(Name = "Id", IsRequired = true)]
        public Key ID { get; set; }

        [DataMember(Name = "Src", IsRequired = true)]
        public string Source { get; set; }

        [DataMember(Name = "Timestamp", IsRequired = true)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Both get and set go through InternalParamStore, so a subclass override of that property
        /// changes where parameters are kept.
        /// </summary>
        [DataMember(Name = "Parameters", IsRequired = true)]
        public List<EntityParameter> Parameters { get { return InternalParamStore.Parameters; } set { InternalParamStore.Parameters = value; } }
        #endregion

        #region "Methods"
        /// <summary>
        /// Returns a simple string representation summarizing this instance's content.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(50);
            sb.Append("[ID:");
            sb.Append(ID);
            sb.Append(",Src:");
            sb.Append(Source == null ? "N/A" : Source);
            sb.Append(",Timestamp:");
            sb.Append(Timestamp);
            // The closing bracket is always the last character, which lets NativeDeviceEvent strip
            // it and append its own fields.
            sb.Append("]");
            return sb.ToString();
        }

        public List<String> GetSupportedParameters()
        {
            return InternalParamStore.GetSupportedParameters();
        }
        #endregion

        #region "Object members"
        private EntityParameterContainer _internalParameters = null;

        public virtual EntityParameterContainer InternalParamStore
        {
            get
            {
                // Created on first access without a supported-name list, which also covers
                // instances produced by deserialization.
                if (_internalParameters == null)
                    _internalParameters = new EntityParameterContainer();
                return _internalParameters;
            }
        }
        #endregion
    }
}
