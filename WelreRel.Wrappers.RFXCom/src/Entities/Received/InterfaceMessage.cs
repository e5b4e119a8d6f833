/*
 * Declares InterfaceMessage, an empty class that does not derive from Message.
 */
namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    class InterfaceMessage
    {
        public InterfaceMessage()
        {
            
        }
    }
}
