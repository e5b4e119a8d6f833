/*
 * Turns the first command-line argument into one request against a remote device and scheduling
 * server, then prints the outcome to the console. Main normalizes the command word and dispatches
 * to one static handler per command. Each handler builds its own ClientProxy through GetProxy and
 * uses either its Device or its Scheduling part; nothing is shared between calls. Commands that
 * target a device, group or scenario take its numeric ID as the second argument, and most handlers
 * confirm the ID exists on the server before sending the change. The list commands sort the
 * returned items by name and print them as tab-separated rows.
 */
using System;
using System.Linq;
using System.Text;
using WelreRel.Server.ClientProxies.AdaptedProxies;
using WelreRel.Server.ClientProxies.Proxies;
using System.Configuration;

namespace WelreRel.CmdLine.Console
{
    /// <summary>
    /// Holds no state: every handler is static and creates a fresh proxy. Main calls one handler,
    /// so a process run performs one command and commands never depend on each other.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Args can be:
        /// 1) getdevices
        /// 2) getdevicestatus
        /// 3) turnon
        /// 4) turnoff
        /// 5) getscenarios
        /// 6) setactivescenario
        /// 7) dim &lt;dimlevel&gt;
        /// 8) fakeon
        /// 9) fakeoff
        /// 10) asscheduled
        /// 11) turnongroup
        /// 12) turnoffgroup
        /// 13) groupasscheduled
        /// 14) getdevicegroups
        /// 15) syncall
        /// 16) syncdevice
        /// 17) syncdevicegroup
        /// </summary>
        static void Main(string[] args)
        {
            // With no arguments at all, the same help list as the default case is printed and
            // nothing is sent to the server.
            if (args.Length > 0)
            {
                // The command is matched case-insensitively and with double quotes removed, so
                // TurnOn and a quoted "turnon" both reach the turnon case. Arguments after the
                // first are not normalized and are passed to the handler as the whole args array,
                // so handlers read the ID from args[1].
                switch (args[0].ToLower().Replace("\"", ""))
                {
                    case "getdevices":
                        GetDevices();
                        break;
                    case "getdevicestatus":
                        GetDeviceStatus(args);
                        break;
                    // turnon and turnoff call the same handler and differ only in the action code,
                    // 2 for on and 1 for off.
                    case "turnon":
                        PerformAction(args, 2, false);
                        break;
                    case "turnoff":
                        PerformAction(args, 1, false);
                        break;
                    // dim sends the on code 2 together with a dim level read from the third
                    // argument when present. For example, dim 5 40 asks device 5 to go on at level
                    // 40.
                    case "dim":
                        PerformAction(args, 2, true);
                        break;
                    case "turnongroup":
                        PerformActionByGroup(args, 2, false);
                        break;
                    case "turnoffgroup":
                        PerformActionByGroup(args, 1, false);
                        break;
                    case "getscenarios":
                        GetScenarios();
                        break;
                    case "setactivescenario":
                        SetActiveScenario(args);
                        break;
                    // Group form of dim: the same action code 2 and optional third-argument level,
                    // sent to a device group instead of a single device.
                    case "dimgroup":
                        PerformActionByGroup(args, 2, true);
                        break;
                    // fakeon and fakeoff use the same 2 and 1 codes as turnon and turnoff. They go
                    // through PerformFakeAction, which calls SetDeviceStateAndDimLevelByDeviceId
                    // instead of PerformActionByDeviceId.
                    case "fakeon":
                        PerformFakeAction(args, 2, false);
                        break;
                    case "fakeoff":
                        PerformFakeAction(args, 1, false);
                        break;
                    case "asscheduled":
                        AsScheduled(args);
                        break;
                    case "groupasscheduled":
                        GroupAsScheduled(args);
                        break;
                    case "getdevicegroups":
                        GetDeviceGroups();
                        break;
                    case "syncall":
                        SyncAll();
                        break;
                    case "syncdevice":
                        SyncDevice(args);
                        break;
                    case "syncdevicegroup":
                        SyncDeviceGroup(args);
                        break;
                    // Any unrecognized command falls through to the help list, and no proxy is
                    // created.
                    default:
                        System.Console.WriteLine("Missing argument. Supported arguments are:");
                        System.Console.WriteLine("1)  getdevices");
                        System.Console.WriteLine("2)  getdevicestatus");
                        System.Console.WriteLine("3)  turnon");
                        System.Console.WriteLine("4)  turnoff");
                        System.Console.WriteLine("5)  getscenarios");
                        System.Console.WriteLine("6)  setactivescenario");
                        System.Console.WriteLine("7)  dim");
                        System.Console.WriteLine("8)  fakeon");
                        System.Console.WriteLine("9)  fakeoff");
                        System.Console.WriteLine("10) asscheduled");
                        System.Console.WriteLine("11) turnongroup");
                        System.Console.WriteLine("12) turnoffgroup");
                        System.Console.WriteLine("13) groupasscheduled");
                        System.Console.WriteLine("14) getdevicegroups");
                        System.Console.WriteLine("15) syncall");
                        System.Console.WriteLine("16) syncdevice");
                        System.Console.WriteLine("17) syncdevicegroup");
                        break;
                }
            }
            else
            {
                System.Console.WriteLine("Missing argument. Supported arguments are:");
                System.Console.WriteLine("1)  getdevices");
                System.Console.WriteLine("2)  getdevicestatus");
                System.Console.WriteLine("3)  turnon");
                System.Console.WriteLine("4)  turnoff");
                System.Console.WriteLine("5)  getscenarios");
                System.Console.WriteLine("6)  setactivescenario");
                System.Console.WriteLine("7)  dim");
                System.Console.WriteLine("8)  fakeon");
                System.Console.WriteLine("9)  fakeoff");
                System.Console.WriteLine("10) asscheduled");
                System.Console.WriteLine("11) turnongroup");
                System.Console.WriteLine("12) turnoffgroup");
                System.Console.WriteLine("13) groupasscheduled");
                System.Console.WriteLine("14) getdevicegroups");
                System.Console.WriteLine("15) syncall");
                System.Console.WriteLine("16) syncdevice");
                System.Console.WriteLine("17) syncdevicegroup");
            }
        }

