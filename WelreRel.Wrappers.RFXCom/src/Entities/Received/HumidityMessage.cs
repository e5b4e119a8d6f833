namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// A humidity message received from the RFXCom controller.
    /// </summary>
    class HumidityMessage : Message
    {
    }
}
