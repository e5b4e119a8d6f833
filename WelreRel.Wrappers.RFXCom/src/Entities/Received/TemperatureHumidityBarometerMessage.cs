namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received messages for Temperature, Humidity and Barometer.
    /// </summary>
    internal class TemperatureHumidityBarometerMessage : Message
    {
    }
}
