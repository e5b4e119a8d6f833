using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using System.ServiceProcess;

namespace WelreRel.Server.BusinessAccess.Utils
{
    /// <summary>
    /// Retrieves useful ifnormation on state and operation properties for the system.
    /// </summary>
    public sealed class SystemUtils
    {
        /// <summary>
        /// Holds the prefixes used to match the service names that this module is interested in.
        /// </summary>
        private static readonly string[] ServicePrefixes = new string[] { "WelreRel", "Telldus" };

        /// <summary>
        /// Retrieves the status information of all services that relate to the WelreRel application.
        /// </summary>
        /// <returns>A list of the found services, with corresponding status.</returns>
        public static List<KeyValuePair> GetServicesStatus()
        {
            // Capacity 4 is only a starting size; the list grows if more matching services are
            // found.
            List<KeyValuePair> result = new List<KeyValuePair>(4);

            try
            {
                if (EnvironmentHelper.IsWindowsPlatform)
                {
                    var services = ServiceController.GetServices().AsEnumerable().GetEnumerator();
                    while (services.MoveNext())
                    {
                        // A service matches when its name starts with any prefix; the comparison
                        // is case-sensitive and a service is added once even if both prefixes
                        // match.
                        if (ServicePrefixes.Any(p => services.Current != null && services.Current.ServiceName.StartsWith(p)))
                        {
                            // Key combines display name and service name, so two services sharing
                            // a display name still get distinct keys.
                            if (services.Current != null)
                                result.Add(new KeyValuePair { Key = services.Current.DisplayName + " (" + services.Current.ServiceName + ")", Value = services.Current.Status.ToString() });
                        }
                    }
                }
                else
                {
                    // We don't support other platforms, so we're just faking this for now.
                    result.Add(new KeyValuePair { Key = "Telldus Service (TelldusService)", Value = "Running" });
                }
            }
            catch (Exception exception)
            {
                // Any failure, including one partway through enumeration, is logged and swallowed;
                // the caller receives whatever entries were collected before it.
                LogHelper.Logger.LogError("BusinessAccess - System States", String.Format("Failed to get status for services. Error: {0}", LogHelper.BuildExceptionString(exception)));
            }
            // Never null; an empty list means no matching service was found or the lookup failed.
            return result;
        }
    }
}
