/*
 * Tests each server plugin by pointing PluginHost at that plugin's assembly alone, optionally
 * writing a .config file beside the assembly first. The test then drives the entry point the
 * plugin hooks: the monitored device event interceptor, a saved data source value, a raw event,
 * the command or REST interceptor, or the invocation loop. Section builds custom configuration
 * sections and AppSettings builds key/value settings. Dispose runs after every test, hands
 * PluginHost this test assembly, which has no plugins, and restores the thread culture. Results
 * are read back from the shared database, from files, or from a listener of the test's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.Entities.RESTSimplified;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Common.Serialization;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.BusinessAccess.Plugins.Engines;
using WelreRel.Wrappers.Telldus;
using Xunit;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Tests
{
    /// <summary>
    /// Each plugin is loaded alone, as the invocation loop loads Plugins/, with its configuration
    /// written beside it, and called as the invocation loop, the execution queue and RESTData call
    /// it. The plugins that call the REST service get it on a free loopback port. Each test ends by
    /// handing PluginHost an assembly without plugins.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this captures the culture before the test
        /// can change it, and Dispose puts it back.
        /// </summary>
        private readonly CultureInfo _culture = Thread.CurrentThread.CurrentCulture;

        /// <summary>
        /// Any configuration is written before PluginAssemblies is assigned, so it already sits
        /// beside the assembly when PluginHost receives it. With no config, whatever .config file
        /// is already there is left as it is.
        /// </summary>
        private static void Load(Type plugin, string config = null)
        {
            if (config != null)
                File.WriteAllText(plugin.Assembly.Location + ".config", "<configuration>" + config + "</configuration>");
            PluginHost.PluginAssemblies = new List<Assembly> { plugin.Assembly };
        }

        public void Dispose()
        {
            // Called without a config, so nothing is written beside the test assembly; only the
            // plugin list is replaced.
            Load(typeof(PluginTests));
            Thread.CurrentThread.CurrentCulture = _culture;
        }

        /// <summary>
        /// Builds one section declaration plus one collection entry. For example, assembly X,
        /// section s, type T, collection c and entry a='1' give &lt;configSections&gt;&lt;section
        /// name='s' type='X.Configuration.T, X'/&gt;&lt;/configSections&gt;&lt;s
        /// name='Test'&gt;&lt;c&gt;&lt;add a='1'/&gt;&lt;/c&gt;&lt;/s&gt;. The section handler type
        /// is thus looked for in the plugin's own assembly, under its Configuration namespace.
        /// </summary>
        private static string Section(Type plugin, string section, string sectionType, string collection, string entry)
        {
            return string.Format("<configSections><section name='{0}' type='{2}.Configuration.{1}, {2}'/></configSections><{0} name='Test'><{3}><add {4}/></{3}></{0}>",
                                 section, sectionType, plugin.Assembly.GetName().Name, collection, entry);
        }

        /// <summary>
        /// Takes keys and values alternately. For example, ("A", 1, "B", "x") gives
        /// &lt;appSettings&gt;&lt;add key="A" value="1" /&gt;&lt;add key="B" value="x"
        /// /&gt;&lt;/appSettings&gt;. With an odd count, reading the value after the last key
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static string AppSettings(params object[] keysAndValues)
        {
            string adds = "";
            for (int i = 0; i < keysAndValues.Length; i += 2)
                adds += string.Format("<add key=\"{0}\" value=\"{1}\" />", keysAndValues[i], keysAndValues[i + 1]);
            return "<appSettings>" + adds + "</appSettings>";
        }

        private static void SaveValue(int dataSourceId, string value)
        {
            // One timestamp fills both time fields, the value expires an hour later, and it is
            // saved with SourceType.REST.
            DateTime now = DateTime.Now;
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = dataSourceId, Value = value, Timestamp = now, LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.REST);
        }

        private static string LastValue(int dataSourceId)
        {
            // Returns null while the source has no value yet; the ping test polls on exactly that.
            return DataCollection.BusinessInstances.DataSource.GetDataSourceById(dataSourceId, true).LastValue?.Value;
        }

        [Fact]
        public void TwoWaySwitchHandsAListenerPressOnToTheTargetDeviceOncePerThreshold()
        {
            Load(typeof(WelreRel.Server.Plugins.TwoWaySwitch.Plugin));
            int targetId = BusinessInstances.Device.SaveDevice(new Device { Name = "Target " + Guid.NewGuid(), DeviceCode = "123:1", Type = new DeviceType { ID = 2, IsLightweight = true },
                                                                            Mode = new DeviceMode { ID = 1, IsLightweight = true }, DayRule = DayRule.Normal, Enabled = true }, false);
            // Each call parses the same raw turn-on press for house 456, unit 1, and resolves it
            // against the devices and types saved at that moment, giving a fresh event every time.
            Func<NativeDeviceEvent> press = () =>
            {
                NativeRawEvent raw = TelldusEntityMapper.ToNativeEvent("class:command;protocol:arctech;model:selflearning;house:456;unit:1;method:turnon;", DateTime.Now);
                TelldusEntityMapper.TryConvertToDeviceEvent(raw, BusinessInstances.Device.GetDevices(), BusinessInstances.DeviceType.GetDeviceTypes(), out NativeDeviceEvent evt);
                return evt;
            };

            NativeDeviceEvent first = press();
            // The first press is expected to be accepted and redirected to the target saved above,
            // whose code is 123:1, and marked as an existing device.
            Assert.True(PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(first));
            Assert.Equal("123:1", first.Device.DeviceCode);
            Assert.True(first.ExistingDevice);
            // A second press immediately afterwards falls within the threshold and is expected to
            // be refused.
            Assert.False(PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(press()));
        }

        [Fact]
        public void ResettableTimerSavesTheResetValueAfterTheTriggerValue()
        {
            // Swedish formatting uses a comma as its decimal separator, so the plugin's value and
            // time handling runs under a culture other than the invariant one.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("sv-se");
            int id = DataCollectionTests.InjectedSource(StorageLimitType.Undefined, null);
            Type plugin = typeof(WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Plugin);
            // Saving the trigger value 1 is expected to start a one-second timer, after which the
            // plugin asks for the reset value 0 to be saved.
            Load(plugin, Section(plugin, "welreRel.autoResetValuePlugin", "ResettableValueTimerSection", "dataSources",
                                 "dataSourceId='" + id + "' triggerValue='1' resetValue='0' resetTimerMs='1000' resetTimerOnNewTriggerValue='True' useExpirationSettingFromDataSource='False' specifiedExpirationTime='01:00:00'"));

            SaveValue(id, "1");
            // The plugin's time stamp has whole seconds: after a second it is later than the trigger's.
            Thread.Sleep(1300);
            // The reset value is only expected in the database once the pending request has been
            // handled on this thread.
            Assert.True(ActionRequestorEvents.ActionRequested());
            ActionRequestorEvents.HandleActionRequested();

            DataSourceValue reset = DataCollection.BusinessInstances.DataSource.GetDataSourceValueLastCollectedByDataSourceId(id, false);
            Assert.Equal("0", reset.Value);
            // The five-second window allows for the 1300 ms sleep and the whole-second timestamp.
            Assert.InRange(reset.Timestamp, DateTime.Now.AddSeconds(-5), DateTime.Now);
            // Handling the request consumes it, so none is pending afterwards.
            Assert.False(ActionRequestorEvents.ActionRequested());
        }

        [Fact]
        public void DataSourceValueWriterAppendsSavedValuesToTheFile()
        {
            Load(typeof(WelreRel.Server.Plugins.DataSourceValueWriter.Plugin));
            int id = DataCollectionTests.InjectedSource(StorageLimitType.Undefined, null);

            SaveValue(id, "21.5");

            // The path is relative, so the file lands in the working directory. The line is
            // expected to end with ;id;value and a newline; for example, source 42 gives ;42;21.5.
            string file = "datasource-" + id + ".txt";
            Assert.EndsWith(";" + id + ";21.5" + Environment.NewLine, File.ReadAllText(file));
            // Deleted so later runs do not append to this test's file.
            File.Delete(file);
        }

        [Fact]
        public void TelldusEventDataWriterWritesEventsToTheDatedFile()
        {
            Load(typeof(WelreRel.Server.Plugins.TelldusEventDataWriter.Plugin));

            // Only a raw event string is fed in. The plugin is expected to write it prefixed with
            // "RawEvent: " to a file named after today's date.
            PluginHost.TelldusEvents.OnRawEvent("class:command;protocol:arctech;house:7;");

            string file = "telldus-events-" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            Assert.Contains("RawEvent: class:command;protocol:arctech;house:7;", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void WakeUpLightTurnsATurnOnInItsWindowIntoADimRamp()
        {
            // A new temporary directory for each run is named through the environment variable,
            // and the command log the asserts read is expected there.
            string standInDir = Path.Combine(Path.GetTempPath(), "tellstick-" + Guid.NewGuid());
            Directory.CreateDirectory(standInDir);
            Environment.SetEnvironmentVariable("TELLDUS_STANDIN_DIR", standInDir);
            // A native device with a dimmer model is created first, so the device saved below can
            // point at its id through NativeID.
            int nativeId = TellStickWrapper_V30.Instance.tdAddDevice();
            TellStickWrapper_V30.Instance.tdSetProtocol(nativeId, "arctech");
            TellStickWrapper_V30.Instance.tdSetModel(nativeId, "selflearning-dimmer");
            var device = new Device { Name = "Bedroom " + Guid.NewGuid(), NativeID = nativeId.ToString(), DeviceCode = "200:1", Type = new DeviceType { ID = 3, IsLightweight = true },
                                      Mode = new DeviceMode { ID = 1, IsLightweight = true }, DayRule = DayRule.Normal, Enabled = true };
            device.ID = BusinessInstances.Device.SaveDevice(device, false);
            Type plugin = typeof(WelreRel.Server.Plugins.WakeUpLight.Plugin);
            // Levels 10 and 30 with a 1 ms step interval, and a window from 00:00 to 23:59:59 so
            // that any time of the run falls inside it.
            Load(plugin, Section(plugin, "welreRel.wakeUpLightPlugin", "WakeUpLightDevicesSection", "devices",
                                 "deviceName='" + device.Name + "' levels='10;30' levelIntervalMs='1' validFromTime='00:00' validToTime='23:59:59'"));

            // The Turn On action, id 2, is expected to be intercepted and turned into a ramp of
            // dim commands.
            PluginHost.CommandInterceptor.InterceptPerformAction(device, new DeviceAction { ID = 2, Name = "Turn On" }, null, "PerformedAction", out bool intercepted);
            // The short sleep lets the ramp queue its steps. One HandleActionRequested call is
            // then made per level.
            Thread.Sleep(50);
            ActionRequestorEvents.HandleActionRequested();
            ActionRequestorEvents.HandleActionRequested();

            Assert.True(intercepted);
            string log = File.ReadAllText(Path.Combine(standInDir, "tellstick-commands.log"));
            // The logged values fit the percent levels scaled to 0–255 with integer division: 10 ×
            // 255 / 100 gives 25, and 30 × 255 / 100 gives 76.
            Assert.Contains("dim 25 device " + nativeId, log);
            Assert.Contains("dim 76 device " + nativeId, log);
        }

        /// <summary>
        /// The checked address answers on port 80 (a listener of the test's own on the loopback).
        /// </summary>
        [Fact]
        public void OnlineCheckerStoresTheResultOfTheCheckInItsDataSourceThroughTheRESTService()
        {
            int id = DataCollectionTests.InjectedSource(StorageLimitType.Undefined, null);
            // The listener on loopback port 80 only has to accept a connection for the checked
            // address to count as online; nothing is served. Binding port 80 may require
            // privileges.
            var web = new TcpListener(IPAddress.Loopback, 80);
            web.Start();
            try
            {
                // The plugin stores its result through the REST service, so the loop runs while
                // that host is open. A single OnLoop call is all the test gives it.
                RESTTests.WithRESTService(port =>
                {
                    Load(typeof(WelreRel.Server.Plugins.OnlineChecker.Plugin), AppSettings("CheckedAddress", "127.0.0.1", "MaxLoopCount", "5", "ValueWhenConnected", "1", "ValueWhenDisconnected", "0",
                                                                                          "TargetDataSource", id, "RESTUser", "user", "RESTPass", "pass", "RESTPort", port));
                    PluginHost.InvocationLoop.OnLoop();
                });
            }
            finally
            {
                // Stopped in finally even if the loop throws. The assert below reads the database
                // directly, after both listeners are down.
                web.Stop();
            }
            Assert.Equal("1", LastValue(id));
        }

        [Fact]
        public void PingCheckerStoresTheResultOfEachPingInItsDataSourceThroughTheRESTService()
        {
            int id = DataCollectionTests.InjectedSource(StorageLimitType.Undefined, null);
            Type plugin = typeof(WelreRel.Server.Plugins.PingChecker.Plugin);
            RESTTests.WithRESTService(port =>
            {
                // The ping interval is one second, well inside the 10 s wait, and the result goes
                // through this host's REST port.
                Load(plugin, Section(plugin, "welreRel.pingCheckerPlugin", "PingTargetsSection", "pingTargets",
                                     "targetName='Loopback' pingedAddress='127.0.0.1' pingIntervalMs='1000' pingTtl='1000' valueWhenReached='1' valueWhenNotReached='0' " +
                                     "targetDataSourceId='" + id + "' restUser='user' restPass='pass' restPort='" + port + "'"));
                // SpinUntil returns false after 10 000 ms rather than throwing, so a missing value
                // shows up as null in the assert below.
                SpinWait.SpinUntil(() => LastValue(id) != null, 10000);
            });
            Assert.Equal("1", LastValue(id));
        }

        /// <summary>
        /// The second server is a listener of the test's own: its device 5 of group 2, and the answer OK to a command,
        /// serialized as the REST service serializes it.
        /// </summary>
        [Fact]
        public void RESTSlaveCollectorMergesTheSecondServersDevicesAndForwardsTheirCommands()
        {
            // Only a free address is reused here, as the prefix of the second server's
            // HttpListener.
            string address = FrameworkServiceTests.FreeLoopbackAddress();
            var second = new HttpListener();
            second.Prefixes.Add(address + "/");
            second.Start();
            var requested = new List<string>();
            // Serves requests until second.Stop makes GetContext throw, and the empty catch ends
            // the loop. Every path and query is recorded. /devices answers with one device, and
            // every other path answers OK.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = second.GetContext();
                        requested.Add(context.Request.Url.PathAndQuery);
                        byte[] answer = context.Request.Url.AbsolutePath == "/devices"
                            ? EntitySerializer.ToByteArray(new List<RESTDevice> { new RESTDevice { ID = 5, GroupID = 2, Name = "Remote" } }) : EntitySerializer.ToByteArray("OK");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            try
            {
                Load(typeof(WelreRel.Server.Plugins.RESTSlaveCollector.Plugin), AppSettings("ServerAddress", address, "ServerUser", "user", "ServerPass", "pass"));
                // Remote device and group ids are offset by 100000 and listed after the local
                // devices. For example, device 5 of group 2 becomes device 100005 in group 100002.
                List<RESTDevice> devices = PluginHost.RESTInterceptor.InterceptGetDevices(new List<RESTDevice> { new RESTDevice { ID = 1, Name = "Local" } });
                Assert.Equal(new[] { "1 Local", "100005 Remote 100002" }, devices.Select(d => d.ID + " " + d.Name + (d.GroupID > 0 ? " " + d.GroupID : "")));
                // RESTData given "100001" is expected to answer with an empty list.
                Assert.Empty(new WelreRel.Server.RESTServices.RESTData().GetDevices("100001"));

                bool intercepted;
                // The offset id is mapped back, so 100005 is forwarded as device 5, and the second
                // server's OK is returned as the answer.
                Assert.Equal("OK", PluginHost.RESTInterceptor.InterceptTurnDeviceOnByDeviceId("100005", out intercepted));
                Assert.True(intercepted);
                Assert.Equal("/devices/5/turnon", requested.Last());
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
            // A unique path that does not exist yet; touch creating it shows that the script ran.
            string ran = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Type plugin = typeof(WelreRel.Server.Plugins.ScriptExecutor.Plugin);
            // With waitForExit set to true, the interception is expected to return only after
            // touch has finished, so the file check needs no wait.
            Load(plugin, Section(plugin, "welreRel.scriptExecutorPlugin", "ListenerSection", "devices",
                                 "deviceName='Lamp' onScript='/usr/bin/touch' onScriptArgs='" + ran + "' intercept='true' waitForExit='true'"));

            // The device needs only the configured name Lamp; action 2 is loaded from the database
            // so its name matches what the plugin compares.
            PluginHost.CommandInterceptor.InterceptPerformAction(new Device { ID = 1, Name = "Lamp" }, BusinessInstances.DeviceAction.GetDeviceActionById(2), null, "PerformedAction", out bool intercepted);
            Assert.True(intercepted);
            Assert.True(File.Exists(ran));
            File.Delete(ran);
        }
    }
}
