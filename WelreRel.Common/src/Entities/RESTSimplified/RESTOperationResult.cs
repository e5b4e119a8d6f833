/*
 * Reports the outcome of a REST operation as a success flag plus optional info text and a string
 * return value.
 */
using System.Runtime.Serialization;

namespace WelreRel.Common.Entities.RESTSimplified
{
    [DataContract(Namespace="http://WelreRel.Common/Entities/RESTSimplified/2010/07", Name="RESTOperationResult")]
    public class RESTOperationResult
    {
        private bool successfull;
        /// <summary>
        /// IsRequired makes deserialization fail when Successfull is absent. The Order values 0, 2
        /// and 3 fix the element order, and the gap at 1 leaves no member between them.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)] public bool Successfull
        {
            get { return successfull; }
            set { successfull = value; }
        }

        private string info;
        [DataMember(Order = 2, IsRequired = false)] public string Info
        {
            get { return info; }
            set { info = value; }
        }

        private string returnValue;
        [DataMember(Order = 3, IsRequired = false)] public string ReturnValue
        {
            get { return returnValue; }
            set { returnValue = value; }
        }
    }
}
