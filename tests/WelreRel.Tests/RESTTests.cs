/*
 * Starts the REST service in-process on a free loopback port behind a custom user-name validator
 * and calls it over HTTP. It also exercises two in-process routes to the same service: the central
 * hub callback, which relays a request together with its Authorization header, and a data source
 * collector whose address points at the service itself. WithRESTService is shared with the plugin
 * tests that need the service running. Tests save a device with a unique name and then search the
 * answers for that name.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Xml.Linq;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.DataSources.Xml;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.DataCollection.Collectors;
using WelreRel.Server.BusinessAccess.DataCollection.Factories;
using WelreRel.Server.CentralHubServices;
using WelreRel.Server.RESTServices;
using Xunit;

namespace WelreRel.Tests
{
    /// <summary>
    /// The REST service (024) on the test database, hosted as the Linux host (012) hosts it, and
    /// the two in-process callers: the central hub's relay (021) and the loopback collector. The
    /// REST user is the seeded user / pass.
    /// </summary>
    public class RESTTests
    {
        /// <summary>
        /// Returns the Guid-suffixed name rather than an id, because the answers are searched for
        /// the name.
        /// </summary>
        private static string SaveDevice()
        {
            var device = new Device { Name = "Lamp " + Guid.NewGuid(), DeviceCode = "123:2", Type = new DeviceType { ID = 2, IsLightweight = true },
                                      Mode = new DeviceMode { ID = 2, IsLightweight = true }, DayRule = DayRule.Normal, Enabled = true };
            BusinessInstances.Device.SaveDevice(device, false);
            return device.Name;
        }

        /// <summary>
        /// RESTData hosted as the hosts host it, on a free loopback port handed to the calls.
        /// </summary>
        internal static void WithRESTService(Action<int> calls)
        {
            // The host is opened, used and closed on the thread of its own that OnOwnThread
            // provides, and the calls run on that same thread.
            FrameworkServiceTests.OnOwnThread(() =>
            {
                var address = new Uri(FrameworkServiceTests.FreeLoopbackAddress());
                var host = new WebServiceHost(typeof(RESTData), address);
                host.AddServiceEndpoint(typeof(IRESTService), new WebHttpBinding(), "");
                host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new RESTUserPassValidator();
                // The validator set above takes effect only together with the Custom validation
                // mode.
                host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                host.Description.Behaviors.Find<ServiceDebugBehavior>().HttpHelpPageEnabled = false;
                host.Open();
                try
                {
                    calls(address.Port);
                }
                finally
                {
                    // Closed in finally, so a failed assert inside the calls still releases the
                    // host and its port.
                    host.Close();
                }
            });
        }

        [Fact]
        public void DevicesAnswerXmlToTheRESTUserAndRefuseACallerWithoutCredentials()
        {
            string name = SaveDevice();
            WithRESTService(port =>
            {
                string address = "http://127.0.0.1:" + port;
                // With the seeded credentials, the device list is expected as XML whose root
                // element is ArrayOfRESTDevice.
                var devices = XDocument.Parse(new WebClient { Credentials = new NetworkCredential("user", "pass") }.DownloadString(address + "/devices"));
                Assert.Equal("ArrayOfRESTDevice", devices.Root.Name.LocalName);
                Assert.Contains(name, devices.ToString());

                // Without credentials the call throws, and the 401 status is read from the
                // exception's response.
                var refused = Assert.Throws<WebException>(() => new WebClient().DownloadString(address + "/devices"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);

                var client = new WebClient();
                // A Basic header whose payload is not valid base64 is also expected to give 401
                // rather than some other error.
                client.Headers[HttpRequestHeader.Authorization] = "Basic not base64";
                refused = Assert.Throws<WebException>(() => client.DownloadString(address + "/devices"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            });
        }

        [Fact]
        public void HubRelayAnswersWithTheRESTServiceOnlyWithTheRESTUsersCredentials()
        {
            string name = SaveDevice();
            // The first RESTData (its static constructor) gives the hub's relays the REST service.
            new RESTData();
            var callback = new CentralHubCallback();

            // The header is Basic followed by the base64 of "user:pass". The relay returns the
            // REST answer as bytes, which contain the saved device's name.
            byte[] answer = callback.GetRequestReceived("10.0.0.1", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pass")), null, "http://hub.example/devices", null);
            Assert.Contains(name, Encoding.UTF8.GetString(answer));
            // A wrong password and an undecodable header are both expected to yield an empty byte
            // array, not an exception.
            Assert.Empty(callback.GetRequestReceived("10.0.0.1", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:wrong")), null, "http://hub.example/devices", null));
            Assert.Empty(callback.GetRequestReceived("10.0.0.1", "Basic not base64", null, "http://hub.example/devices", null));
        }

        /// <summary>
        /// A data source on the server's own REST address is read from the REST service in-process
        /// (nothing listens on port 1).
        /// </summary>
        [Fact]
        public void LoopbackDataSourceIsCollectedFromTheRESTServiceInProcess()
        {
            // Constructed first so that RESTData's static setup has run before the collector looks
            // for the service.
            new RESTData();
            // Nothing listens on port 1, so a value can only arrive through the in-process route.
            // The XPath uses local-name() to ignore namespaces and picks the Name of the first
            // RESTScenario.
            var ds = new StandardXmlDataSource { ID = 10, TypeName = "XmlFile_Simple", SourceType = DataSourceType.XML, DeleteWhenRead = false, Address = new Uri("http://localhost:1/scenarios"),
                                                 ValueLocatorType = XmlDataLocatorType.XPath, ValueXPath = "//*[local-name()='RESTScenario'][1]/*[local-name()='Name']", ValueDateSrc = DataSourceValueDateSourceType.FileRead };

            AbstractCollector collector = CollectorFactory.CreateCollector(ds);
            Assert.True(collector.Collect());
            // Single also checks that exactly one value was collected; the first scenario in the
            // test database is expected to be AllAuto.
            Assert.Equal("AllAuto", Assert.Single(collector.GetCollectedValues()).Value);
        }
    }
}
