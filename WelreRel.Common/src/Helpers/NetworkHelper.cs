/*
 * Decides whether a host name or address refers to this machine. It returns true if any resolved
 * address is loopback or equals one of the local host name's addresses. Any resolution error gives
 * false.
 */
using System;
using System.Net;

namespace WelreRel.Common.Helpers
{
    public static class NetworkHelper
    {
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress hostIP in hostIPs)
                {
                    // Loopback addresses count as local without comparing against the local list.
                    if (IPAddress.IsLoopback(hostIP)) return true;
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
