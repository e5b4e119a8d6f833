using WelreRel.Wrappers.RFXCom.Entities.Received;

namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for a remote message (X10 Security)
    /// </summary>
    internal class RemoteMessage : Message
    {
    }
}
