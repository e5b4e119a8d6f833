/*
 * Data-contract record for a device type whose parameter list lives in a lazily created
 * EntityParameterContainer; the Parameters property and GetSupportedParameters both work on that
 * one container. Unsupported returns a fresh placeholder with ID -1 on each read. ShallowClone
 * copies every field, detaches the clone from the source's container and rebuilds the clone's
 * parameters through ParameterHelper. A failure in either step is wrapped in an exception that
 * names the source ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    [DataContract(Name = "DeviceType", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class DeviceType : 
        IdentifiableEntity<Int32>, 
        IEntityParameterContainerHolder,
        ICloneable
    {
        #region "Properties"
        [DataMember(Order = 2, IsRequired = true, Name = "Name")]
        public String Name { get; set; }
        
        [DataMember(Order = 3, IsRequired = true, Name = "Model")]
        public String Model { get; set; }
        
        [DataMember(Order=4, IsRequired = true, Name = "Manufacturer")]
        public String Manufacturer { get; set; }

        [DataMember(Order = 5, IsRequired = true, Name = "Category")]
        public DeviceTypeCategory Category { get; set; }

        [DataMember(Order = 6, IsRequired = true, Name = "Protocol")]
        public DeviceTypeProtocol Protocol { get; set; }

        /// <summary>
        /// Reading or writing this property goes through InternalParamStore, so either one creates
        /// the container on first use.
        /// </summary>
        [DataMember(Order = 7, IsRequired = true, Name = "Parameters")]
        public List<EntityParameter> Parameters { get { return InternalParamStore.Parameters; } set { InternalParamStore.Parameters = value; } }
        #endregion

        /// <summary>
        /// A new instance of the type given to devices whose stored type id is -1: protocol
        /// Unsupported, with no type behind it.
        /// </summary>
        public static DeviceType Unsupported
        {
            // Each read builds a new object, so a caller can change the result without affecting
            // any other holder.
            get { return new DeviceType { ID = -1, Name = "Unsupported", Protocol = DeviceTypeProtocol.Unsupported }; }
        }

        #region "Object members"
        /// <summary>
        /// Deep cloning is not supported by this type.
        /// </summary>
        /// <returns></returns>
        object ICloneable.DeepClone()
        {
            throw new NotSupportedException("Deep cloning is not supported.");
        }

        /// <summary>
        /// Creates a shallow clone of this type.
        /// </summary>
        /// <returns></returns>
        object ICloneable.ShallowClone()
        {
            return ShallowClone();
        }

        /// <summary>
        /// Creates a shallow clone of this type.
        /// </summary>
        /// <returns></returns>
        public DeviceType ShallowClone()
        {
            DeviceType dt = null;
            try
            {
                dt = (DeviceType)this.MemberwiseClone();
                // MemberwiseClone copies the container reference as well. Clearing it stops the
                // clone from sharing the source's store, and the clone's next parameter access
                // creates its own store.
                dt._internalParameters = null;
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Memberwise clone failed for source with id {0}.", ID), ex);
            }

            try
            {
                // The source's parameters are rendered as a string and parsed back with the clone
                // passed as owner; the result becomes the clone's list.
                dt.Parameters = Helpers.ParameterHelper.Parse(Helpers.ParameterHelper.GetParametersString(this, true), dt, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                // This fallback text stays if building the string fails a second time. That second
                // failure is swallowed so that the original exception remains the inner one.
                String parameterString = "<n/a>";
                try
                {
                    parameterString = Helpers.ParameterHelper.GetParametersString(this, true);
                }
                catch { }
                String msg = String.Format("Parameter cloning failed for type with id {0}. Parameter string is [{1}].", ID, parameterString);
                throw new Exception(msg, ex);
            }
            return dt;
        }
        #endregion

        #region "Parameter handling"
        public List<String> GetSupportedParameters()
        {
            return InternalParamStore.GetSupportedParameters();
        }
        private EntityParameterContainer _internalParameters = null;
        /// <summary>
        /// An empty array, so every container this class creates starts with no supported parameter
        /// names.
        /// </summary>
        private static readonly string[] _supportedParameters = new[]{new String[]{}}[0];

        /// <summary>
        /// Gets or sets a value indicating the store containing the instance's set of parameters.
        /// </summary>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                // Creating the store on first access also covers instances built by data contract
                // deserialization, where field initializers do not run.
                if (_internalParameters == null)
                    _internalParameters = new EntityParameterContainer(_supportedParameters.ToList<String>());
                return _internalParameters;
            }
        }
        #endregion
    }
}
