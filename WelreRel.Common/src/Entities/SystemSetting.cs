/*
 * A named setting that holds an untyped Value with its type name as text, plus deletion and
 * read-only flags, serialized as a data contract.
 */
using System;
using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities {
  [DataContract(Name = "SystemSetting", Namespace = Constants.DCNS_2010_01)]
  public sealed class SystemSetting : IdentifiableEntity<int> {
    private string _dataType = null;

    [DataMember(Order = 2, IsRequired = true, Name = "Name")]
    public string Name { get; set; }
    /// <summary>
    /// Reads as System.String whenever unset or set to null, so a null DataType is never read back.
    /// </summary>
    [DataMember(Order = 3, IsRequired = false, Name = "DataType")]
    public string DataType { get { return _dataType == null ? "System.String" : _dataType; } set { _dataType = value; } }
    [DataMember(Order = 4, IsRequired = false, Name = "Value")]
    public object Value { get; set; }
    [DataMember(Order = 5, IsRequired = true, Name = "CanBeDeleted")]
    public bool CanBeDeleted { get; set; }
    [DataMember(Order = 6, IsRequired = true, Name = "ReadOnly")]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// Gives, for example, [ID:3, Name:&lt;No name&gt;, Value:&lt;No value&gt;] when Name and Value
    /// are null.
    /// </summary>
    public override string ToString() {
      return "[ID:" + this.ID.ToString() + ", Name:" + (this.Name == null ? "<No name>" : this.Name) + ", Value:" + (this.Value == null ? "<No value>" : this.Value.ToString()) + "]";
    }
  }
}
