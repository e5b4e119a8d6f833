/*
 * Performs one check for a target by sending an ICMP echo. It then reports the outcome to the
 * local REST service with an HTTP GET that adds either ValueWhenReached or ValueWhenNotReached to
 * the target's data source. Any exception while pinging counts as not reached. Errors during the
 * report are written to the event log, so Ping does not throw on either path.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WelreRel.Server.Plugins.PingChecker.Engines
{
    class PingEngine
    {
        internal static void Ping(PingTargetContainer tgt)
        {
            string formattedUrl;
            string msg;

            if (PingedHostSuccessfully(tgt))
            {
                try
                {
                    formattedUrl = GetFormattedUrl(tgt, true);

                    Get(formattedUrl, tgt);
                }
                catch (Exception ex)
                {
                    msg = string.Format("Failed to notify WelreRel that address was reachable. {0}",
                        ex.Message);

                    Plugin._logWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Error, msg);
                }
            }
            else
            {
                try
                {
                    formattedUrl = GetFormattedUrl(tgt, false);

                    Get(formattedUrl, tgt);
                }
                catch (Exception ex)
                {
                    msg = string.Format("Failed to notify WelreRel that address could not be reached. {0}",
                        ex.Message);

                    Plugin._logWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Error, msg);
                }
            }
        }

        /// <summary>
        /// Example: RESTPort 8080, TargetDataSourceId 5 and a reachable host with ValueWhenReached
        /// "1" give the path datasources/5/addvalue?value=1 on port 8080. Values are inserted as
        /// given, so they must already be valid inside a query string.
        /// </summary>
        private static string GetFormattedUrl(PingTargetContainer tgt, bool reached)
        {
            return string.Format("http://localhost:{0}/datasources/{1}/addvalue?value={2}",
                tgt.RESTPort, tgt.TargetDataSourceId, reached ? tgt.ValueWhenReached : tgt.ValueWhenNotReached);
        }

        private static bool PingedHostSuccessfully(PingTargetContainer tgt)
        {
            try
            {
                Ping pingSender = new Ping();
                PingOptions options = new PingOptions();
                // DontFragment asks for the packet to be dropped instead of split, so a path that
                // would need fragmentation comes back with a failure status.
                options.DontFragment = true;

                // Create a buffer of 32 bytes of data to be transmitted.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = tgt.PingTTL;

                PingReply reply = pingSender.Send(tgt.PingAddress, timeout, buffer, options);

                // Only Success counts as reached; any other status, such as TimedOut, reports the
                // host as not reached.
                return (reply.Status == IPStatus.Success);
            }
            catch
            {
                // Any exception from creating or sending the ping, such as an unresolvable host
                // name, is treated as the host being unreachable.
                return false;
            }
        }

        private static byte[] Get(string formattedUrl, PingTargetContainer tgt)
        {
            byte[] result = null;

            HttpWebRequest req = GetWebRequest(formattedUrl, tgt);
            req.Method = "GET";

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                // The error response is closed before the exception is rethrown so its connection
                // is released; Ping then logs the exception message.
                if (ex.Response != null)
                    ex.Response.Close();
                throw;
            }
            using (resp)
            using (Stream stream = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                // The body is read completely as UTF-8 and returned as bytes.
                string Out = sr.ReadToEnd();

                result = System.Text.Encoding.UTF8.GetBytes(Out);
            }
            return result;
        }

        private static HttpWebRequest GetWebRequest(string formattedUrl, PingTargetContainer tgt)
        {
            // A fresh cookie container is created for each request, so no cookies carry over
            // between checks.
            CookieContainer cookies = new CookieContainer();
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(formattedUrl);

            // The credentials come from the target's restUser and restPass settings.
            req.Credentials = new System.Net.NetworkCredential(tgt.RESTUser, tgt.RESTPass);
            req.CookieContainer = cookies;
            req.PreAuthenticate = true;

            return req;
        }
    }
}
