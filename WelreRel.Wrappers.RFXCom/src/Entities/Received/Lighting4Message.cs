namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for Lighting4 messages
    /// </summary>
    internal class Lighting4Message : Message
    {
    }
}
