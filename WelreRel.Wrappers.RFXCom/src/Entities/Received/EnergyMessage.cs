/*
 * Gives energy messages their own Message type, adding no members.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received {
    class EnergyMessage : Message {
    }
}
