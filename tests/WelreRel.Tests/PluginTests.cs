using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using WelreRel.Common.Entities;
using WelreRel.Common.Entities.Monitoring;
using WelreRel.Common.EntityMapping.Telldus;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.BusinessAccess.Plugins;
using WelreRel.Server.BusinessAccess.Plugins.Engines;
using WelreRel.Wrappers.Telldus;
using Xunit;
using DataCollection = WelreRel.Server.BusinessAccess.DataCollection;

namespace WelreRel.Tests
{
    /// <summary>
    /// Each plugin is loaded alone, as the invocation loop loads Plugins/, with the configuration
    /// built beside it (or, where the test needs its own ids and times, one written for it).
    /// </summary>
    public class PluginTests : IDisposable
    {
        private readonly CultureInfo _culture = Thread.CurrentThread.CurrentCulture;

        private static void Load(Type plugin)
        {
            PluginHost.PluginAssemblies = new List<Assembly> { plugin.Assembly };
        }

        public void Dispose()
        {
            Load(typeof(PluginTests));
            Thread.CurrentThread.CurrentCulture = _culture;
        }

        private static void Configure(Type plugin, string section, string sectionType, string collection, string entry)
        {
            string name = plugin.Assembly.GetName().Name;
            File.WriteAllText(plugin.Assembly.Location + ".config",
                string.Format("<configuration><configSections><section name='{0}' type='{2}.Configuration.{1}, {2}'/></configSections><{0} name='Test'><{3}><add {4}/></{3}></{0}></configuration>",
                              section, sectionType, name, collection, entry));
        }

        private static int SaveDataSource()
        {
            return DataCollection.BusinessInstances.DataSource.SaveDataSource(new DataSource { Name = "Plugin " + Guid.NewGuid(), TypeName = "ValueInjected", SourceType = DataSourceType.ValueInjected, Enabled = true,
                ExpirationLimit = TimeSpan.FromHours(1), Polling = new DataSourcePollingConfiguration { Type = DataSourcePollScheduleType.Undefined } });
        }

        private static void SaveValue(int dataSourceId, string value)
        {
            DateTime now = DateTime.Now;
            DataCollection.BusinessInstances.DataSourceValue.SaveDataSourceValue(new DataSourceValue { DataSourceID = dataSourceId, Value = value, Timestamp = now, LocalTimestamp = now, Expires = now.AddHours(1) }, SourceType.REST);
        }

        [Fact]
        public void TwoWaySwitchHandsAListenerPressOnToTheTargetDeviceOncePerThreshold()
        {
            Load(typeof(WelreRel.Server.Plugins.TwoWaySwitch.Plugin));
            int targetId = BusinessInstances.Device.SaveDevice(new Device { Name = "Target " + Guid.NewGuid(), DeviceCode = "123:1", Type = new DeviceType { ID = 2, IsLightweight = true },
                                                                            Mode = new DeviceMode { ID = 1, IsLightweight = true }, DayRule = DayRule.Normal, Enabled = true }, false);
            Func<NativeDeviceEvent> press = () =>
            {
                NativeRawEvent raw = TelldusEntityMapper.ToNativeEvent("class:command;protocol:arctech;model:selflearning;house:456;unit:1;method:turnon;", DateTime.Now);
                TelldusEntityMapper.TryConvertToDeviceEvent(raw, BusinessInstances.Device.GetDevices(), BusinessInstances.DeviceType.GetDeviceTypes(), out NativeDeviceEvent evt);
                return evt;
            };

            NativeDeviceEvent first = press();
            Assert.True(PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(first));
            Assert.Equal("123:1", first.Device.DeviceCode);
            Assert.True(first.ExistingDevice);
            Assert.False(PluginHost.MonitoredEventInterceptor.OnMonitoredDeviceEvent(press()));
        }

