/*
 * Adds nothing to Message; its type alone distinguishes these received messages.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    internal class RecXmitMessage : Message
    {
        public RecXmitMessage() { }
    }
}
