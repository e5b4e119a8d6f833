using System;
using WelreRel.Common.Serialization;
using System.Collections.Specialized;

namespace WelreRel.Common.Reflection
{
    /// <summary>
    /// Utility methods to map HTTP requests to methods with URI templates
    /// specified in the OperationContract as a UriTemplate attribute member.
    /// </summary>
    public static class UriTemplateInvoker
    {
        /// <summary>
        /// Maps between an URI specifying REST with parameters and and instance
        /// of a class with a suitable method to invoke.  Uses the UriTemplateMatcher to do
        /// the mapping based on the specified templates, and calls the method
        /// of the class instance to obtain the return value (which might be null).
        /// The byte array from serializing the return value object (wchich must
        /// be a valid data contract in itself) is returned.
        /// </summary>
        /// <param name="contractType">
        /// The type of the interface containing the operation contracts with UriTemplate
        /// designations.
        /// </param>
        /// <param name="originalUrl">
        /// The HTTP request we are receiving, including the REST parameters specified in
        /// the URL.
        /// </param>
        /// <param name="contractInstance">
        /// The instance implementing the operation contract methods, on which the call
        /// is to be invoked.
        /// </param>
        /// <returns>
        /// The byte array to be written to the Response output stream with the HTTP headers 
        /// set correctly (content type and content length).
        /// </returns>
        public static Byte[] InvokeRESTCallByUriTemplate
            (String originalUrl, Type contractType, Object contractInstance)
        {
            // A null result means no UriTemplate of the contract matched the URL.
            UriTemplateMatcher.MatchingReflectionSet?
                    match = UriTemplateMatcher.FindMatchingReflectionSet
                        (originalUrl, contractType);

            if (match != null)
            {
                // Start by extracting the template variables
                NameValueCollection templateVariables = match.Value.MatchingTemplate.BoundVariables;
                // Converts the bound template strings into the argument types of the matched
                // method.
                Object[] functionParams = UriTemplateMatcher.AdaptParametersForMethodCall
                    (match.Value.MatchingMethod, templateVariables);

                // Exceptions thrown by the method arrive wrapped in a TargetInvocationException.
                Object functionResult = match.Value.MatchingMethod.Invoke(contractInstance, functionParams);
                if (functionResult != null)
                {
                    return EntitySerializer.ToByteArray(functionResult);
                }
                // Null is returned both for a null method result and for no matching template, so
                // callers cannot tell the two apart.
                return null;
            }

            return null;
        }
    }
}
