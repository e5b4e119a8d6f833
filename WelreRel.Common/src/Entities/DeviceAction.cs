using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Entities
{
  /// <summary>
  /// Serializable action on a device; members are written in the DataMember order below, all of
  /// them required.
  /// </summary>
  [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "DeviceAction")]
  public sealed class DeviceAction : IdentifiableEntity<int>, IEntityParameterContainerHolder
  {
    #region Fields

    EntityParameterContainer _internalParameters;
    #endregion

    #region Member Properties

    /// <summary>
    /// Gets or sets the name of this entity.
    /// </summary>
    [DataMember(IsRequired = true, Name = "Name", Order = 2)]
    public string Name { get; set; }
    /// <summary>
    /// Gets or sets the sort index of this entity.
    /// </summary>
    [DataMember(IsRequired = true, Name = "SortNo", Order = 3)]
    public int Index { get; set; }

    [DataMember(IsRequired = true, Name = "CanBeDeleted", Order = 4)]
    public bool CanBeDeleted { get; set; }
    /// <summary>
    /// Gets or sets whether this entity is read-only.
    /// </summary>
    [DataMember(IsRequired = true, Name = "ReadOnly", Order = 5)]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// The parameter list lives in InternalParamStore, so both getter and setter work on that
    /// container rather than on a field here.
    /// </summary>
    [DataMember(IsRequired = true, Name = "Parameters", Order = 6)]
    public List<EntityParameter> Parameters
    {
      get
      {
        return InternalParamStore.Parameters;
      }
      set
      {
        InternalParamStore.Parameters = value;
      }
    }
    /// <summary>
    /// Gets or sets the resulting device state after the action has been executed.
    /// </summary>
    [DataMember(IsRequired = true, Name = "ResultingState", Order = 7)]
    public DeviceState ResultingState { get; set; }

    public List<string> GetSupportedParameters()
    {
      return InternalParamStore.GetSupportedParameters();
    }

    #endregion

    #region Interface IEntityParameterContainerHolder Members

    /// <summary>
    /// Created lazily with an empty list of supported parameters, so reading Parameters never meets
    /// a null container.
    /// </summary>
    public EntityParameterContainer InternalParamStore
    {
      get
      {
        if (_internalParameters == null) _internalParameters = new EntityParameterContainer(new List<string>());

        return _internalParameters;
      }
    }
    #endregion
  }
}
