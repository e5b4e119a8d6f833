/*
 * Data contract for a hub request's result, with an optional string value and message, an optional
 * registration status and a result status. Each property only wraps its private field. The
 * serializer uses the DataMember names, so the wire names Msg, RegStatus and ResStatus differ from
 * the properties Message, Registration and Result.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.CentralHub.Entities
{
    [DataContract(Name = "RequestResult", Namespace = "http://WelreRel.Common/Entities/CentralHub/2010/01")]
    public class RequestResult
    {
        private string _value;
        private string _msg;
        private RegistrationStatus? _regStatus;
        private ResultStatus? _resStatus;

        [DataMember(Name = "Value", IsRequired = false)]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [DataMember(Name = "Msg", IsRequired = false)]
        public string Message
        {
            get { return _msg; }
            set { _msg = value; }
        }

        /// <summary>
        /// Nullable, so a result can leave out registration status entirely, which is different
        /// from RegistrationStatus.Unknown.
        /// </summary>
        [DataMember(Name = "RegStatus", IsRequired = false)]
        public RegistrationStatus? Registration
        {
            get { return _regStatus; }
            set { _regStatus = value; }
        }

        /// <summary>
        /// IsRequired makes deserialization throw when the ResStatus element is absent, even though
        /// the property stays nullable.
        /// </summary>
        [DataMember(Name = "ResStatus", IsRequired = true)]
        public ResultStatus? Result
        {
            get { return _resStatus; }
            set { _resStatus = value; }
        }
    }
}
