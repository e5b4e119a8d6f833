/*
 * Declares a public class, DecoderFactory, that has no members.
 */
namespace WelreRel.Wrappers.RFXCom.Factories
{
    public class DecoderFactory
    {
    }
}
