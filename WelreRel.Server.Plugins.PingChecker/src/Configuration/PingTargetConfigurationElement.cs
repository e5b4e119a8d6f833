/*
 * Describes one ping target as an XML element whose attributes map to string properties through
 * the ConfigurationElement indexer. Every attribute is required, so loading fails with a
 * configuration error when any of them is missing. Numeric settings such as the interval, port,
 * data source id and timeout stay strings here. Plugin converts them with int.Parse when it builds
 * its PingTargetContainer, so non-numeric text fails only at that point.
 */
using System.Configuration;
using System.Xml;

namespace WelreRel.Server.Plugins.PingChecker.Configuration
{
    public class PingTargetConfigurationElement : ConfigurationElement
    {
        /// <summary>
        /// Used by the collection's CreateNewElement(string) overload; the given name becomes the
        /// key the collection indexes by.
        /// </summary>
        public PingTargetConfigurationElement(string newTargetName)
        {
            this.TargetName = newTargetName;
        }
        /// <summary>
        /// Parameterless form used when an element is created first and its attributes are filled
        /// in afterwards from the XML.
        /// </summary>
        public PingTargetConfigurationElement()
        {

        }

        /// <summary>
        /// Key of the element within PingTargetsConfigurationCollection, so two entries with the
        /// same name collide on it.
        /// </summary>
        [ConfigurationProperty("targetName", IsRequired = true)]
        public string TargetName
        {
            get
            {
                return (string)this["targetName"];
            }
            set
            {
                this["targetName"] = value;
            }
        }

        /// <summary>
        /// Host name or address that PingEngine hands to Ping.Send.
        /// </summary>
        [ConfigurationProperty("pingedAddress", IsRequired = true)]
        public string PingAddress
        {
            get
            {
                return (string)this["pingedAddress"];
            }
            set
            {
                this["pingedAddress"] = value;
            }
        }

        /// <summary>
        /// Milliseconds between pings, used as the timer interval; it must parse as an int greater
        /// than zero or timer setup fails.
        /// </summary>
        [ConfigurationProperty("pingIntervalMs", IsRequired = true)]
        public string PingIntervalMs
        {
            get
            {
                return (string)this["pingIntervalMs"];
            }
            set
            {
                this["pingIntervalMs"] = value;
            }
        }

        /// <summary>
        /// Sent as the value query parameter when the ping succeeds; ValueWhenNotReached is sent in
        /// its place otherwise.
        /// </summary>
        [ConfigurationProperty("valueWhenReached", IsRequired = true)]
        public string ValueWhenReached
        {
            get
            {
                return (string)this["valueWhenReached"];
            }
            set
            {
                this["valueWhenReached"] = value;
            }
        }

        [ConfigurationProperty("valueWhenNotReached", IsRequired = true)]
        public string ValueWhenNotReached
        {
            get
            {
                return (string)this["valueWhenNotReached"];
            }
            set
            {
                this["valueWhenNotReached"] = value;
            }
        }

        /// <summary>
        /// Parsed to int and placed in the request path to choose the data source that receives the
        /// value.
        /// </summary>
        [ConfigurationProperty("targetDataSourceId", IsRequired = true)]
        public string TargetDataSourceId
        {
            get
            {
                return (string)this["targetDataSourceId"];
            }
            set
            {
                this["targetDataSourceId"] = value;
            }
        }

        /// <summary>
        /// Used together with restPass to build the NetworkCredential for the notification request,
        /// while restPort selects the local port that request goes to.
        /// </summary>
        [ConfigurationProperty("restUser", IsRequired = true)]
        public string RESTUser
        {
            get
            {
                return (string)this["restUser"];
            }
            set
            {
                this["restUser"] = value;
            }
        }

        [ConfigurationProperty("restPort", IsRequired = true)]
        public string RESTPort
        {
            get
            {
                return (string)this["restPort"];
            }
            set
            {
                this["restPort"] = value;
            }
        }

        [ConfigurationProperty("restPass", IsRequired = true)]
        public string RESTPass
        {
            get
            {
                return (string)this["restPass"];
            }
            set
            {
                this["restPass"] = value;
            }
        }

        /// <summary>
        /// Passed as the timeout argument of Ping.Send, in milliseconds.
        /// </summary>
        [ConfigurationProperty("pingTtl", IsRequired = true)]
        public string PingTTL
        {
            get
            {
                return (string)this["pingTtl"];
            }
            set
            {
                this["pingTtl"] = value;
            }
        }

        /// <summary>
        /// These three overrides only defer to the base class and add no behaviour.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            base.DeserializeElement(reader, serializeCollectionKey);
        }
        protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey)
        {
            return base.SerializeElement(writer, serializeCollectionKey);
        }
        protected override bool IsModified()
        {
            return base.IsModified();
        }
    }
}
