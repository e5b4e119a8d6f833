/*
 * Declares Thermostat2Message, a Message subtype with no members of its own.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    class Thermostat2Message : Message
    {
    }
}
