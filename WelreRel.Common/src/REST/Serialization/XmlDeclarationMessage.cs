/*
 * Adds an XML declaration to service replies by wrapping them. The formatter passes requests
 * straight through and wraps each serialized reply in a message that writes the declaration before
 * the original body. Headers, properties and version all come from the wrapped message.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace WelreRel.Common.Rest.Serialization
{
    public class XmlDeclarationMessage : Message
    {
        private Message message;

        public XmlDeclarationMessage(Message message)
        {
            this.message = message;
        }

        public override MessageHeaders Headers
        {
            get { return message.Headers; }
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            // The declaration must be written before any body content, because XML allows it only
            // at the very start of the document.
            writer.WriteStartDocument();
            message.WriteBodyContents(writer);
        }

        public override MessageProperties Properties
        {
            get { return message.Properties; }
        }

        public override MessageVersion Version
        {
            get { return message.Version; }
        }
    }

    public class XmlDeclarationMessageFormatter : IDispatchMessageFormatter
    {
        private IDispatchMessageFormatter formatter;

        public XmlDeclarationMessageFormatter(IDispatchMessageFormatter formatter)
        {
            this.formatter = formatter;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            formatter.DeserializeRequest(message, parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            // The inner formatter still produces the reply; the wrapper changes only the step that
            // writes the body.
            var m = formatter.SerializeReply(messageVersion, parameters, result);
            return new XmlDeclarationMessage(m);
        }
    }

}
