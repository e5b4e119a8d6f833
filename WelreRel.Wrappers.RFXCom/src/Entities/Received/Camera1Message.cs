/*
 * Declares Camera1Message, a Message subtype that adds no members of its own.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    class Camera1Message : Message
    {
    }
}
