/*
 * Abstract base for WCF REST services: each call gets a fresh instance, calls are not run
 * concurrently within an instance, and ASP.NET compatibility mode is required. Subclasses log each
 * request in a set order. They call LogServiceRequestInitialized on entry and capture DateTime.Now
 * as the start time. They then call either LogServiceRequestCompleted or LogServiceRequestFailed
 * with that time and the same parameters. All three methods render parameters through
 * GetParametersString.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Helpers;
using WelreRel.Common.REST;

namespace WelreRel.Server.RESTServices
{

	/// <summary>
	/// Base class containing generic service methods, all services must inherit from this class.
	/// </summary>
	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.PerCall, UseSynchronizationContext = false)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
	public abstract class ServiceShell
    {

        /// <summary>
        /// Chooses the completion wording: Array treats returnedValue as a count ("N entities
        /// returned"), Value prints it as the returned value, and None ignores it.
        /// </summary>
        protected enum ReturnType { 
            Array,
            Value,
            None
        }

		/// <summary>
		/// Wraps each element in brackets, joins them with ", " and recurses into nested object
		/// arrays. For example {5, null, new object[]{"a", 2}} gives "[5], [NULL], [[a], [2]]". An
		/// empty array gives an empty string.
		/// </summary>
		private string GetParametersString(object[] parameters)
		{
            
			var returnValue = string.Empty;

			// An element whose ToString throws produces an error text in place of the parameter
			// list, so the logging call itself does not fail.
			try
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					if (!(parameters[i] is object[]))
					{
						// The first element assigns instead of appending, so the result has no
						// leading separator.
						if (i > 0)
						{
							returnValue += ", [" + (parameters[i] == null ? "NULL" : parameters[i].ToString()) + "]";
						}
						else
						{
							returnValue = "[" + (parameters[i] == null ? "NULL" : parameters[i].ToString()) + "]";
						}
					}
					else
					{
						if (i > 0)
						{
							returnValue += ", [" + (parameters[i] == null ? "NULL" : GetParametersString(parameters[i] as object[])) + "]";
						}
						else
						{
							returnValue = "[" + (parameters[i] == null ? "NULL" : GetParametersString(parameters[i] as object[])) + "]";
						}

					}
				}
			}
			catch (Exception ex)
			{
				return "Failed to get parameters string. " + ex.Message;
			}

			return returnValue;
		}

		protected void LogServiceRequestInitialized(MethodBase loggedMethod, params object[] parameters)
		{
			// Returns before any string building when debug logging is off, so these calls cost
			// little in that case.
			if (!LogHelper.DebugLogging)
				return;

            string logStr;
            // The count only picks singular or plural wording; the whole array is always passed to
            // GetParametersString.
            if (parameters.Length == 0)
			{
                logStr = string.Format("Servicing request for {0}.", loggedMethod.Name);
			}
			else if (parameters.Length == 1)
			{
                logStr = string.Format("Servicing request for {0} with parameter {1}.", loggedMethod.Name, GetParametersString(parameters));
			}
			else
			{
                logStr = string.Format("Servicing request for {0} with parameters {1}.", loggedMethod.Name, GetParametersString(parameters));
			}

			LogHelper.Logger.LogDebug("RESTServices - Service Request", logStr);
		}

        /// <summary>
        /// Only logs when debug logging is on. The meaning of returnedValue depends on r, so the
        /// caller passes a count for Array results.
        /// </summary>
        protected void LogServiceRequestCompleted(MethodBase loggedMethod, DateTime initiated, ReturnType r, object returnedValue, params object[] parameters)
		{
			if (!LogHelper.DebugLogging)
				return;

            string logStr;
            if (parameters.Length == 0)
            {
                if (r == ReturnType.None)
                    logStr = string.Format("Request completed for {0}. No value returned.", loggedMethod.Name);
                else if (r == ReturnType.Array)
                    logStr = string.Format("Request completed for {0}. {1} entities returned.", loggedMethod.Name, returnedValue);
                else
                    logStr = string.Format("Request completed for {0}. Value of {1} returned.", loggedMethod.Name, returnedValue);
            }
			else if (parameters.Length == 1)
			{
                if (r == ReturnType.None)
                    logStr = string.Format("Request completed for {0} with parameter {1}. No value returned.", loggedMethod.Name, GetParametersString(parameters));
                else if (r == ReturnType.Array)
                    logStr = string.Format("Request completed for {0} with parameter {1}. {2} entities returned.", loggedMethod.Name, GetParametersString(parameters), returnedValue);
                else
                    logStr = string.Format("Request completed for {0} with parameter {1}. Value of {2} returned.", loggedMethod.Name, GetParametersString(parameters), returnedValue);
			}
			else
			{
                if (r == ReturnType.None)
                    logStr = string.Format("Request completed for {0} with parameters {1}. No value returned.", loggedMethod.Name, GetParametersString(parameters));
                else if (r == ReturnType.Array)
                    logStr = string.Format("Request completed for {0} with parameters {1}. {2} entities returned.", loggedMethod.Name, GetParametersString(parameters), returnedValue);
                else
                    logStr = string.Format("Request completed for {0} with parameters {1}. Value of {2} returned.", loggedMethod.Name, GetParametersString(parameters), returnedValue);
			}

            LogHelper.Logger.LogDebug("RESTServices - Service Request", logStr);

			// Elapsed time is the tick difference from DateTime.Now, so initiated must also come
			// from DateTime.Now and not from UtcNow. For example, 15,000,000 ticks is 1500 ms. It
			// is logged under its own category.
			logStr = string.Format("Request completed for {0} took {1} ms.", loggedMethod.Name, (new TimeSpan(DateTime.Now.Ticks - initiated.Ticks)).TotalMilliseconds);
			LogHelper.Logger.LogDebug("RESTServices - Service Request Exec Time", logStr);
		}

        /// <summary>
        /// Unlike the other two methods, the error entry with the message and stack trace is
        /// written even when debug logging is off.
        /// </summary>
        protected void LogServiceRequestFailed(MethodBase loggedMethod, DateTime initiated, Exception ex, params object[] parameters)
		{
			string logStr;
			if (parameters.Length == 0)
			{
                logStr = string.Format("Request failed for {0}.\r\nException: {1}. \r\nStackTrace: {2}", loggedMethod.Name, ex.Message, ex.StackTrace);
			}
			else if (parameters.Length == 1)
			{
                logStr = string.Format("Request failed for {0} with parameter {1}.\r\nException: {2} \r\nStackTrace: {3}", loggedMethod.Name, GetParametersString(parameters), ex.Message, ex.StackTrace);
			}
			else
			{
                logStr = string.Format("Request failed for {0} with parameters {1}.\r\nException: {2}\r\nStackTrace: {3}", loggedMethod.Name, GetParametersString(parameters), ex.Message, ex.StackTrace);
			}

			LogHelper.Logger.LogError("RESTServices - Service Request", logStr);

			// Only the timing line depends on debug logging.
			if (LogHelper.DebugLogging)
			{
				logStr = string.Format("Request completed for {0} faled after {1} ms.", loggedMethod.Name, (new TimeSpan(DateTime.Now.Ticks - initiated.Ticks)).TotalMilliseconds);
				LogHelper.Logger.LogDebug("RESTServices - Service Request Exec Time", logStr);
			}
		}
    }
}
