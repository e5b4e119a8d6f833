/*
 * Formats and writes log entries for service requests: a start entry, a completion entry with the
 * returned value and elapsed time, and a failure entry with exception details. Each logging method
 * picks a message template by how many parameters were passed (none, one, or several). The
 * completion method also picks by ReturnType. Parameters are rendered through GetParametersString.
 * Start and completion entries are written only while LogHelper.DebugLogging is set, whereas a
 * failure always produces an error entry.
 */
using System;
using System.Linq;
using System.ServiceModel;
using WelreRel.Common.Helpers;
using System.Reflection;

namespace WelreRel.Server.WCFServices
{
    public abstract class ServiceShell
    {
        #region Logging

        /// <summary>
        /// Builds a comma-separated list with each element in square brackets, recursing into
        /// nested object arrays. For example, {5, null, new object[]{"a", 2}} gives "[5], [NULL],
        /// [[a], [2]]". An empty array gives an empty string.
        /// </summary>
        private String GetParametersString(Object[] parameters)
        {
            String strParameters = String.Empty;

            // An exception here, such as one thrown by an element's ToString, is turned into the
            // returned text instead of escaping from the logging call.
            try
            {
                for (int i=0; i<parameters.Length; i++)
                {
                    // Array covariance means a string[] also matches here and is expanded element
                    // by element, while arrays of value types such as int[] fall through to
                    // ToString.
                    if (parameters[i] is object[])
                    {
                        // The first element assigns rather than appends, so the list never starts
                        // with a separator.
                        if (i > 0)
                            strParameters += ", [" + (parameters[i] == null ? "NULL" : GetParametersString(parameters[i] as object[])) + "]";
                        else
                            strParameters = "[" + (parameters[i] == null ? "NULL" : GetParametersString(parameters[i] as object[])) + "]";
                    }
                    else
                    {
                        if (i > 0)
                            strParameters += ", [" + (parameters[i] == null ? "NULL" : parameters[i].ToString()) + "]";
                        else
                            strParameters = "[" + (parameters[i] == null ? "NULL" : parameters[i].ToString()) + "]";
                    }

                }
            }
            catch (Exception ex)
            {
                return "Failed to get parameters string. " + ex.Message;
            }
            return strParameters;
        }

        /// <summary>
        /// Logs the current service request.
        /// </summary>
        /// <param name="loggedMethod">The MethodBase that is being logged.</param>
        /// <param name="parameters">1 or more parameters to log. (Optional)</param>
        protected void LogServiceRequestInitialized(MethodBase loggedMethod, params Object[] parameters)
        {
            // Returning before any formatting means disabled debug logging costs no string
            // building or ToString calls.
            if (!LogHelper.DebugLogging)
                return;

            String messageString;
            // A params call with no extra arguments arrives as an empty array, which selects the
            // wording without parameters.
            if (parameters.Length == 0)
            {
                messageString = String.Format("Servicing request for {0}.", loggedMethod.Name);
            }
            else if (parameters.Length == 1)
            {
                // The "parameter" versus "parameters" wording is the only difference between this
                // branch and the next one.
                messageString = String.Format("Servicing request for {0} with parameter {1}.", loggedMethod.Name, GetParametersString(parameters));
            }
            else
            {
                messageString = String.Format("Servicing request for {0} with parameters {1}.", loggedMethod.Name, GetParametersString(parameters));
            }

            LogHelper.Logger.LogDebug("WCFServices - Service Request", messageString);
        }

        /// <summary>
        /// Selects the completion wording only. The returned value itself is never inspected or
        /// counted.
        /// </summary>
        protected enum ReturnType
        {
            Array,
            Value,
            None
        }

