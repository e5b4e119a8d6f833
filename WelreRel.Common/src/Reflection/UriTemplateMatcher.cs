/*
 * Routes a request URL to a method of a service contract by trying each WebGet method's URI
 * template in turn. It then turns the values bound from the URL into an argument array for
 * invoking that method through reflection. The set returned by FindMatchingReflectionSet carries
 * both the method and its UriTemplateMatch, whose bound variables can be passed to
 * AdaptParametersForMethodCall.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.ServiceModel.Web;


namespace WelreRel.Common.Reflection
{    
    public class UriTemplateMatcher
    {        
        public struct MatchingReflectionSet
        {
            public MethodInfo MatchingMethod;
            public UriTemplateMatch MatchingTemplate;
        }

        private static Uri GetBaseUri(Uri fullUri)
        {
            return new Uri(fullUri.OriginalString.Substring(0, fullUri.OriginalString.Length - fullUri.PathAndQuery.Length));
        }

        public static MatchingReflectionSet? FindMatchingReflectionSet(string fullUri, Type contractType)
        {
            // Only methods marked with WebGet are tried, in the order GetMethods returns them.
            // When templates overlap, that order decides which method wins.
            var methodSet = contractType.GetMethods().Where(m => m.GetCustomAttributes(typeof(WebGetAttribute), true).Length > 0).GetEnumerator();
            Uri uri = new Uri(fullUri);
            Uri rootUri = GetBaseUri(uri);

            while (methodSet.MoveNext())
            {
                WebGetAttribute wga = (WebGetAttribute)methodSet.Current.GetCustomAttributes(typeof(WebGetAttribute), true).First();
                var uriTemplate = wga.UriTemplate;

                UriTemplate template = new UriTemplate(uriTemplate);
                // Match returns null when the URL does not fit this template, and the loop then
                // moves on to the next method.
                var templateMatch = template.Match(rootUri, uri);

                if (templateMatch != null)
                {
                    return new MatchingReflectionSet()
                                       {
                                           MatchingMethod = methodSet.Current,
                                           MatchingTemplate = templateMatch
                                       };
                }
            }

            // No WebGet template matched, so the nullable struct is returned empty.
            return null;
        }

        /// <summary>
        /// Builds one argument per method parameter, in declaration order, so the array lines up
        /// with the method's signature when it is invoked.
        /// </summary>
        public static object[] AdaptParametersForMethodCall(MethodInfo methodInfo, NameValueCollection parameters)
        {
            var arguments = new List<Object>();
            var methodParams = methodInfo.GetParameters().AsEnumerable().GetEnumerator();

            while (methodParams.MoveNext())
            {
                var curParam = methodParams.Current;
                // The parameter name is upper-cased before lookup, so the collection keys must
                // already be upper case. A parameter with no matching key (a query variable left
                // out of the URL, which Mono's UriTemplate.Match does not bind) is passed as null,
                // so the remaining arguments keep their positions.
                var curParamName = curParam.Name.ToUpper();
                // Matchar parametern som heter detsamma som 
                // metodargumentet?
                if (parameters.AllKeys.Contains(curParamName))
                {                  
                    var curParamValue = parameters[curParamName];
                    var casted = ConvertToParamType(curParamValue, curParam.ParameterType);
                    arguments.Add(casted);
                }
                else
                    arguments.Add(null);
            }

            return arguments.ToArray();
        }

        /// <summary>
        /// Only int and string are handled, and any other parameter type throws
        /// NotSupportedException. Convert.ToInt32 turns "42" into 42, throws FormatException on
        /// non-numeric text, and gives 0 for null.
        /// </summary>
        private static object ConvertToParamType(string curParamValue, Type type)
        {
            if (type.Equals(typeof(int)))
                return Convert.ToInt32(curParamValue);
            if (type.Equals(typeof(string)))
                return curParamValue;

            throw new NotSupportedException();
        }
    }
}
