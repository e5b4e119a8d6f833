/*
 * Adds no members to Message; only its type marks these received messages.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    internal class Thermostat3Message : Message
    {
        public Thermostat3Message() { }
    }
}
