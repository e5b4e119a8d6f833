namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for starter kit etc.. Lighting1 messages.
    /// </summary>
    internal class Lighting1Message : Message
    {
    }
}