        /// <summary>
        /// Requires exactly one ID after the command. The group is confirmed by downloading every
        /// device group and matching on ID. FirstOrDefault yields null when nothing matches, which
        /// prints a not-found message instead of sending the sync.
        /// </summary>
        private static void SyncDeviceGroup(string[] args)
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric DeviceGroupID as argument.");
                return;
            }

            try
            {
                int id;

                // TryParse keeps non-numeric input from throwing. For example, "abc" leaves
                // parseOk false, and the handler returns after printing the message.
                var parseOk = int.TryParse(args[1], out id);

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device group in this position.", args[1]));
                    return;
                }

                var devGroups = deviceProxy.GetDeviceGroups();

                var devGroup = devGroups.Where(g => g.ID == id).FirstOrDefault();

                if (devGroup == null)
                {
                    System.Console.WriteLine(string.Format("No device group with ID {0} found!", id));
                    return;
                }

                // devGroup.ID equals id at this point, because the match above selected it by that
                // value.
                deviceProxy.SyncDeviceGroupByDeviceGroupId(devGroup.ID);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                // Any server or transport error is reduced to its message. As on the success path,
                // Write is used here without a trailing newline.
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Same shape as SyncDeviceGroup, but the device is looked up directly by ID instead of by
        /// scanning a list. A null result means the server returned no such device.
        /// </summary>
        private static void SyncDevice(string[] args)
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
                return;
            }

            try
            {
                int id;

                var parseOk = int.TryParse(args[1], out id);

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                    return;
                }

                var dev = deviceProxy.GetDeviceById(id);

                if (dev == null)
                {
                    System.Console.WriteLine(string.Format("No device with ID {0} found!", id));
                    return;
                }

                deviceProxy.SyncDeviceByDeviceId(dev.ID);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Takes no ID: a single request asks the server to sync every device. The outcome is
        /// reported the same way as in the other sync commands.
        /// </summary>
        private static void SyncAll()
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            try
            {
                deviceProxy.SyncAllDevicesNow();

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels semi-auto mode for one device so it runs as scheduled again. The argument count
        /// is checked before any proxy is built. Unlike SyncDevice, no existence check is made
        /// before the request is sent.
        /// </summary>
        private static void AsScheduled(string[] args)
        {
            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
                return;
            }

            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            deviceProxy.CancelSemiAutoModeByDeviceId(int.Parse(args[1]));

            System.Console.WriteLine("Now running as scheduled");
        }

        /// <summary>
        /// Group counterpart of AsScheduled. It converts the ID with Convert.ToInt32 and sends it
        /// without first checking that the group exists.
        /// </summary>
        private static void GroupAsScheduled(string[] args)
        {
            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
                return;
            }

            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            deviceProxy.CancelSemiAutoModeByDeviceGroupId(System.Convert.ToInt32(args[1]));

            System.Console.WriteLine("Now running as scheduled");
        }

        /// <summary>
        /// Each command builds a new proxy, using the server address from the WelreRelServerAddress
        /// app setting. A missing setting passes null to the ClientProxy constructor.
        /// </summary>
        private static ClientProxy GetProxy()
        {
            return new ClientProxy(new WelreRel.Server.ClientProxies.Factories.NonSecureWSHttpBindingFactory(),
                System.Configuration.ConfigurationManager.AppSettings["WelreRelServerAddress"]);
        }

        /// <summary>
        /// Shared by turnon, turnoff and dim. action is the state code (2 on, 1 off), and
        /// mayBeDimAction says whether a third argument may carry a dim level. Either two or three
        /// arguments are accepted. The device must exist on the server before
        /// PerformActionByDeviceId is called.
        /// </summary>
        private static void PerformAction(string[] args, int action, bool mayBeDimAction)
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            if (args.Length != 2 && args.Length != 3)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
                return;
            }

            try
            {
                int id;

                int? dimlevel = null;
                int dimlevelInt;

                var parseOk = int.TryParse(args[1], out id);

                // The dim level is parsed before the ID is validated, but it is only used once the
                // ID has parsed and the device has been found.
                if (mayBeDimAction)
                {
                    // With only two arguments, args[2] throws IndexOutOfRangeException, which the
                    // empty catch absorbs, leaving dimlevel null. For example, dim 5 sends action
                    // 2 with no level, dim 5 40 sends level 40, and dim 5 high sends no level
                    // because TryParse fails.
                    try
                    {
                        var parseDim = int.TryParse(args[2], out dimlevelInt);

                        if (parseDim)
                            dimlevel = dimlevelInt;
                    }
                    catch
                    {
                        //No dim level specified.
                    }
                }

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                    return;
                }

                var dev = deviceProxy.GetDeviceById(id);

                if (dev == null)
                {
                    System.Console.WriteLine(string.Format("No device with ID {0} found!", id));
                    return;
                }

                // For turnon and turnoff, mayBeDimAction is false, so dimlevel is always null
                // here. Only dim can pass a number.
                deviceProxy.PerformActionByDeviceId(id, true, action, dimlevel);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Group version of PerformAction, used by turnongroup, turnoffgroup and dimgroup. It has
        /// the same argument rules and dim parsing, but the ID is checked against the device group
        /// list and the action goes to PerformActionByDeviceGroupId.
        /// </summary>
        private static void PerformActionByGroup(string[] args, int action, bool mayBeDimAction)
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            if (args.Length != 2 && args.Length != 3)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric DeviceGroupID as argument.");
                return;
            }

            try
            {
                int id;

                int? dimlevel = null;
                int dimlevelInt;

                var parseOk = int.TryParse(args[1], out id);

                if (mayBeDimAction)
                {
                    try
                    {
                        var parseDim = int.TryParse(args[2], out dimlevelInt);

                        if (parseDim)
                            dimlevel = dimlevelInt;
                    }
                    catch
                    {
                        //No dim level specified.
                    }
                }

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device group in this position.", args[1]));
                    return;
                }

                // The group is looked up among every device group, as SyncDeviceGroup does.
                var devGroup = deviceProxy.GetDeviceGroups().Where(g => g.ID == id).FirstOrDefault();

                if (devGroup == null)
                {
                    System.Console.WriteLine(string.Format("No device group with ID {0} found!", id));
                    return;
                }

                deviceProxy.PerformActionByDeviceGroupId(id, true, action, dimlevel);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Used by fakeon and fakeoff with codes 2 and 1. After confirming the device exists, it
        /// passes the code to SetDeviceStateAndDimLevelByDeviceId rather than
        /// PerformActionByDeviceId. Both callers pass mayBeDimAction false, so the dim block is
        /// skipped and dimlevel stays null.
        /// </summary>
        private static void PerformFakeAction(string[] args, int action, bool mayBeDimAction)
        {
            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            // Exactly two arguments are allowed here, unlike PerformAction, which also accepts a
            // third.
            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
                return;
            }

            try
            {
                int id;

                int? dimlevel = null;
                int dimlevelInt;

                var parseOk = int.TryParse(args[1], out id);

                if (mayBeDimAction)
                {
                    try
                    {
                        var parseDim = int.TryParse(args[2], out dimlevelInt);

                        if (parseDim)
                            dimlevel = dimlevelInt;
                    }
                    catch
                    {
                        //No dim level specified.
                    }
                }

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                    return;
                }

                var dev = deviceProxy.GetDeviceById(id);

                if (dev == null)
                {
                    System.Console.WriteLine(string.Format("No device with ID {0} found!", id));
                    return;
                }

                deviceProxy.SetDeviceStateAndDimLevelByDeviceId(id, action, dimlevel);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Works on the Scheduling part of the proxy. The scenario ID must parse, and
        /// GetScenarioById must return a scenario, before SetScenarioActive is sent. The IDs come
        /// from the getscenarios listing.
        /// </summary>
        private static void SetActiveScenario(string[] args)
        {
            var proxy = GetProxy();

            var schedulingProxy = proxy.Scheduling;

            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric ScenarioID as argument.");
                return;
            }
            try
            {
                int id;

                var parseOk = int.TryParse(args[1], out id);

                if (!parseOk)
                {
                    System.Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                    return;
                }

                var scen = schedulingProxy.GetScenarioById(id);

                if (scen == null)
                {
                    System.Console.WriteLine(string.Format("No scenario with ID {0} found!", id));
                    return;
                }

                schedulingProxy.SetScenarioActive(id);

                System.Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                System.Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Lists every device, sorted by Name, as ID, NativeID and Name separated by tabs, one
        /// device per line. Rows are collected in a StringBuilder and written in one Write call
        /// after the header line.
        /// </summary>
        private static void GetDevices()
        {
            StringBuilder sb = new StringBuilder();

            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            var devices = deviceProxy.GetDevices();

            foreach (var device in devices.OrderBy(d => d.Name))
            {
                sb.Append(device.ID);
                sb.Append("\t");
                sb.Append(device.NativeID);
                sb.Append("\t");
                sb.Append(device.Name);
                // A bare "\n" ends each row, so the final row also ends the output with a newline
                // even though Write adds none.
                sb.Append("\n");
            }

            System.Console.WriteLine("Listing devices by ID, NativeID and Name");
            System.Console.Write(sb.ToString());
        }

        /// <summary>
        /// Same layout as GetDevices but with only ID and Name per group. These IDs are what the
        /// group commands expect as their second argument.
        /// </summary>
        private static void GetDeviceGroups()
        {
            StringBuilder sb = new StringBuilder();

            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            var deviceGroups = deviceProxy.GetDeviceGroups();

            foreach (var deviceGroup in deviceGroups.OrderBy(d => d.Name))
            {
                sb.Append(deviceGroup.ID);
                sb.Append("\t");
                sb.Append(deviceGroup.Name);
                sb.Append("\n");
            }

            System.Console.WriteLine("Listing device groups by ID and Name");
            // Printed before the rows, this line tells users which group ID reaches devices that
            // belong to no group.
            System.Console.WriteLine("To access devices not connected to a group, use ID -1");
            System.Console.Write(sb.ToString());
        }

        /// <summary>
        /// Lists scenarios from the Scheduling part, sorted by Name, as tab-separated ID and Name
        /// rows. These are the IDs setactivescenario expects.
        /// </summary>
        private static void GetScenarios()
        {
            var sb = new StringBuilder();

            var proxy = GetProxy();

            var schedulingProxy = proxy.Scheduling;

            var scenarios = schedulingProxy.GetScenarios();

            foreach (var scenario in scenarios.OrderBy(d => d.Name))
            {
                sb.Append(scenario.ID);
                sb.Append("\t");
                sb.Append(scenario.Name);
                sb.Append("\n");
            }

            System.Console.WriteLine("Listing scenarios by ID and Name");
            System.Console.Write(sb.ToString());
        }

        /// <summary>
        /// Prints On, Off or Unknown for one device based on its CurrentState.ID. The argument
        /// count is checked before any proxy is built.
        /// </summary>
        private static void GetDeviceStatus(string[] args)
        {
            if (args.Length != 2)
            {
                System.Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
                return;
            }

            var proxy = GetProxy();

            var deviceProxy = proxy.Device;

            WelreRel.Common.Entities.Device device = null;

            // Convert.ToInt32 and the server call share this catch. A non-numeric ID, a failed
            // request and a null result all print the same unknown-device message.
            try
            {
                device = deviceProxy.GetDeviceById(System.Convert.ToInt32(args[1]));
            }
            catch
            {
                System.Console.WriteLine(string.Format("Unknown or missing device {0}.", args[1]));
                return;
            }

            if (device != null)
            {
                // State ID 2 maps to On and 1 to Off, the same codes turnon and turnoff send as
                // actions. Any other ID prints Unknown.
                if (device.CurrentState.ID == 2)
                    System.Console.WriteLine("On");
                else if (device.CurrentState.ID == 1)
                    System.Console.WriteLine("Off");
                else
                    System.Console.WriteLine("Unknown");
            }
            else
                System.Console.WriteLine(string.Format("Unknown or missing device {0}.", args[1]));
        }
    }
}
