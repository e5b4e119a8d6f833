namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// A wind meter message received from the RFXCom controller.
    /// </summary>
    class WindMessage : Message
    {}
}
