namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for Weight Scale message type.
    /// </summary>
    internal class WeightMessage : Message
    {
    }
}
