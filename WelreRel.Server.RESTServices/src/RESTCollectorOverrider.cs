/*
 * Lets the data collection layer skip the network for addresses that point back at this server's
 * own REST service. EligableForOverride decides whether an address loops back. A localhost host
 * counts unless the path names a web page, and a local IP counts only when its port equals the
 * configured RESTServicePort setting. GetDataFromSource then passes the address to
 * UriTemplateInvoker against the IRESTService contract and the held service instance. It wraps the
 * returned bytes as text in a CollectorResult.
 */
using System;
using System.Linq;
using System.Text;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;
using WelreRel.Common.Reflection;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.DataCollection;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;

namespace WelreRel.Server.RESTServices
{
    /// <summary>
    /// The data source argument of EligableForOverride is not consulted; only the address decides.
    /// </summary>
    public sealed class RESTCollectorOverrider : ICollectorOverrider
    {
        private readonly IRESTService _svc;
        private readonly string[] _pageIndicators = { ".html", ".htm", ".jsp", ".asp", ".aspx", ".xhtml" };

        public RESTCollectorOverrider(IRESTService svc)
        {
            _svc = svc;
        }

        public bool EligableForOverride(DataSource ds, Uri address)
        {
            if (IsLoopbackRequest(WelreRel.Server.BusinessAccess.BusinessInstances.SystemSetting, address))
                return true;

            return false;
        }

        public CollectorResult GetDataFromSource(Uri address)
        {
            // A null response becomes a NoData result rather than an error.
            var response = UriTemplateInvoker.InvokeRESTCallByUriTemplate(address.ToString(), typeof(IRESTService), _svc);
            if (response != null)
            {
                return new CollectorResult
                {
                    Data = Encoding.GetEncoding(1252).GetString(response),
                    Status = CollectorStatus.ExecutedFully
                };
            }
            return new CollectorResult { Data = null, Status = CollectorStatus.NoData };
        }

        private bool IsLoopbackRequest(WelreRel.Server.BusinessAccess.SettingsAccess.SystemSettingEntity settingsAccess, Uri address)
        {
            // The localhost branch ignores the port entirely, so any port on localhost qualifies
            // as long as the path has no page extension.
            if (address.Host == "localhost" && !ContainsFileAddress(address))
                return true;

            if (NetworkHelper.IsLocalIpAddress(address.Host))
            {
                // A missing setting, a null value, or a value that does not parse as Int32 each
                // make the address non-loopback.
                var portValue = settingsAccess.GetSystemSettingByName("RESTServicePort");
                if (portValue == null || portValue.Value == null)
                    return false;

                Int32 port;
                if (!Int32.TryParse(portValue.Value.ToString(), out port))
                    return false;

                return (port == address.Port);
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified URI contains file address.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns></returns>
        private bool ContainsFileAddress(Uri uri)
        {
            // Only a null uri reaches this throw; every other address is handed to the page check.
            if (uri == null)
              throw new ArgumentNullException("uri");

            return ContainsPageIndicators(uri);
        }

        /// <summary>
        /// Contains Page Indicators
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private bool ContainsPageIndicators(Uri uri)
        {
            // The path is lowercased first, so "/Index.HTML" matches ".html" at index 6. The check
            // uses "> 0" because an absolute path starts with "/", so a match can never sit at
            // index 0. ".htm" also matches inside ".html".
            var absolutePath = uri.AbsolutePath.ToLower();
            return _pageIndicators.Any(pageIndicator => absolutePath.IndexOf(pageIndicator, StringComparison.Ordinal) > 0);
        }

    }
}
