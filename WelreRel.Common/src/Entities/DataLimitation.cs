/*
 * Holds a data limitation as a type plus one string, LimitationDataString, which is what the data
 * contract carries. LimitationData converts between that string and a typed value: an Int32 count
 * for MaxCount or a TimeSpan for Timespan, with the conversion chosen by LimitationType.
 */
using System;
using System.Runtime.Serialization;

using WelreRel.Common.Exceptions;

namespace WelreRel.Common.Entities
{
    /// <summary>
    /// A data limitation.
    /// </summary>
    [DataContract(Name = "DataLimitation", Namespace = "http://WelreRel.Common/Entities/2010/01")]
    public class DataLimitation
    {
        #region Members

        private DataLimitationType _limitationType;
        /// <summary>
        /// The limitation type.
        /// </summary>
        [DataMember(IsRequired = false, Name = "LimitationType")]
        public DataLimitationType LimitationType
        {
            get { return _limitationType; }
            set { _limitationType = value; }
        }

        private string _limitationDataString;
        /// <summary>
        /// The limitation data as a string to store in the database.
        /// </summary>
        [DataMember(IsRequired = false, Name = "LimitationData")]
        public string LimitationDataString
        {
            get { return _limitationDataString; }
            set { _limitationDataString = value; }
        }
        /// <summary>
        /// Gets or sets the limitation data.
        /// </summary>
        public object LimitationData
        {
            get
            {
                // The stored string is read according to LimitationType, so the type has to match
                // the kind of string that was stored.
                switch (LimitationType)
                {
                    case DataLimitationType.Undefined:
                        return null;
                    case DataLimitationType.MaxCount:
                        // A missing or empty string reads as a count of 0; any other text goes to
                        // Int32.Parse, which throws on text that is not an integer.
                        if (String.IsNullOrEmpty(LimitationDataString))
                            return 0;
                        return Int32.Parse(LimitationDataString);
                    case DataLimitationType.Timespan:
                        string s = LimitationDataString;
                        if (s == null)
                            return null;
                        // Only strings with the TimeSpan: prefix are parsed. For example,
                        // TimeSpan:01:30:00 is stripped to 01:30:00 and yields 1 hour 30 minutes,
                        // while text without the prefix reads as null.
                        if (s.StartsWith("TimeSpan:"))
                        {
                            s = s.Substring("TimeSpan:".Length);
                            return TimeSpan.Parse(s);
                        }
                        else
                            return null;
                    default:
                        throw new EntityDataException(String.Format("Unsupported type of storage limit type, {0}.", LimitationDataString));
                }
            }
            set
            {
                if (value == null)
                {
                    LimitationDataString = null;
                    LimitationType = DataLimitationType.Undefined;
                    return;
                }
                
                // For TimeSpan and Int32 values only the string is written and LimitationType
                // keeps its current value, so a later read returns the value only if the type is
                // Timespan or MaxCount respectively; any other value type throws
                // ArgumentException.
                if (value is TimeSpan)
                {
                    string s = "TimeSpan:" + ((TimeSpan)value).ToString();
                    LimitationDataString = s;
                    return;
                }
                
                if (value is Int32)
                {
                    LimitationDataString = value.ToString();
                    return;
                }
                
                throw new ArgumentException(String.Format("Unsupported type of limitation data, {0}.", value));
            }
        }
        #endregion
    }
}
