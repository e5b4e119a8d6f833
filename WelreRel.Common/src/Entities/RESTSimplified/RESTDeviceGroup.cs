using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.RESTSimplified
{
    /// <summary>
    /// REST optimized <see cref="DeviceGroup"/> class.
    /// </summary>
    [DataContract(Name = "RESTDeviceGroup", Namespace = "http://WelreRel.Common/Entities/RESTSimplified/2010/07")]    
    public sealed class RESTDeviceGroup
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>The ID.</value>
        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [DataMember]
        public string Description { get; set; }
    }
}
