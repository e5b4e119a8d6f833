namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for Rain messages.
    /// </summary>
    internal class RainMessage : Message
    {
    }
}
