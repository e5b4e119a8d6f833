using System;
using System.Linq;
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// Represents a static parameter
    /// </summary>
    [DataContract(Namespace = "http://WelreRel.Common/Entities/2010/01", Name = "EntityParam")]
    public class EntityParameter
    {
        private const String PARAMETER__NAMEVALUE_DELIMITER = "::";
        private const String PARAMETER__NULL_VALUE_DEFINITION = "<NULL>";

        /// <summary>
        /// Name of parameter
        /// </summary>
        [DataMember(IsRequired = true, Name = "Name", Order = 1)]
        public String Name { get; set; }

        /// <summary>
        /// Content of parameter
        /// </summary>
        [DataMember(IsRequired = false, Name = "Value", Order = 2)]
        public String Value { get; set; }

        /// <summary>
        /// Defines the value used in string definition of entity to indicate a null value.
        /// </summary>
        public String NullValueDefinition { get { return EntityParameter.PARAMETER__NULL_VALUE_DEFINITION; } }

        /// <summary>
        /// Defines the string used to delimit name and value within one entity parameter entity.
        /// </summary>
        public String NameValueDelimiter { get { return EntityParameter.PARAMETER__NAMEVALUE_DELIMITER; } }

        /// <summary>
        /// Treats both a real null and the literal "&lt;NULL&gt;" marker as null.
        /// </summary>
        public Boolean HasNullValue { get { return Value == null || NullValueDefinition.Equals(Value); } }

        /// <summary>
        /// Produces "name::value", or "name::&lt;NULL&gt;" when Value is null; returns null when
        /// the name is missing or empty.
        /// </summary>
        public override string ToString()
        {
            String name = this.Name;
            String value = this.Value;
            if (name == null || name.Length == 0) return null;    //missing name
            if (name != null && value == null) return String.Concat(name, PARAMETER__NAMEVALUE_DELIMITER, PARAMETER__NULL_VALUE_DEFINITION); // missing value, but has name..
            return String.Concat(name, PARAMETER__NAMEVALUE_DELIMITER, value);
        }
    }
}
