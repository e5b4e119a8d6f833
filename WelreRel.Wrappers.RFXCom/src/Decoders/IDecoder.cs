/*
 * Declares a contract that turns a raw byte array into a received Message.
 */
using WelreRel.Wrappers.RFXCom.Entities.Received;
namespace WelreRel.Wrappers.RFXCom.Decoders
{
    public interface IDecoder
    {
        Message Decode(byte[] dataToDecode);
    }
}
