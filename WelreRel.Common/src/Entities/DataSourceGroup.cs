/*
 * Defines a describable entity with an integer key whose parameters live in a lazily created
 * EntityParameterContainer, exposed as Parameters for the data contract. Cloning copies the
 * identity fields, then serializes this group's parameters to a string with ParameterHelper and
 * parses that string against the new instance, so each clone gets its own container. DeepClone and
 * ShallowClone share this parse step and differ only in how the new object is first created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Data source group
    /// </summary>
    [DataContract(Name = "DataSourceGroup", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    [KnownType(typeof(EntityParameter))]
    public sealed class DataSourceGroup : DescribableEntity<int>, IEntityParameterContainerHolder, ICloneable
    {
        #region Members

        /// <summary>
        /// Empty, so the container built from it lists no supported parameter names.
        /// </summary>
        private static readonly string[] SupportedParameters =
            new string[] {
            };


        /// <summary>
        /// Gets or sets the parameters defined.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Parameters", Order = 4)]
        public List<EntityParameter> Parameters
        {
            get
            {
                // Both reading and assigning Parameters create the internal store on first use.
                return InternalParamStore.Parameters;
            }
            set
            {
                InternalParamStore.Parameters = value;
            }
        }

        #endregion

        #region Clone

        object ICloneable.DeepClone()
        {
            // The object is built in two guarded steps, so a failure while copying fields and a
            // failure while rebuilding parameters produce different messages, each wrapping the
            // original exception.
            DataSourceGroup newinstance;

            try
            {
                newinstance = new DataSourceGroup()
                {
                    ID = ID,
                    Name = Name,
                    Description = Description,
                };
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Memberwise clone failed for device with id {0}.", ID), ex);
            }

            try
            {
                // Parameters are serialized from this group and parsed back with the new instance
                // passed in, so the clone's list comes from the string rather than from this
                // group's list object.
                newinstance.Parameters =
                    ParameterHelper.Parse
                    (ParameterHelper.GetParametersString(this, true), newinstance, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                // The parameter string is fetched again only to enrich the error message. If that
                // also fails, the empty catch keeps the placeholder <n/a>, and the original
                // exception is still thrown wrapped.
                string paramString = "<n/a>";
                try
                {
                    paramString = ParameterHelper.GetParametersString(this, true);
                }
                catch { }

                string msg = System.String.Format("Parameter cloning failed for data source group with id {0}. Parameter string is [{1}].", ID, paramString);

                throw new Exception(msg, ex);
            }

            return newinstance;
        }

        object ICloneable.ShallowClone()
        {
            return ShallowClone();
        }

        /// <summary>
        /// Deep clone.
        /// </summary>
        /// <returns></returns>
        public DataSourceGroup DeepClone()
        {
            // Goes through the explicit interface implementation and casts the object result back.
            // The as cast cannot yield null here, because that implementation returns a
            // DataSourceGroup or throws.
            return ((ICloneable)this).DeepClone() as DataSourceGroup;
        }

        /// <summary>
        /// Dependencies will not be cloned, thus remain references.
        /// </summary>
        public DataSourceGroup ShallowClone()
        {
            DataSourceGroup newinstance;
            try
            {
                // MemberwiseClone also copies the reference to this group's parameter store, so
                // it is cleared to let the clone create its own.
                newinstance = (DataSourceGroup)MemberwiseClone();
                newinstance._internalParameters = null;
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Memberwise clone failed for data source group with id {0}.", ID), ex);
            }

            try
            {
                // Parameters are reparsed here as in the deep clone, even though the method is
                // named a shallow clone.
                newinstance.Parameters =
                    ParameterHelper.Parse
                    (ParameterHelper.GetParametersString(this, true), newinstance, typeof(EntityParameter), true);
            }
            catch (Exception ex)
            {
                string paramString = "<n/a>";
                try
                {
                    paramString = ParameterHelper.GetParametersString(this, true);
                }
                catch { }

                string msg = System.String.Format("Parameter cloning failed for data source group with id {0}. Parameter string is [{1}].", ID, paramString);

                throw new Exception(msg, ex);
            }

            return newinstance;
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Gets the supported parameters.
        /// </summary>
        /// <returns></returns>
        public List<string> GetSupportedParameters()
        {
            return InternalParamStore.GetSupportedParameters();
        }

        private EntityParameterContainer _internalParameters;

        /// <summary>
        /// Gets a reference to internal parameter store.
        /// </summary>
        /// <value>The internal param store.</value>
        /// <remarks>Not thread safe</remarks>
        public EntityParameterContainer InternalParamStore
        {
            get
            {
                // The container is created on the first access by any member that reads it,
                // including the Parameters setter, and again after ShallowClone has cleared the
                // copied reference.
                if (_internalParameters == null)
                {
                    _internalParameters = new EntityParameterContainer(SupportedParameters.ToList());
                }
                return _internalParameters;
            }
        }

        #endregion
    }
}
