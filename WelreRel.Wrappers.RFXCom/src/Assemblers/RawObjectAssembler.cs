/*
 * Turns a constant value into a Data pair of display text and value. The resolver maps the prefix
 * and value to a constant name. That name selects the display text from Constants.Text by a
 * case-insensitive field match, giving null Text when nothing matches. The name, with the prefix
 * optionally stripped, becomes Value. Resolver failures surface as an AssemblerException that
 * wraps the original error.
 */
using System;
using System.Linq;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Assemblers {
    public class RawObjectAssembler {
        public Data AssembleByPrefixAndValue(ConstantResolver resolver, string constantPrefix, Object value, bool stripFromConstantPrefix) {
            try {
                String enumString = resolver.GetConstantNameByValue(constantPrefix, value);

                return GetRawDataObjectByEnumString(enumString, constantPrefix, stripFromConstantPrefix);
            } catch (ResolverException re) {
                throw new AssemblerException(String.Format("Failed to assemble entity for prefix {0}, value {1}.", constantPrefix, value), re);
            }
        }

        public Data GetRawDataObjectByEnumString(string resolveBase, string resolvePrefix, bool stripFromPrefixWhenCreatingEntity) {
            string text = GetTextByString(resolveBase);

            // Example: "CommandAllOn" with prefix "Command" and stripping gives Value "AllOn" and
            // Text "All On". Stripping is case-sensitive, although the text lookup is not.
            string value = !String.IsNullOrEmpty(resolvePrefix) && stripFromPrefixWhenCreatingEntity && resolveBase.StartsWith(resolvePrefix)
                ? resolveBase.Substring(resolvePrefix.Length) : resolveBase;

            return new Data { Text = text, Value = value };
        }

        private string GetTextByString(string str) {
            var fi = typeof(Constants.Text).GetFields().FirstOrDefault((f) => f.Name.Equals(str, StringComparison.InvariantCultureIgnoreCase));
            if (fi == null)
                return null;

            return fi.GetRawConstantValue().ToString();
        }
    }
}
