/*
 * Hosts the framework WCF service in-process on a free loopback port and drives it in three ways:
 * through the client and admin proxies, through a raw ChannelFactory channel, and through the
 * command-line program started as a child process. Each hosting test opens its host inside
 * OnOwnThread, so the host is opened, used and disposed on one thread while the test thread waits.
 * Everything the tests save goes to the shared test database. Names therefore carry a fresh Guid
 * so that lookups and checks stay unambiguous across runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using WelreRel.Common.Contracts;
using WelreRel.Common.Entities;
using WelreRel.Server.BusinessAccess;
using WelreRel.Server.ClientProxies.AdaptedProxies;
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Server.WCFServices;
using Xunit;

namespace WelreRel.Tests
{
    /// <summary>
    /// FrameworkData hosted as the Linux console (012) hosts it: one WSHttpBinding endpoint for
    /// IFrameworkService, no security, on a free loopback port; called through the client proxies
    /// (002) as the command-line programs (003) call it. Runs on Db/welreRel.server.db3.
    /// </summary>
    public class FrameworkServiceTests
    {
        internal static string FreeLoopbackAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped before returning so the service host can bind the same port.
            listener.Stop();
            return address;
        }

        /// <summary>
        /// Returns the opened host for the caller to dispose. The address comes back through the
        /// out parameter, so the endpoint and the clients use the identical string.
        /// </summary>
        private static ServiceHost OpenFrameworkHost(out string address)
        {
            address = FreeLoopbackAddress() + "/WelreRelFrameworkServiceHost";

            var binding = new WSHttpBinding(SecurityMode.None);
            // Turning off the security context keeps the binding from negotiating a session. The
            // raw channel in the schedule-mode test builds the same two settings, so both ends
            // agree.
            binding.Security.Message.EstablishSecurityContext = false;
            var host = new ServiceHost(typeof(FrameworkData));
            host.AddServiceEndpoint(typeof(IFrameworkService), binding, address);
            host.Open();
            return host;
        }

        /// <summary>
        /// Mono's WCF leaves a completed TransactionScope on the thread that closes a service host,
        /// which the SQLite connections of later tests on that thread refuse; a hosting test runs
        /// on a thread of its own.
        /// </summary>
        internal static void OnOwnThread(Action calls)
        {
            // Wait blocks the calling test until the calls finish. It rethrows any exception from
            // them, including a failed Assert, wrapped in an AggregateException, so xUnit still
            // reports the failure.
            Task.Factory.StartNew(calls, TaskCreationOptions.LongRunning).Wait();
        }

        [Fact]
        public void DeviceSavedThroughTheServiceIsAmongItsDevices()
        {
            OnOwnThread(() =>
            {
                using (OpenFrameworkHost(out string address))
                {
                var client = new ClientProxy(new NonSecureWSHttpBindingFactory(), address);
                // The Guid makes the name unique, so comparing names proves the listed device is
                // the one saved here.
                string name = "Porch " + Guid.NewGuid();

                // The device type is given only by ID 1, flagged IsLightweight. The returned id is
                // what the lookup below filters on, and Single throws if that id is missing or
                // repeated.
                int id = client.Device.SaveDevice(new Device { Name = name, Type = new DeviceType { ID = 1, IsLightweight = true } }, false);

                Assert.Equal(name, client.Device.GetDevices().Single(d => d.ID == id).Name);
                }
            });
        }

        /// <summary>
        /// The shipped database holds no licence, and a key of the wrong form is refused.
        /// </summary>
        [Fact]
        public void WithoutAValidLicenceFiveDevicesAreFree()
        {
            OnOwnThread(() =>
            {
                using (OpenFrameworkHost(out string address))
                {
                var admin = new AdminProxy(new NonSecureWSHttpBindingFactory(), address);

                Assert.Equal(LicenseStatus.NotFound, admin.System.GetLicenseStatus());
                Assert.Equal(LicenseStatus.Invalid, admin.System.CheckLicenseData("Someone", "not-a-key"));
                Assert.Equal(5, admin.System.GetMaxFreeDevices());
                }
            });
        }

        /// <summary>
        /// The command-line program (003) run with its config pointed at the service: a group
        /// command reaches the group's device, and an id no group has gets its message.
        /// </summary>
        [Fact]
        public void CommandLineGroupCommandFindsTheGroup()
        {
            // The group and device are saved directly through the business layer on the test
            // thread. Only the calls that go through the host run inside OnOwnThread.
            int groupId = BusinessInstances.DeviceGroup.SaveDeviceGroup(new DeviceGroup { Name = "Hall " + Guid.NewGuid() });
            Device device = BusinessTests.NewDevice("Hall");
            device.Group = new DeviceGroup { ID = groupId, IsLightweight = true };
            int deviceId = BusinessInstances.Device.SaveDevice(device, false);
            OnOwnThread(() =>
            {
                using (OpenFrameworkHost(out string address))
                {
                // The whole standard output is compared untrimmed here, while the message check
                // below trims it.
                Assert.Equal("Request sent.", RunCommandLine(address, "turnongroup " + groupId));
                // The group command is checked by its effect: the group's device is expected to be
                // in semi-auto mode afterwards.
                Assert.True(new ClientProxy(new NonSecureWSHttpBindingFactory(), address).Device.GetDeviceById(deviceId).InSemiAutoMode);
                // This relies on groupId + 1 not being a saved group. For example, group 17 makes
                // the program look up 18 and print that no group with ID 18 was found.
                Assert.Equal("No device group with ID " + (groupId + 1) + " found!", RunCommandLine(address, "dimgroup " + (groupId + 1) + " 30").Trim());
                }
            });
        }

        /// <summary>
        /// Rewrites the program's .config beside the exe on every call, replacing any earlier one,
        /// so the program targets this test's host. It then runs the exe under mono and returns
        /// everything written to standard output.
        /// </summary>
        private static string RunCommandLine(string address, string arguments)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(FrameworkServiceTests).Assembly.Location), "WelreRel.Server.Consoles.CmdLine.exe");
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key='WelreRelServerAddress' value='" + address + "' /></appSettings></configuration>");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe while the parent waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void PostponedInvocationResumesOnRequest()
        {
            OnOwnThread(() =>
            {
                using (OpenFrameworkHost(out string address))
                {
                var admin = new AdminProxy(new NonSecureWSHttpBindingFactory(), address);

                // A 60 000 ms postponement cannot lapse between the calls, so the flag can only be
                // cleared by ResumeInvocation.
                admin.System.PostponeInvocationForMs(60000);
                Assert.True(admin.System.GetInvocationPostponedFlag());
                admin.System.ResumeInvocation();
                Assert.False(admin.System.GetInvocationPostponedFlag());
                }
            });
        }

        [Fact]
        public void ModeMadeAndGivenAScheduleThroughTheServiceIsSwitchedTo()
        {
            OnOwnThread(() =>
            {
                using (OpenFrameworkHost(out string address))
                {
                // These match the binding built in OpenFrameworkHost, so the raw channel fits the
                // endpoint without going through the proxies.
                var binding = new WSHttpBinding(SecurityMode.None);
                binding.Security.Message.EstablishSecurityContext = false;
                var service = new ChannelFactory<IFrameworkService>(binding, address).CreateChannel();
                string name = "Away " + Guid.NewGuid();
                int scheduleId = service.SaveSchedule(new Schedule { Name = name, Enabled = true });

                // Substring(5, 8) skips the five characters of "Away " and takes the first eight
                // hex digits of the Guid, giving an abbreviation unique to this run.
                int modeId = service.SaveScheduleMode(new ScheduleMode { Name = name, Abbreviation = name.Substring(5, 8), Enabled = true });
                // The mode must be connected to the schedule before GetScheduleModesByScheduleId
                // can return it below.
                Assert.True(service.SaveScheduleModeScheduleConnection(modeId, scheduleId));
                service.SetScheduleModeActive(modeId);

                Assert.Equal(modeId, service.GetActiveScheduleMode().ID);
                Assert.Equal(new[] { modeId }, service.GetScheduleModesByScheduleId(scheduleId).Select(m => m.ID).ToArray());
                // Switches back to mode 1 so later tests on the shared database do not find this
                // test's mode active.
                service.SetScheduleModeActive(1);
                }
            });
        }
    }
}
