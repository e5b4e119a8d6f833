namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// A temperature message received from the RFXCom controller.
    /// </summary>
    class TemperatureMessage : Message
    {
    }
}
