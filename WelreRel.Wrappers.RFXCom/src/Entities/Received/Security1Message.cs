namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// Defines security message received from the receiver
    /// </summary>
    public class Security1Message : Message
    {
    }
}
