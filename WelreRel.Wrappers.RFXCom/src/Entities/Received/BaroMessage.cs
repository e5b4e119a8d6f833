namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// Defines a message received from transceiver, containing data from barometric sensor.
    /// </summary>
    internal class BaroMessage : Message
    {
    }
}
