/*
 * Defines the callback signature that receives a sender and RFXComEventArgs.
 */
namespace WelreRel.Wrappers.RFXCom
{
    public delegate void RFXComRawEventHandler(object sender, RFXComEventArgs args);
}
