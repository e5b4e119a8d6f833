using WelreRel.Wrappers.RFXCom.Assemblers;
using WelreRel.Wrappers.RFXCom.Entities.Received;
using WelreRel.Wrappers.RFXCom.PacketDefinitions;
using WelreRel.Wrappers.RFXCom.Resolvers;

namespace WelreRel.Wrappers.RFXCom.Decoders
{
    /// <summary>
    /// Defines base decoder used for decoding messages that supports sending commands.
    /// </summary>
    public abstract class AbstractCommandDecoder : AbstractDecoder
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractCommandDecoder"/> class.
        /// </summary>
        /// <param name="textConstantResolver">Provides easy way to get text part of a constant.</param>
        /// <param name="packetConstantResolver">Provides easy way to get a WordBitSize and a ByteIndex of a constant.</param>
        /// <param name="assembler">The assembler.</param>
        public AbstractCommandDecoder(ConstantResolver textConstantResolver, ConstantResolver packetConstantResolver, RawObjectAssembler assembler) : base(textConstantResolver, packetConstantResolver, assembler)
        {
        }

        /// <summary>
        /// Gets the command raw data object.
        /// </summary>
        /// <param name="cmndType">Type of the command.</param>
        /// <returns></returns>
        protected Data GetCommandRawDataObject (byte cmndType)
        {
            // Passing false here is the same choice GetStatusRawDataObject makes, unlike the
            // subtype lookups.
            return Assembler.AssembleByPrefixAndValue (PacketConstantResolver, "Command", cmndType, false);
        }
    }
}
