/*
 * Adds no members to Message; only its type marks these received messages.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    internal class Lighting3Message : Message
    {
        public Lighting3Message() { }
    }
}
