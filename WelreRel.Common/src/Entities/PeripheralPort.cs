using System.Runtime.Serialization;

using WelreRel.Common.Entities.Abstract;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A peripheral port.
    /// </summary>
    [DataContract(Name = "PeripheralPort", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class PeripheralPort : DescribableEntity<int>
    {
        #region Members

        /// <summary>
        /// Serialized under the name "Interface" with Order 4, after the members of the base class.
        /// </summary>
        private PeripheralInterfaceType _interface;
        /// <summary>
        /// The interface type the peripheral is connected through.
        /// </summary>
        [DataMember(IsRequired = true, Name = "Interface", Order = 4)]
        public PeripheralInterfaceType InterfaceType
        {
            get { return _interface; }
            set { _interface = value; }
        }
        #endregion
    }
}
