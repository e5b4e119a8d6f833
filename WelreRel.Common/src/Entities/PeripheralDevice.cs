using System.Runtime.Serialization;
using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities {
  /// <summary>
  /// Describes a peripheral device that can be connected to the computer.
  /// </summary>
  [DataContract(Name = "PeripheralDevice", Namespace = Constants.DCNS_2010_01)]
  public class PeripheralDevice : DescribableEntity<int> {
    /// <summary>
    /// Order starts at 4, which implies the base entity's members use the lower order numbers.
    /// </summary>
    [DataMember(Order = 4, IsRequired = true, Name = "Interface")]
    public PeripheralInterfaceType InterfaceType { get; set; }
  }
}
