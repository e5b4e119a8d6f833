/*
 * Periodically tests whether a configured host accepts TCP connections on port 80, and reports the
 * result by sending an authenticated GET to a local REST endpoint that adds a value to a data
 * source. Settings are read once in the constructor, and any failure there leaves the plugin
 * disabled. OnLoop counts its calls and runs the check on the first call and then once every
 * MaxLoopCount + 1 calls. Outcomes and errors are written to the Windows event log through
 * EventLogWriter.
 */
using System;
using System.Linq;
using System.Text;
using WelreRel.Server.Plugins.Interfaces;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Configuration;
using System.Reflection;
using WelreRel.Server.Plugins.OnlineChecker.Diagnostics;

namespace WelreRel.Server.Plugins.OnlineChecker
{
    [ServerPlugIn("Checks for connectivity regular intervals.")]
    public class Plugin : IInvocationLoopListener
    {

        #region Private fields
        private readonly string _checkedAddress;
        private readonly bool _enabled;
        private readonly int _maxLoopCount;
        private readonly string _valueWhenConnected;
        private readonly string _valueWhenDisconnected;
        private readonly int _dataSourceId;
        private readonly string _restUser;
        private readonly string _restPass;
        private readonly string _restPort;
        /// <summary>
        /// Number of OnLoop calls since the last check; a check runs only when this is 0.
        /// </summary>
        private int _loopCount = 0;
        /// <summary>
        /// Placeholders are filled by GetFormattedUrl in order: REST port, data source id, then the
        /// value to add.
        /// </summary>
        private const string DATA_SOURCE_PATH = "http://localhost:{0}/datasources/{1}/addvalue?value={2}";
        #endregion

        #region Constructor
        public Plugin()
        {
            //Load settings from app.config
            try
            {
                // Opens the .config file beside this plugin's own assembly rather than the host
                // executable's.
                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
                _checkedAddress = config.AppSettings.Settings["CheckedAddress"].Value;
                // A missing key makes the indexer return null, so .Value throws, and int.Parse
                // throws on non-numeric text; both land in the catch and disable the plugin.
                _maxLoopCount = int.Parse(config.AppSettings.Settings["MaxLoopCount"].Value);
                _valueWhenConnected = config.AppSettings.Settings["ValueWhenConnected"].Value;
                _valueWhenDisconnected = config.AppSettings.Settings["ValueWhenDisconnected"].Value;
                _dataSourceId = int.Parse(config.AppSettings.Settings["TargetDataSource"].Value);
                _restUser = config.AppSettings.Settings["RESTUser"].Value;
                _restPass = config.AppSettings.Settings["RESTPass"].Value;
                _restPort = config.AppSettings.Settings["RESTPort"].Value;
                _enabled = _checkedAddress != null;
            }
            catch
            {
                _enabled = false;
            }

            if (_enabled)
                EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Information, "Starting plugin OnlineChecker");
            else
                EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Warning, "Plugin OnlineChecker could not be started due to invalid configuration data.");
        }
        #endregion

        #region ILoopListener methods
        /// <summary>
        /// Returns at once when disabled, so a bad configuration leads to no checks and no REST
        /// calls.
        /// </summary>
        public void OnLoop()
        {
            if (!_enabled)
                return;

            if (_loopCount == 0)
            {
                CheckConnectivity();
            }

            _loopCount++;

            // Example with MaxLoopCount 3: the check runs at count 0, then counts 1, 2 and 3 pass,
            // 4 exceeds 3 and resets to 0, so the check repeats every 4 calls; with 0 it runs on
            // every call.
            if (_loopCount > _maxLoopCount)
                _loopCount = 0;
        }
        #endregion

        #region Private REST methods
        /// <summary>
        /// The response body is read as UTF-8 and returned as bytes, but CheckConnectivity discards
        /// them; only whether the call throws matters.
        /// </summary>
        private byte[] Get(string url)
        {
            Byte[] result = null;

            HttpWebRequest req = GetWebRequest(url);
            req.Method = "GET";
            // GetResponse throws a WebException for error statuses and network failures, and the
            // caller catches it.
            HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            Stream respStream = resp.GetResponseStream();
            StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
            String resultString =  reader.ReadToEnd();
            result = Encoding.UTF8.GetBytes(resultString);

            resp.Close();
            reader.Close();
            return result;
        }

        private string GetFormattedUrl(string value)
        {
            return String.Format(DATA_SOURCE_PATH, _restPort, _dataSourceId, value);
        }

        private HttpWebRequest GetWebRequest(string url)
        {
            CookieContainer cookieContainer = new CookieContainer();
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Credentials = new NetworkCredential(_restUser, _restPass);
            request.CookieContainer = cookieContainer;
            // Sends the credentials with the first request instead of waiting for an
            // authentication challenge.
            request.PreAuthenticate = true;
            return request;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reports exactly one of the two configured values per check; a failed report is logged as
        /// an error and swallowed so later loops keep running.
        /// </summary>
        private void CheckConnectivity()
        {
            //Check connectivity
            if (ConnectionExists)
            {
                 EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Information, "Verified connection.");
                try
                {
                    String url = GetFormattedUrl(_valueWhenConnected);
                    this.Get(url);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Failed to notify WelreRel that address was reachable. {0}", ex.Message);
                    EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Error, msg);
                }
            }
            else
            {
                EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Warning, "No connection.");
                try
                {
                    String url = GetFormattedUrl(_valueWhenDisconnected);
                    this.Get(url);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Failed to notify WelreRel that address could not be reached. {0}", ex.Message);
                    EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Error, msg);
                }
            }
        }
        #endregion    

        #region Private Properties
        private bool ConnectionExists
        {
            get
            {
                try
                {
                    // The constructor resolves the host and connects synchronously, so this blocks
                    // the loop until it connects or fails; any exception, including a failed DNS
                    // lookup, counts as no connection.
                    TcpClient tc = new TcpClient(_checkedAddress, 80);
                    tc.Close();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        #endregion

    }
}
