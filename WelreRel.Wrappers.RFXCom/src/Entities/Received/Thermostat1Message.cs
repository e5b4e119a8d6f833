namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    ///   Received message for Thermostat Message 1 messages.
    /// </summary>
    internal class Thermostat1Message : Message
    {
    }
}
