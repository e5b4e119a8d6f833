/*
 * Declares the PacketCreator class, which holds no members.
 */
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;

namespace WelreRel.Wrappers.RFXCom {
    class PacketCreator {
        
    }
}