        [Fact]
        public void ResettableTimerSavesTheResetValueAfterTheTriggerValue()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("sv-se");
            int id = SaveDataSource();
            Configure(typeof(WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Plugin), "welreRel.autoResetValuePlugin", "ResettableValueTimerSection", "dataSources",
                      "dataSourceId='" + id + "' triggerValue='1' resetValue='0' resetTimerMs='1000' resetTimerOnNewTriggerValue='True' useExpirationSettingFromDataSource='False' specifiedExpirationTime='01:00:00'");
            Load(typeof(WelreRel.Server.Plugins.ResettableDataSourceValueTimer.Plugin));

            SaveValue(id, "1");
            // The plugin's time stamp has whole seconds: after a second it is later than the trigger's.
            Thread.Sleep(1300);
            Assert.True(ActionRequestorEvents.ActionRequested());
            ActionRequestorEvents.HandleActionRequested();

            DataSourceValue reset = DataCollection.BusinessInstances.DataSource.GetDataSourceValueLastCollectedByDataSourceId(id, false);
            Assert.Equal("0", reset.Value);
            Assert.InRange(reset.Timestamp, DateTime.Now.AddSeconds(-5), DateTime.Now);
            Assert.False(ActionRequestorEvents.ActionRequested());
        }

        [Fact]
        public void DataSourceValueWriterAppendsSavedValuesToTheFile()
        {
            Load(typeof(WelreRel.Server.Plugins.DataSourceValueWriter.Plugin));
            int id = SaveDataSource();

            SaveValue(id, "21.5");

            string file = "datasource-" + id + ".txt";
            Assert.EndsWith(";" + id + ";21.5" + Environment.NewLine, File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void TelldusEventDataWriterWritesEventsToTheDatedFile()
        {
            Load(typeof(WelreRel.Server.Plugins.TelldusEventDataWriter.Plugin));

            PluginHost.TelldusEvents.OnRawEvent("class:command;protocol:arctech;house:7;");

            string file = "telldus-events-" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            Assert.Contains("RawEvent: class:command;protocol:arctech;house:7;", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void WakeUpLightTurnsATurnOnInItsWindowIntoADimRamp()
        {
            string standInDir = Path.Combine(Path.GetTempPath(), "tellstick-" + Guid.NewGuid());
            Directory.CreateDirectory(standInDir);
            Environment.SetEnvironmentVariable("TELLDUS_STANDIN_DIR", standInDir);
            int nativeId = TellStickWrapper_V30.Instance.tdAddDevice();
            TellStickWrapper_V30.Instance.tdSetProtocol(nativeId, "arctech");
            TellStickWrapper_V30.Instance.tdSetModel(nativeId, "selflearning-dimmer");
            var device = new Device { Name = "Bedroom " + Guid.NewGuid(), NativeID = nativeId.ToString(), DeviceCode = "200:1", Type = new DeviceType { ID = 3, IsLightweight = true },
                                      Mode = new DeviceMode { ID = 1, IsLightweight = true }, DayRule = DayRule.Normal, Enabled = true };
            device.ID = BusinessInstances.Device.SaveDevice(device, false);
            Configure(typeof(WelreRel.Server.Plugins.WakeUpLight.Plugin), "welreRel.wakeUpLightPlugin", "WakeUpLightDevicesSection", "devices",
                      "deviceName='" + device.Name + "' levels='10;30' levelIntervalMs='1' validFromTime='00:00' validToTime='23:59:59'");
            Load(typeof(WelreRel.Server.Plugins.WakeUpLight.Plugin));

            PluginHost.CommandInterceptor.InterceptPerformAction(device, new DeviceAction { ID = 2, Name = "Turn On" }, null, "PerformedAction", out bool intercepted);
            Thread.Sleep(50);
            ActionRequestorEvents.HandleActionRequested();
            ActionRequestorEvents.HandleActionRequested();

            Assert.True(intercepted);
            string log = File.ReadAllText(Path.Combine(standInDir, "tellstick-commands.log"));
            Assert.Contains("dim 25 device " + nativeId, log);
            Assert.Contains("dim 76 device " + nativeId, log);
        }
    }
}
