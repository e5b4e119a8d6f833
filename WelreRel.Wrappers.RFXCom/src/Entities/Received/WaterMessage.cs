namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// Defines a message received from transceiver, containing data from water sensor.
    /// </summary>
    internal class WaterMessage : Message
    {
    }
}