        /// <summary>
        /// Logs the current service request.
        /// </summary>
        /// <param name="loggedMethod">The MethodBase that is being logged.</param>
        /// <param name="initiated">The time that the request was initiated.</param>
        /// <param name="r">The type of return value.</param>
        /// <param name="returnedValue">The value returned from the service request.</param>
        /// <param name="parameters">1 or more parameters with which the request was called with. (Optional)</param>
        protected void LogServiceRequestCompleted(MethodBase loggedMethod, DateTime initiated, ReturnType r, Object returnedValue, params Object[] parameters)
        {
            if (!LogHelper.DebugLogging)
                return;

            String messageString;
            if (parameters.Length == 0)
            {
                if (r == ReturnType.None)
                {
                    messageString = String.Format("Request completed for {0}. No value returned.", loggedMethod.Name);
                }
                else if (r == ReturnType.Array)
                {
                    // returnedValue is printed as given, so for Array the caller passes the count.
                    // For example, 12 gives "12 entities returned."
                    messageString = String.Format("Request completed for {0}. {1} entities returned.", loggedMethod.Name, returnedValue);
                }
                else
                {
                    messageString = String.Format("Request completed for {0}. Value of {1} returned.", loggedMethod.Name, returnedValue);
                }
            }
            else if (parameters.Length == 1)
            {
                // The same three ReturnType cases repeat for each parameter count, giving nine
                // templates in all.
                if (r == ReturnType.None)
                {
                    messageString = String.Format("Request completed for {0} with parameter {1}. No value returned.",
                        loggedMethod.Name, GetParametersString(parameters));
                }
                else if (r == ReturnType.Array)
                {
                    messageString = String.Format("Request completed for {0} with parameter {1}. {2} entities returned.",
                        loggedMethod.Name, GetParametersString(parameters), returnedValue);
                }
                else
                {
                    messageString = String.Format("Request completed for {0} with parameter {1}. Value of {2} returned.",
                        loggedMethod.Name, GetParametersString(parameters), returnedValue);
                }
            }
            else
            {
                if (r == ReturnType.None)
                {
                    messageString = String.Format("Request completed for {0} with parameters {1}. No value returned.",
                        loggedMethod.Name, GetParametersString(parameters));
                }
                else if (r == ReturnType.Array)
                {
                    messageString = String.Format("Request completed for {0} with parameters {1}. {2} entities returned.",
                        loggedMethod.Name, GetParametersString(parameters), returnedValue);
                }
                else
                {
                    messageString = String.Format("Request completed for {0} with parameters {1}. Value of {2} returned.",
                        loggedMethod.Name, GetParametersString(parameters), returnedValue);
                }
            }

            // Result and timing go to separate categories, so execution times can be filtered
            // apart from request details.
            LogHelper.Logger.LogDebug("WCFServices - Service Request", messageString);

            // Elapsed time is the tick difference from DateTime.Now, so initiated must also come
            // from local DateTime.Now. For example, a start at 10:00:00.000 and a finish at
            // 10:00:01.250 give 1250 ms.
            messageString = String.Format("Request completed for {0} took {1} ms.", loggedMethod.Name, new TimeSpan(DateTime.Now.Ticks - initiated.Ticks).TotalMilliseconds);

            LogHelper.Logger.LogDebug("WCFServices - Service Request Exec Time", messageString);

        }

        /// <summary>
        /// Logs the current service request.
        /// </summary>
        /// <param name="loggedMethod">The MethodBase that is being logged.</param>
        /// <param name="initiated">The time that the request was initiated.</param>
        /// <param name="ex">The exception that was thrown when the method was called.</param>
        /// <param name="parameters">1 or more parameters with which the request was called with. (Optional)</param>
        protected void LogServiceRequestFailed(MethodBase loggedMethod, DateTime initiated, Exception ex, params Object[] parameters)
        {
            // Unlike the other two methods, there is no DebugLogging check here, so a failure is
            // always formatted and logged.
            String messageString;
            if (parameters.Length == 0)
            {
                // The message and the stack trace come from the exception itself. Inner exceptions
                // are not included.
                messageString = String.Format("Request failed for {0}.\r\nException: {1}. \r\nStackTrace: {2}", loggedMethod.Name, ex.Message, ex.StackTrace);
            }
            else if (parameters.Length == 1)
            {
                messageString = String.Format("Request failed for {0} with parameter {1}.\r\nException: {2} \r\nStackTrace: {3}",
                        loggedMethod.Name, GetParametersString(parameters), ex.Message, ex.StackTrace);
            }
            else
            {
                messageString = String.Format("Request failed for {0} with parameters {1}.\r\nException: {2}\r\nStackTrace: {3}",
                        loggedMethod.Name, GetParametersString(parameters), ex.Message, ex.StackTrace);
            }

            // The error entry shares the "WCFServices - Service Request" category with the debug
            // entries, so one request's start and failure appear under the same category.
            LogHelper.Logger.LogError("WCFServices - Service Request", messageString);

            // Only the timing line depends on debug logging. The error entry above is written
            // either way.
            if (LogHelper.DebugLogging)
            {
                messageString = String.Format("Request completed for {0} faled after {1} ms.", loggedMethod.Name,
                new TimeSpan(DateTime.Now.Ticks - initiated.Ticks).TotalMilliseconds);

                LogHelper.Logger.LogDebug("WCFServices - Service Request Exec Time", messageString);
            }
        }

        #endregion
    }
}
