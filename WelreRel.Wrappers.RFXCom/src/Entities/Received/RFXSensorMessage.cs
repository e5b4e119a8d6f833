namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for RFX Sensor messages.
    /// </summary>
    internal class RFXSensorMessage : Message
    {
    }
}
