using WelreRel.Wrappers.RFXCom;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using Xunit;

namespace WelreRel.Tests
{
    public class RFXComTests
    {
        [Fact]
        public void Lighting1FrameFedByteByByteIsDecoded()
        {
            Message received = null;
            RFXComWrapper.Instance.RegisterRawEventListener((sender, args) => received = args.DecodedMessage);

            // X10 house code A, unit 1, command on, signal level 7.
            foreach (byte b in new byte[] { 0x07, 0x10, 0x00, 0x01, 0x41, 0x01, 0x01, 0x70 })
                RFXComWrapper.Instance.ProcessReceivedChar(b);

            Assert.NotNull(received);
            Assert.Equal("Lighting1Message", received.GetType().Name);
            Assert.Equal("A", received.Raw["HouseCode"].Value.Value.ToString());
            Assert.Equal("1", received.Raw["UnitCode"].Value.Value.ToString());
            Assert.Contains("Command", received.ToRawString());
        }
    }
}
