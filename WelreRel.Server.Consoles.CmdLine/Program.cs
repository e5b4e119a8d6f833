/*
 * A command-line client that takes a command name and, for most commands, a numeric ID, and turns
 * them into calls on a remote service reached through a ClientProxy. Main lowercases the first
 * argument and hands it to one handler per command. Each handler builds its own proxy through
 * GetProxy and then uses either its Device part or its Scheduling part. Handlers that change state
 * parse the ID, look the target up first, and return with a message when it is missing, so a
 * request is sent only for an ID the service reports. Listing commands print tab-separated rows
 * sorted by name, and one command is handled per run with no state shared between handlers.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;
using WelreRel.Server.ClientProxies.AdaptedProxies;
using WelreRel.Server.ClientProxies.Factories;
using WelreRel.Server.ClientProxies.Proxies;
using WelreRel.Common.Entities;

namespace WelreRel.Server.Consoles.CmdLine
{
    /// <summary>
    /// Holds only static methods: Main is the entry point, and every other method either handles
    /// one command or builds the proxy.
    /// </summary>
    class Program
    {
        /// <summary>
        /// args[0] selects the command, args[1] carries its ID, and the action commands may also
        /// read args[2]. With no arguments only the usage list is printed and no proxy is ever
        /// created.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                // The same numbered usage list is printed again by the default case when the first
                // argument matches no command.
                Console.WriteLine("Missing argument. Supported arguments are:");
                Console.WriteLine("1)  getdevices");
                Console.WriteLine("2)  getdevicestatus");
                Console.WriteLine("3)  turnon");
                Console.WriteLine("4)  turnoff");

                Console.WriteLine("5)  getscenarios");
                Console.WriteLine("6)  setactivescenario");
                Console.WriteLine("7)  dim");
                Console.WriteLine("8)  fakeon");
                Console.WriteLine("9)  fakeoff");
                Console.WriteLine("10) asscheduled");

                Console.WriteLine("11) turnongroup");
                Console.WriteLine("12) turnoffgroup");

                Console.WriteLine("13) groupasscheduled");
                Console.WriteLine("14) getdevicegroups");

                Console.WriteLine("15) syncall");
                Console.WriteLine("16) syncdevice");
                Console.WriteLine("17) syncdevicegroup");
                Console.WriteLine("18) getsystemmodes");
                Console.WriteLine("19) setactivesystemmode");
            }
            else
            {
                // Lowercasing and stripping double quotes lets "TurnOn" or a quoted "getdevices"
                // match the lowercase case labels; the arguments after the first are left exactly
                // as typed.
                switch (args[0].ToLower().Replace("\"", ""))
                {
                    case "getdevices":
                        GetDevices();
                        break;
                    case "getdevicestatus":
                        GetDeviceStatus(args);
                        break;
                    // The numbers passed on are action codes: 2 for turnon and dim, 1 for turnoff.
                    // These are the same numbers GetDeviceStatus reads back as On and Off. The
                    // bool says whether an optional third argument is read as a dim value.
                    case "turnon":
                        PerformAction(args, 2, false);
                        break;
                    case "turnoff":
                        PerformAction(args, 1, false);
                        break;
                    case "dim":
                        PerformAction(args, 2, true);
                        break;
                    // The group commands pass the same codes as their single-device forms, but
                    // they target a device group ID instead of a device ID.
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
                    // dimgroup sends action 2 with an optional dim value to a group, as dim does
                    // for a single device.
                    case "dimgroup":
                        PerformActionByGroup(args, 2, true);
                        break;
                    // The fake commands go through PerformFakeAction, which calls
                    // SetDeviceStateAndDimLevelByDeviceId instead of PerformActionByDeviceId.
                    case "fakeon":
                        PerformFakeAction(args, 2, false);
                        break;
                    case "fakeoff":
                        PerformFakeAction(args, 1, false);
                        break;
                    // asscheduled and groupasscheduled call the CancelSemiAutoMode methods for a
                    // device ID or a device group ID.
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
                    case "getsystemmodes":
                        GetSystemModes();
                        break;
                    case "setactivesystemmode":
                        SetActiveSystemMode(args);
                        break;
                    // Any other first argument falls back to the usage list, and Main then returns
                    // normally.
                    default:
                        Console.WriteLine("Missing argument. Supported arguments are:");
                        Console.WriteLine("1)  getdevices");
                        Console.WriteLine("2)  getdevicestatus");
                        Console.WriteLine("3)  turnon");
                        Console.WriteLine("4)  turnoff");

                        Console.WriteLine("5)  getscenarios");
                        Console.WriteLine("6)  setactivescenario");
                        Console.WriteLine("7)  dim");
                        Console.WriteLine("8)  fakeon");
                        Console.WriteLine("9)  fakeoff");
                        Console.WriteLine("10) asscheduled");

                        Console.WriteLine("11) turnongroup");
                        Console.WriteLine("12) turnoffgroup");

                        Console.WriteLine("13) groupasscheduled");
                        Console.WriteLine("14) getdevicegroups");

                        Console.WriteLine("15) syncall");
                        Console.WriteLine("16) syncdevice");
                        Console.WriteLine("17) syncdevicegroup");
                        Console.WriteLine("18) getsystemmodes");
                        Console.WriteLine("19) setactivesystemmode");
                        break;
                }
            }
        }

        /// <summary>
        /// Expects exactly one argument after the command, the group ID. For example,
        /// "syncdevicegroup 7" looks for group 7 among all groups and, if it is there, asks the
        /// service to sync it. A parse failure or a missing group prints a message and returns
        /// before any sync request; a service exception is caught and its message printed.
        /// </summary>
        private static void SyncDeviceGroup(string[] args)
        {
            // The proxy is built before the argument count is checked, so the usage-error path
            // also creates a client.
            DeviceProxy d = GetProxy().Device;
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric DeviceGroupID as argument.");
            }
            else
            {
                try
                {
                    int deviceGroupId;
                    bool success = int.TryParse(args[1], out deviceGroupId);
                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device group in this position.", args[1]));
                        return;
                    }

                    // All groups are fetched and searched locally for the ID; FirstOrDefault
                    // yields null when none matches.
                    DeviceGroup dg = d.GetDeviceGroups().FirstOrDefault(g => g.ID == deviceGroupId);

                    if (dg == null)
                    {
                        Console.WriteLine(string.Format("No device group with ID {0} found!", deviceGroupId));
                        return;
                    }

                    // dg.ID equals deviceGroupId here, because the match was made on it.
                    d.SyncDeviceGroupByDeviceGroupId(dg.ID);

                    // Written without a newline, like the other confirmation and failure messages
                    // in the handlers.
                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as SyncDeviceGroup but for one device. The device is checked with
        /// GetDeviceById, and a null result is reported as not found before any sync request is
        /// made.
        /// </summary>
        private static void SyncDevice(string[] args)
        {
            DeviceProxy d = GetProxy().Device;
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
            }
            else
            {
                try
                {
                    int deviceId;
                    bool success = int.TryParse(args[1], out deviceId);
                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                        return;
                    }

                    Device device = d.GetDeviceById(deviceId);
                    if (device == null)
                    {
                        Console.WriteLine(string.Format("No device with ID {0} found!", deviceId));
                        return;
                    }

                    d.SyncDeviceByDeviceId(device.ID);

                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes no ID, so anything after the command is ignored. The single service call is
        /// wrapped, so a failure prints its message instead of leaving the method as an exception.
        /// </summary>
        private static void SyncAll()
        {
            DeviceProxy d = GetProxy().Device;

            try
            {
                d.SyncAllDevicesNow();
                Console.Write("Request sent.");
            }
            catch (Exception ex)
            {
                Console.Write("Request failed. " + ex.Message);
            }
        }

        /// <summary>
        /// No existence check is made before the call, unlike the action and sync commands.
        /// int.Parse and the service call run outside any try block, so a non-numeric ID or a
        /// failed call leaves the method as an exception rather than a printed message.
        /// </summary>
        private static void AsScheduled(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
            }
            else
            {
                DeviceProxy d = GetProxy().Device;
                d.CancelSemiAutoModeByDeviceId(int.Parse(args[1]));
                // Printed once the cancel call returns without throwing.
                Console.WriteLine("Now running as scheduled");
            }
        }

        /// <summary>
        /// Same as AsScheduled, but for a device group. Convert.ToInt32 throws on text that is not
        /// a number, just as int.Parse does.
        /// </summary>
        private static void GroupAsScheduled(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
            }
            else
            {
                DeviceProxy d = GetProxy().Device;
                d.CancelSemiAutoModeByDeviceGroupId(Convert.ToInt32(args[1]));
                Console.WriteLine("Now running as scheduled");
            }
        }

        /// <summary>
        /// Every handler calls this and then uses only the Device or Scheduling member of the
        /// result.
        /// </summary>
        private static ClientProxy GetProxy()
        {
            // A new ClientProxy is built on every call, using the address from the
            // WelreRelServerAddress app setting. Each command makes one or two service calls, so
            // nothing is shared between them.
            return new ClientProxy(new NonSecureWSHttpBindingFactory(), ConfigurationManager.AppSettings["WelreRelServerAddress"]);
        }

        /// <summary>
        /// Reads the device ID and, when mayBeDimAction is set, an optional third argument as the
        /// dim value. For example, "dim 12 40" sends action 2 with value 40 to device 12, while
        /// "dim 12" sends action 2 with a null value. The service call always gets true as its
        /// second argument.
        /// </summary>
        private static void PerformAction(string[] args, int action, bool mayBeDimAction)
        {
            DeviceProxy d = GetProxy().Device;
            // Both two and three arguments pass this check. For turnon and turnoff a third
            // argument is accepted but never read, because mayBeDimAction is false for them.
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
            }
            else
            {
                try
                {
                    int deviceId;
                    int? value = null;
                    bool success = int.TryParse(args[1], out deviceId);

                    // With only two arguments, reading args[2] throws IndexOutOfRangeException,
                    // and the empty catch turns that into no dim value. A third argument that is
                    // not a number also leaves value null, because TryParse fails without
                    // throwing.
                    if (mayBeDimAction)
                    {
                        try
                        {
                            int iValue;
                            if (int.TryParse(args[2], out iValue))
                            {
                                value = iValue;
                            }
                        }
                        catch
                        {
                            // the optional extra parameter simply was not supplied so it's the thing wrong :)
                        }
                    }

                    // The ID parse result is checked only after the dim value has been read. A bad
                    // ID is therefore reported whatever the third argument holds.
                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                        return;
                    }

                    // This lookup guards the action: if the device is missing, a message is
                    // printed and no action request is sent.
                    Device device = d.GetDeviceById(deviceId);
                    if (device == null)
                    {
                        Console.WriteLine(string.Format("No device with ID {0} found!", deviceId));
                        return;
                    }

                    // deviceId is passed directly; it is the same number that found the device.
                    d.PerformActionByDeviceId(deviceId, true, action, value);

                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Group form of PerformAction, with the same argument rules and optional dim value. The ID
        /// is checked against the full list of device groups before PerformActionByDeviceGroupId is
        /// called.
        /// </summary>
        private static void PerformActionByGroup(string[] args, int action, bool mayBeDimAction)
        {
            DeviceProxy d = GetProxy().Device;
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("Invalid argument. Missing numeric DeviceGroupID as argument.");
            }
            else
            {
                try
                {
                    int deviceGroupId;
                    int? value = null;
                    bool success = int.TryParse(args[1], out deviceGroupId);

                    if (mayBeDimAction)
                    {
                        try
                        {
                            int iValue;
                            if (int.TryParse(args[2], out iValue))
                            {
                                value = iValue;
                            }
                        }
                        catch
                        {
                            // the optional extra parameter simply was not supplied so it's the thing wrong :)
                        }
                    }

                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device group in this position.", args[1]));
                        return;
                    }

                    // The group is found as SyncDeviceGroup finds it, among every device group.
                    DeviceGroup dg = d.GetDeviceGroups().FirstOrDefault(g => g.ID == deviceGroupId);
                    if (dg == null)
                    {
                        Console.WriteLine(string.Format("No device group with ID {0} found!", deviceGroupId));
                        return;
                    }

                    // The action code and the optional value reach the service unchanged from the
                    // caller and the third argument.
                    d.PerformActionByDeviceGroupId(deviceGroupId, true, action, value);

                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Requires exactly two arguments, so args[2] is never present. If mayBeDimAction is true,
        /// the read of args[2] throws, is caught, and value stays null. For example, "fakeon 5"
        /// sends code 2 with a null value for device 5 after confirming that the device exists.
        /// </summary>
        private static void PerformFakeAction(string[] args, int action, bool mayBeDimAction)
        {
            DeviceProxy d = GetProxy().Device;
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric DeviceID as argument.");
            }
            else
            {
                try
                {
                    int deviceId;
                    int? value = null;
                    bool success = int.TryParse(args[1], out deviceId);

                    if (mayBeDimAction)
                    {
                        try
                        {
                            int iValue;
                            if (int.TryParse(args[2], out iValue))
                            {
                                value = iValue;
                            }
                        }
                        catch
                        {
                            // the optional extra parameter simply was not supplied so it's the thing wrong :)
                        }
                    }

                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                        return;
                    }

                    Device device = d.GetDeviceById(deviceId);
                    
                    if (device == null)
                    {
                        Console.WriteLine(string.Format("No device with ID {0} found!", deviceId));
                        return;
                    }

                    // Unlike PerformAction, no boolean is passed: the call takes only the device
                    // ID, the action code and the optional value.
                    d.SetDeviceStateAndDimLevelByDeviceId(deviceId, action, value);
                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the Scheduling part of the proxy. The ID is checked with GetScheduleModeById, and
        /// only a mode that comes back is made active with SetScheduleModeActive.
        /// </summary>
        private static void SetActiveSystemMode(string[] args)
        {
            SchedulingProxy d = GetProxy().Scheduling;
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric SystemModeID as argument.");
            }
            else
            {
                try
                {
                    int scheduleModeId;
                    bool success = int.TryParse(args[1], out scheduleModeId);
                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of system mode in this position.", args[1]));
                        return;
                    }

                    ScheduleMode scheduleMode = d.GetScheduleModeById(scheduleModeId);
                    if (scheduleMode == null)
                    {
                        Console.WriteLine(string.Format("No schedule mode with ID {0} found!", scheduleModeId));
                        return;
                    }

                    d.SetScheduleModeActive(scheduleModeId);
                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same pattern for scenarios: parse the ID, call GetScenarioById, and call
        /// SetScenarioActive only when a scenario comes back. Parse errors, a missing scenario and
        /// service exceptions each print one message.
        /// </summary>
        private static void SetActiveScenario(string[] args)
        {
            SchedulingProxy d = GetProxy().Scheduling;
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric ScenarioID as argument.");
            }
            else
            {
                try
                {
                    int scenarioId;
                    bool success = int.TryParse(args[1], out scenarioId);
                    if (!success)
                    {
                        Console.WriteLine(string.Format("Could not parse {0} as numeric value. Expecting ID of device in this position.", args[1]));
                        return;
                    }

                    Scenario scenario = d.GetScenarioById(scenarioId);
                    if (scenario == null)
                    {
                        Console.WriteLine(string.Format("No scenario with ID {0} found!", scenarioId));
                        return;
                    }

                    d.SetScenarioActive(scenarioId);
                    Console.Write("Request sent.");
                }
                catch (Exception ex)
                {
                    Console.Write("Request failed. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prints one line per device as ID, NativeID and Name separated by tabs, ordered by Name.
        /// The whole text is built in the StringBuilder and written after the heading line.
        /// </summary>
        private static void GetDevices()
        {
            StringBuilder sb = new StringBuilder();
            DeviceProxy d = GetProxy().Device;

            Device[] devices = d.GetDevices();
            foreach (Device dev in devices.OrderBy(x => x.Name))
            {
                if (dev != null)
                {
                    sb.Append(dev.ID);
                    sb.Append("\t");
                    sb.Append(dev.NativeID);
                    sb.Append("\t");
                    sb.Append(dev.Name);
                    // Each row ends with "\n" rather than Environment.NewLine, so the output ends
                    // with a newline after the last row.
                    sb.Append("\n");
                }
            }

            Console.WriteLine("Listing devices by ID, NativeID and Name");
            Console.Write(sb.ToString());

        }

        /// <summary>
        /// Same listing as GetDevices but for groups, with only ID and Name. The ID column holds
        /// the values that turnongroup, turnoffgroup, dimgroup, groupasscheduled and
        /// syncdevicegroup take.
        /// </summary>
        private static void GetDeviceGroups()
        {
            StringBuilder sb = new StringBuilder();
            DeviceProxy d = GetProxy().Device;

            DeviceGroup[] groups = d.GetDeviceGroups();
            foreach (DeviceGroup deviceGroup in groups.OrderBy(x => x.Name))
            {
                if (deviceGroup != null)
                {
                    sb.Append(deviceGroup.ID);
                    sb.Append("\t");
                    sb.Append(deviceGroup.Name);
                    sb.Append("\n");
                }
            }

            Console.WriteLine("Listing device groups by ID and Name");
            // This hint line is printed whether or not any groups are returned.
            Console.WriteLine("To access devices not connected to a group, use ID -1");
            Console.Write(sb.ToString());

        }

        /// <summary>
        /// Lists scenarios ordered by name, with the IDs that setactivescenario takes.
        /// </summary>
        private static void GetScenarios()
        {
            StringBuilder sb = new StringBuilder();
            SchedulingProxy d = GetProxy().Scheduling;
            Scenario[] scenes = d.GetScenarios();
            foreach (Scenario scene in scenes.OrderBy(x => x.Name))
            {
                if (scene != null)
                {
                    sb.Append(scene.ID);
                    sb.Append("\t");
                    sb.Append(scene.Name);
                    sb.Append("\n");
                }
            }

            Console.WriteLine("Listing scenarios by ID and Name");
            Console.Write(sb.ToString());
        }

        /// <summary>
        /// Lists schedule modes ordered by name, with the IDs that setactivesystemmode takes. The
        /// command calls them system modes, while the proxy calls them schedule modes.
        /// </summary>
        private static void GetSystemModes()
        {
            StringBuilder sb = new StringBuilder();
            SchedulingProxy d = GetProxy().Scheduling;
            ScheduleMode[] modes = d.GetScheduleModes();
            foreach (ScheduleMode mode in modes.OrderBy(x => x.Name))
            {
                if (mode != null)
                {
                    sb.Append(mode.ID);
                    sb.Append("\t");
                    sb.Append(mode.Name);
                    sb.Append("\n");
                }
            }

            Console.WriteLine("Listing system modes by ID and Name");
            Console.Write(sb.ToString());
        }

        /// <summary>
        /// Prints On, Off or Unknown for one device, read from its CurrentState.ID.
        /// </summary>
        private static void GetDeviceStatus(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Invalid argument. Missing numeric ID as argument.");
            }
            else
            {
                DeviceProxy d = GetProxy().Device;
                Device dev;
                // Convert.ToInt32 runs inside the try, so a non-numeric ID and a failed service
                // call both end in the same "Unknown or missing device" message.
                try
                {
                    dev = d.GetDeviceById(Convert.ToInt32(args[1]));
                }
                catch
                {
                    Console.WriteLine(string.Format("Unknown or missing device {0}.", args[1]));
                    return;
                }

                if (dev != null)
                {
                    // State ID 2 prints On and 1 prints Off, the same numbers turnon and turnoff
                    // send as action codes. Every other ID prints Unknown; for example, a device
                    // whose CurrentState.ID is 3 shows Unknown.
                    if (dev.CurrentState.ID == 2)
                        Console.WriteLine("On");
                    else if (dev.CurrentState.ID == 1)
                        Console.WriteLine("Off");
                    else
                        Console.WriteLine("Unknown");

                }
                else
                {
                    // A null device gets the same message as a failed lookup, so the two cases
                    // cannot be told apart in the output.
                    Console.WriteLine(string.Format("Unknown or missing device {0}.", args[1]));
                }
            }
        }
    }
}
