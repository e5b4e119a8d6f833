using System;
using System.Linq;
using System.Text;
using System.Net;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Helps with environment issues such as determining what platform a server is running under.
    /// </summary>
    public class EnvironmentHelper
    {
        /// <summary>
        /// Get platform.
        /// </summary>
        /// <returns></returns>
        public static String GetPlatform()
        {
            // Returns the enum name of the platform, so callers compare against names such as
            // "Unix" rather than numeric values.
            return Environment.OSVersion.Platform.ToString();
        }

        /// <summary>
        /// Returns true, if the platform is Windows.
        /// </summary>
        public static bool IsWindowsPlatform
        {
            get
            {
                // Any platform whose name does not contain "Unix" counts as Windows, so every
                // non-Unix value reports true here.
                return !Environment.OSVersion.Platform.ToString().Contains("Unix");
            }
        }

        /// <summary>
        /// Returns true, if the platform is not Windows.
        /// </summary>
        public static bool IsUnixPlatform
        {
            get
            {
                // Always the exact negation of IsWindowsPlatform, so exactly one of the two is
                // true.
                return !IsWindowsPlatform;
            }
        }

        public static IPAddress GetPublicIp()
        {

            String serviceUrl = "http://automation.whatismyip.com/n09230945.asp";

            WebClient _WebClient = new WebClient();

            UTF8Encoding _UTF8Encoding = new UTF8Encoding();

            String _PublicIPAddress = "";

            try
            {
                // The response body is decoded as UTF-8 text and is expected to hold just the
                // address.
                _PublicIPAddress = _UTF8Encoding.GetString(_WebClient.DownloadData(serviceUrl));
            }
            catch (WebException ex)
            {
                Console.Write(ex.ToString());
            }

            // Parse runs even when the download failed; with an empty string it throws instead of
            // returning null.
            IPAddress _IPAddress = IPAddress.Parse(_PublicIPAddress);

            return _IPAddress;
        }
    }
}
