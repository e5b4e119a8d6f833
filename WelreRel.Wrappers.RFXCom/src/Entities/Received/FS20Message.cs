namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received FS20 message
    /// </summary>
    internal class FS20Message : Message
    {
    }
}
