using System.Collections.Generic;
using System.Linq;

namespace WelreRel.Wrappers.RFXCom.Entities.Received
{
    /// <summary>
    /// Defines high-level entity, used to communicate with transceiver, that represents standard header based message received from transceiver.
    /// </summary>
    public abstract class Message : RFXEntity
    {
        /// <summary>
        /// Gets the raw.
        /// </summary>
        /// <value>
        /// The raw.
        /// </value>
        public IDictionary<string, Data?> Raw
        {
            get
            {
                return _raw;
            }
        }

        /// <summary>
        /// Adds an exception to the message.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public void AddException(System.Exception ex) 
        {

        }
        /// <summary>
        /// Converts the raw message datum to a 'raw string' format, making it an easily decoded json object.
        /// </summary>
        /// <returns></returns>
        public string ToRawString()
        {
            // Pairs keep the order CreateKeyValuePairCollection produced them, so the output order
            // follows the Raw dictionary's enumeration.
            var query = from item in CreateKeyValuePairCollection() 
                        select new { item.Key, item.Value };

            var resultList = query.ToList();
            var rawString = new System.Text.StringBuilder();

            for(int i = 0; i < resultList.Count; i++)
            {
                rawString.Append(resultList[i].Key);
                rawString.Append(":");
                rawString.Append(resultList[i].Value);

                // Separator goes only between pairs, e.g. "ID:1234;SeqNbr:05" with no trailing
                // semicolon; an empty Raw yields an empty string.
                if (i != resultList.Count - 1)
                    rawString.Append(";");
            }
            return rawString.ToString();
        }

        /// <summary>
        /// Creates a key-value pair collection from the raw message.
        /// </summary>
        /// <returns></returns>
        public ICollection<KeyValuePair<string, string>> CreateKeyValuePairCollection()
        {
            var resultCollection = new List<KeyValuePair<string, string>>();

            if (Raw == null || Raw.Count == 0)
                return resultCollection;
            Data info;
            foreach (var keyValuePair in Raw)
            {
                // Null entries, such as a missing sequence number, are skipped and produce no key.
                if (keyValuePair.Value.HasValue)
                {
                    info = keyValuePair.Value.Value;

                    if (info.Text != null && info.Value != null)
                    {
                        resultCollection.Add(new KeyValuePair<string, string>(keyValuePair.Key, info.Value.ToString()));

                        // A "_Text" key is added only when the text differs from the value, e.g.
                        // BatteryLevel Value 1, Text "OK" gives "BatteryLevel" and
                        // "BatteryLevel_Text".
                        if (!info.Text.Equals(info.Value.ToString()))
                        {
                            resultCollection.Add(new KeyValuePair<string, string>(keyValuePair.Key + "_Text", info.Text));
                        }
                    }
                    else if (info.Value != null)
                    {
                        resultCollection.Add(new KeyValuePair<string, string>(keyValuePair.Key, info.Value.ToString()));
                    }
                    else if (info.Text != null)
                    {
                        resultCollection.Add(new KeyValuePair<string, string>(keyValuePair.Key, info.Text));
                    }
                }
            }
            return resultCollection;
        }



        /// <summary>
        /// Created once and exposed read-only through Raw, so callers add entries to this same
        /// dictionary and never replace it.
        /// </summary>
        private readonly IDictionary<string, Data?> _raw = new Dictionary<string, Data?>();
    }

    
}
