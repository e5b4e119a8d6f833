namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for UV messages.
    /// </summary>
    internal class UVMessage : Message
    {
    }
}
