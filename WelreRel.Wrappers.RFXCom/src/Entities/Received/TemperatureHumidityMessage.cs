namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// A temperature and humidity message received from the RFXCom controller.
    /// </summary>
    class TemperatureHumidityMessage : TemperatureMessage
    {}
}
