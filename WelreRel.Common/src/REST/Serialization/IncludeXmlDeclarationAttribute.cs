/*
 * Marks a service operation so that its replies start with an XML declaration; WCF applies
 * attributes that implement IOperationBehavior when they are placed on operation methods.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System;

namespace WelreRel.Common.Rest.Serialization
{
    public class IncludeXmlDeclarationAttribute : Attribute, IOperationBehavior
    {
        #region IOperationBehavior Members

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters){ }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation){ }

        /// <summary>
        /// This wraps the formatter already assigned rather than replacing it, so normal reply
        /// serialization still runs and only the declaration is added. The other three members are
        /// empty, which leaves client behavior and bindings untouched.
        /// </summary>
        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Formatter = new XmlDeclarationMessageFormatter(dispatchOperation.Formatter);
        }

        public void Validate(OperationDescription operationDescription){ }

        #endregion IOperationBehavior Members
    }
}
