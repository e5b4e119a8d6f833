using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using BitFactory.Logging;

using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A schedule mode
    /// </summary>
    [DataContract(Name = "ScheduleMode", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public sealed partial class ScheduleMode : IdentifiableEntity<int>, ICloneable, IEntityParameterContainerHolder
    {
        #region Members

        /// <summary>
        /// Gets or sets the abbreviation for the schedule mode.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Abbreviation", Order = 2)]
        public string Abbreviation { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the schedule mode.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Name", Order = 3)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the index of the schedule mode.
        /// </summary>
        [DataMember(IsRequired = true, Name = "SortNo", Order = 4)]
        public int? Index { get; set; }

        /// <summary>
        /// Gets or sets the parameters defined.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Parameters", Order = 5)]
        public List<EntityParameter> Parameters
        {
            // Returns the list held by the lazily created parameter store, so reading this never
            // yields a container-less null store.
            get
            {
                return InternalParamStore.Parameters;
            }
            set
            {
                // Hands the list straight to the parameter store; Priority and ShowInOtherClients
                // read from whatever list is set here.
                InternalParamStore.Parameters = value;
            }
        }

        /// <summary>
        /// Determines whether this schedule mode can be deleted. True if it can be deleted; otherwise false.
        /// </summary>
        [DataMember(IsRequired = true, Name = "CanBeDeleted", Order = 6)]
        public bool CanBeDeleted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this schedule mode can be edited
        /// </summary>
        [DataMember(IsRequired = true, Name = "ReadOnly", Order = 7)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this schedule mode is enabled.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Enabled", Order = 8)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this schedule mode is active.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Active", Order = 9)]
        public bool Active { get; set; }

        #endregion

        #region Custom Parameters

        /// <summary>
        /// Gets or sets the priority whereby higher schedule priorities take preference over lower schedule priorities.
        /// </summary>
        public int Priority
        {
            get
            {
                // Falls back to -1 when no "Prio" parameter is stored, so a mode without one ranks
                // below any mode with a priority of zero or more.
                return InternalParamStore.GetIntParamValue(ParameterNameScheduleModePriority, -1).Value;
            }
            set
            {
                InternalParamStore.SetIntParamValue(ParameterNameScheduleModePriority, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating wether the schedule should be shown in other clients. (Gui)
        /// </summary>
        public bool ShowInOtherClients
        {
            get
            {
                // Defaults to true, so a mode is shown in other clients unless the parameter is
                // stored as false.
                return InternalParamStore.GetBoolParamValue(ParameterNameShowOtherClients, true).Value;
            }
            set
            {
                InternalParamStore.SetBoolParamValue(ParameterNameShowOtherClients, value);
            }
        }

        #endregion

        #region Clone

        /// <summary>
        /// Deep cloning is not supported for this type.
        /// </summary>
        object ICloneable.DeepClone()
        {
            throw new NotSupportedException();
        }

        object ICloneable.ShallowClone()
        {
            return ShallowClone();
        }

        /// <summary>
        /// Dependencies will not be cloned, thus remain references.
        /// </summary>
        public ScheduleMode ShallowClone()
        {
            // The copy shares the Parameters list with this instance rather than copying it, so
            // parameter edits on either object are seen by both.
            return new ScheduleMode()
            {
                ID = ID,
                Index = Index,
                IsLightweight = IsLightweight,
                Name = Name,
                Abbreviation = Abbreviation,
                Active = Active,
                CanBeDeleted = CanBeDeleted,
                Enabled = Enabled,
                Parameters = Parameters,
                ReadOnly = ReadOnly,
            };
        }

        #endregion

        #region Parameters

        /// <summary>
        /// The parameter store is built from this list, and only these names are reported by
        /// GetSupportedParameters.
        /// </summary>
        private static readonly string[] SupportedParameters = new string[] {
            ParameterNameScheduleModePriority,
            ParameterNameShowOtherClients
        };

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
                // Created on first access; two threads reaching this at once can each create a
                // separate store.
                if (_internalParameters == null)
                {
                    _internalParameters = new EntityParameterContainer(SupportedParameters.ToList());
                }
                return _internalParameters;
            }
        }

        #endregion

        /// <summary>
        /// Stored under this short key, so changing it leaves existing stored priorities unread and
        /// they fall back to -1.
        /// </summary>
        private const string ParameterNameScheduleModePriority = "Prio";

        private const string ParameterNameShowOtherClients = "ShowInOtherClients";
    }
}
