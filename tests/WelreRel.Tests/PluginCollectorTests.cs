using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using WelreRel.Common.Contracts.REST;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.RESTSimplified;
using WelreRel.Common.Serialization;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.RESTServices;
using Xunit;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Tests
{
    /// <summary>
    /// The plugins handed to PluginHost as the invocation service hands it the assemblies of
    /// Plugins/, each with its .dll.config written beside its DLL, and called as the invocation
    /// loop, the execution queue and RESTData call them. The plugins that call the REST service get
    /// it on a free loopback port. Each test ends by handing PluginHost an assembly without plugins.
    /// </summary>
    public class PluginCollectorTests
    {
        private static void WithPlugin(Assembly plugin, string config, Action calls)
        {
            File.WriteAllText(plugin.Location + ".config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration>" + config + "</configuration>");
            try
            {
                PluginHost.PluginAssemblies = new List<Assembly> { plugin };
                calls();
            }
            finally
            {
                PluginHost.PluginAssemblies = new List<Assembly> { typeof(PluginCollectorTests).Assembly };
            }
        }

        private static string AppSettings(params object[] keysAndValues)
        {
            string adds = "";
            for (int i = 0; i < keysAndValues.Length; i += 2)
                adds += string.Format("<add key=\"{0}\" value=\"{1}\" />", keysAndValues[i], keysAndValues[i + 1]);
            return "<appSettings>" + adds + "</appSettings>";
        }

        private static void WithRESTService(Action<int> calls)
        {
            FrameworkServiceTests.OnOwnThread(() =>
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                var host = new WebServiceHost(typeof(RESTData), new Uri("http://127.0.0.1:" + port));
                host.AddServiceEndpoint(typeof(IRESTService), new WebHttpBinding(), "");
                host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new RESTUserPassValidator();
                host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                host.Description.Behaviors.Find<ServiceDebugBehavior>().HttpHelpPageEnabled = false;
                host.Open();
                try
                {
                    calls(port);
                }
                finally
                {
                    host.Close();
                }
            });
        }

        private static int SaveValueInjectedDataSource()
        {
            return DataCollection.BusinessInstances.DataSource.SaveDataSource(new DataSource { Name = "Checked " + Guid.NewGuid(), TypeName = "ValueInjected", SourceType = DataSourceType.ValueInjected, Enabled = true,
                ExpirationLimit = TimeSpan.FromHours(1), Polling = new DataSourcePollingConfiguration { Type = DataSourcePollScheduleType.Undefined } });
        }

        private static string LastValue(int dataSourceId)
        {
            return DataCollection.BusinessInstances.DataSource.GetDataSourceById(dataSourceId, true).LastValue?.Value;
        }

        /// <summary>
        /// The checked address answers on port 80 (a listener of the test's own on the loopback).
        /// </summary>
        [Fact]
        public void OnlineCheckerStoresTheResultOfTheCheckInItsDataSourceThroughTheRESTService()
        {
            int id = SaveValueInjectedDataSource();
            var web = new TcpListener(IPAddress.Loopback, 80);
            web.Start();
            try
            {
                WithRESTService(port => WithPlugin(typeof(WelreRel.Server.Plugins.OnlineChecker.Plugin).Assembly,
                    AppSettings("CheckedAddress", "127.0.0.1", "MaxLoopCount", "5", "ValueWhenConnected", "1", "ValueWhenDisconnected", "0",
                                "TargetDataSource", id, "RESTUser", "user", "RESTPass", "pass", "RESTPort", port),
                    () => PluginHost.InvocationLoop.OnLoop()));
            }
            finally
            {
                web.Stop();
            }
            Assert.Equal("1", LastValue(id));
        }

        [Fact]
        public void PingCheckerStoresTheResultOfEachPingInItsDataSourceThroughTheRESTService()
        {
            int id = SaveValueInjectedDataSource();
            WithRESTService(port => WithPlugin(typeof(WelreRel.Server.Plugins.PingChecker.Plugin).Assembly,
                "<configSections><section name=\"welreRel.pingCheckerPlugin\" type=\"WelreRel.Server.Plugins.PingChecker.Configuration.PingTargetsSection, WelreRel.Server.Plugins.PingChecker\" /></configSections>" +
                "<welreRel.pingCheckerPlugin><pingTargets><add targetName=\"Loopback\" pingedAddress=\"127.0.0.1\" pingIntervalMs=\"1000\" pingTtl=\"1000\" valueWhenReached=\"1\" valueWhenNotReached=\"0\" " +
                string.Format("targetDataSourceId=\"{0}\" restUser=\"user\" restPass=\"pass\" restPort=\"{1}\" /></pingTargets></welreRel.pingCheckerPlugin>", id, port),
                () => SpinWait.SpinUntil(() => LastValue(id) != null, 10000)));
            Assert.Equal("1", LastValue(id));
        }

        /// <summary>
        /// The second server is a listener of the test's own: its device 5 of group 2, and the answer OK to a command.
        /// </summary>
        [Fact]
        public void RESTSlaveCollectorMergesTheSecondServersDevicesAndForwardsTheirCommands()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var second = new HttpListener();
            second.Prefixes.Add(address + "/");
            second.Start();
            var requested = new List<string>();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = second.GetContext();
                        requested.Add(context.Request.Url.PathAndQuery);
                        byte[] answer = context.Request.Url.AbsolutePath == "/devices"
                            ? EntitySerializer.ToByteArray(new List<RESTDevice> { new RESTDevice { ID = 5, GroupID = 2, Name = "Remote" } }) : Encoding.UTF8.GetBytes("OK");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            try
            {
                WithPlugin(typeof(WelreRel.Server.Plugins.RESTSlaveCollector.Plugin).Assembly, AppSettings("ServerAddress", address, "ServerUser", "user", "ServerPass", "pass"), () =>
                {
                    List<RESTDevice> devices = PluginHost.RESTInterceptor.InterceptGetDevices(new List<RESTDevice> { new RESTDevice { ID = 1, Name = "Local" } });
                    Assert.Equal(new[] { "1 Local", "100005 Remote 100002" }, devices.Select(d => d.ID + " " + d.Name + (d.GroupID > 0 ? " " + d.GroupID : "")));

                    bool intercepted;
                    Assert.Equal("OK", PluginHost.RESTInterceptor.InterceptTurnDeviceOnByDeviceId("100005", out intercepted));
                    Assert.True(intercepted);
                    Assert.Equal("/devices/5/turnon", requested.Last());
                });
            }
            finally
            {
                second.Stop();
            }
        }

        /// <summary>
        /// The action is the database's Turn On, whose name the plugin compares.
        /// </summary>
        [Fact]
        public void ScriptExecutorRunsTheDevicesScriptForACommandAndInterceptsIt()
        {
            string ran = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            WithPlugin(typeof(WelreRel.Server.Plugins.ScriptExecutor.Plugin).Assembly,
                "<configSections><section name=\"welreRel.scriptExecutorPlugin\" type=\"WelreRel.Server.Plugins.ScriptExecutor.Configuration.ListenerSection, WelreRel.Server.Plugins.ScriptExecutor\" /></configSections>" +
                "<welreRel.scriptExecutorPlugin><devices><add deviceName=\"Lamp\" onScript=\"/usr/bin/touch\" onScriptArgs=\"" + ran + "\" intercept=\"true\" waitForExit=\"true\" /></devices></welreRel.scriptExecutorPlugin>", () =>
                {
                    bool intercepted;
                    PluginHost.CommandInterceptor.InterceptPerformAction(new Device { ID = 1, Name = "Lamp" }, BusinessInstances.DeviceAction.GetDeviceActionById(2), null, "PerformedAction", out intercepted);
                    Assert.True(intercepted);
                });
            Assert.True(File.Exists(ran));
            File.Delete(ran);
        }
    }
}
