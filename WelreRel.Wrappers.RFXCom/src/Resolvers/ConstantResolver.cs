using System;
using System.Linq;
using System.Reflection;

namespace WelreRel.Wrappers.RFXCom.Resolvers
{
    /// <summary>
    ///   A resolver that resolve constant names from a specified class.
    /// </summary>
    public class ConstantResolver
    {
        /// <summary>
        /// Type targeted, this is the type which constants we are going to
        /// inspect and help resolving the name for value.
        /// </summary>
        private readonly Type _targetedType;

        /// <summary>
        /// Public constants of the type and of its base types, so a packet definition such as
        /// Lighting1Packet finds the offsets it inherits from Packet.
        /// </summary>
        private const BindingFlags ConstantBindingFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>
        ///   Constructor.
        /// </summary>
        /// <param name="targetedType">
        ///   Type targeted, this is the type which constants we are going to
        ///   inspect and from where conventions are inferred.
        /// </param>
        public ConstantResolver(Type targetedType)
        {
            // Every lookup reflects over the public constants of this type and its base types.
            _targetedType = targetedType;
        }

        /// <summary>
        ///   Get the name of the constant that has the specified prefix and value.
        /// </summary>
        /// <param name="constantPrefix">The prefix of the constant to look for.</param>
        /// <param name="value">Value of the constant to look for.</param>
        /// <returns>Name of the constant that has a value equal to the specified value.</returns>
        public string GetConstantNameByValue(string constantPrefix, object value)
        {
            // The field named exactly as the prefix is skipped, which stops the "Subtype" offset
            // matching a "Subtype" lookup. Here the prefix match is case-sensitive. The first
            // declared field with an equal value wins, and null is returned when none match.
            // Equals on the boxed value needs the same type, so an int never matches a byte
            // constant.
            var constantMemberInfo = _targetedType.GetFields(ConstantBindingFlags).FirstOrDefault(f => !f.Name.Equals(constantPrefix, StringComparison.InvariantCultureIgnoreCase) && f.Name.StartsWith(constantPrefix) && f.GetRawConstantValue().Equals(value));
            return constantMemberInfo == null ? null : constantMemberInfo.Name;
        }

        /// <summary>
        ///   Gets the value of a byte constant, specified by its name. 
        /// </summary>
        /// <param name="constantName">Name of the byte constant to look for.</param>
        /// <returns>Value of the constant as a nullable byte.</returns>
        public byte? GetConstantByteValue(string constantName)
        {
            // The name match ignores case, and only byte fields qualify. A null name matches
            // nothing, so the result is null.
            var constantMemberInfo =
                _targetedType.GetFields(ConstantBindingFlags).FirstOrDefault(
                    f => f.Name.Equals(constantName, StringComparison.InvariantCultureIgnoreCase) && f.FieldType == typeof(byte));
            // Null when no byte field has the name; otherwise the constant's byte value.
            return constantMemberInfo == null ? (byte?)null : constantMemberInfo.GetRawConstantValue() as byte?;
        }

        /// <summary>
        ///   Determines if the class has constants that start with supplied prefix
        ///   and has a value equal to the supplied constant value.
        /// </summary>
        /// <param name="constantPrefix">Prefix of the constant that we're looking for.</param>
        /// <param name="constantValue">Constant's value.</param>
        /// <returns>
        ///   True if the class has constants with the specified prefix and
        ///   value, otherwise false.
        /// </returns>
        public bool HasConstantWithPrefixAndValue(string constantPrefix, object constantValue)
        {
            // Unlike GetConstantNameByValue, the prefix match ignores case and does not skip a
            // field named exactly as the prefix. The field type must equal the value's runtime
            // type. A null constantValue throws when GetType is called.
            var constantMatchingFieldInfo =
                _targetedType.GetFields(ConstantBindingFlags).Where(
                    f => f.FieldType == constantValue.GetType() && f.Name.StartsWith(constantPrefix, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault(
                        f => f.GetRawConstantValue().Equals(constantValue));
            return constantMatchingFieldInfo != null;
        }
    }
}
