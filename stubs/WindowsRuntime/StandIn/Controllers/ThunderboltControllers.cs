// Stand-in for the Thunderbolt hardware and its driver, behind Windows.Devices.Custom.CustomDevice
// and Windows.Devices.Enumeration.DeviceWatcher. This class is Windows' side of it: the entry
// points by which a test (or the README's run) plugs and unplugs controllers and devices and reads
// back what the app did.
//
// Where the controllers come from:
//   - the JSON model file named by the environment variable TBT_CONTROLLERS_MODEL (see
//     stubs/controllers.sample.json and ControllerModel.cs), loaded on first use of the stand-in;
//   - or a test, through PlugController / LoadModelJson / LoadModelFile.
//
// What the driver does (ControllerDriver.cs): it answers the IOCTLs of drivers_api.IoctlDefs in the
// driver's wire format: API version, device info, topology, approved list, approve a device (once or
// always tunnels it, DeviceTunneled follows; always also adds it to the approved list; rejected marks
// it Rejected), remove an approval, and the event queues (acquire, flush = control action 2, wait,
// retrieve, release). A reply that doesn't fit the output buffer fails with
// ERROR_INSUFFICIENT_BUFFER. An event goes to each event queue the app holds on the controller at
// the time; with none it is lost (a test waits for CountPendingWaits(id) > 0 before plugging).
//
// Entry points (all thread-safe; an unknown controller id throws ArgumentException, except in
// GetController, which gives null):
//   LoadModelFile(path) / LoadModelJson(json)   unplug all controllers, plug the model's
//   PlugController(model)                       a watcher reports it Added
//   UnplugController(id) / UnplugAllControllers()   a watcher reports it Removed; IOCTLs on its
//                                               handles fail, but waits stay pending until cancelled
//   PlugEndPoint(id, endPoint)                  SL1/SL2 and not approved: WaitingForUserApproval and
//                                               ApproveDeviceRequired; else it connects (tunnels
//                                               at SL0, or SL1/SL2 when approved) and DeviceConnected
//   UnplugEndPoint(id, uniqueId)                it and the devices behind it go, DeviceDisconncted each
//   ConnectHostToHost(id, link) / DisconnectHostToHost(id, routeString)
//                                               InterDomainConnected / InterDomainDisconnected
//   FailDriver(id)                              pending waits and every later IOCTL fail
//   RefuseRemovals(id, refuse)                  RemoveApprovedConnection fails (access denied)
//   GetController(id)                           a copy of its state: end points, approved list, ...
//   CountEventQueues(id)                        how many event queues the app holds on it
//   CountPendingWaits(id)                       how many waits for events are pending on it
//   PluggedControllerIds, MakeControllerId(...)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Devices.Enumeration;

namespace Windows.StandIn.Controllers
{
    public static class ThunderboltControllers
    {
        /// <summary>The environment variable that names the JSON model file.</summary>
        public const string ModelVariable = "TBT_CONTROLLERS_MODEL";

        /// <summary>The driver's device interface class (drivers_api.IoctlDefs.DeviceInterfaceGuid).</summary>
        public static readonly Guid ThunderboltInterfaceClass = new Guid("b101923a-e86e-4f98-b22f-84360f2ea5b7");

        /// <summary>Guards all state of the stand-in: controllers, their drivers and the watchers.</summary>
        internal static readonly object Sync = new object();

        private static readonly Dictionary<string, ControllerDriver> s_controllers = new Dictionary<string, ControllerDriver>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> s_order = new List<string>();
        private static readonly List<DeviceWatcher> s_watchers = new List<DeviceWatcher>();
        private static bool s_loaded;

        private static readonly Regex s_interfaceId = new Regex(@"^\\\\\?\\.+#\{(?<guid>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\}$");
        private static readonly Regex s_selector = new Regex(@"System\.Devices\.InterfaceClassGuid:=""\{(?<guid>[0-9a-fA-F-]{36})\}""");

        /// <summary>A device interface id as Windows writes them for a PCI device:
        /// \\?\PCI#VEN_8086&amp;DEV_15EB&amp;SUBSYS_00000000&amp;REV_06#4&amp;1a2b3c4d&amp;0&amp;00E0#{b101923a-...}.
        /// The instance (e.g. "4&amp;1a2b3c4d&amp;0&amp;00E0") tells controllers apart.</summary>
        public static string MakeControllerId(ushort vendorId, ushort deviceId, byte revision, string instance)
        {
            return $"\\\\?\\PCI#VEN_{vendorId:X4}&DEV_{deviceId:X4}&SUBSYS_00000000&REV_{revision:X2}#{instance}#{{{ThunderboltInterfaceClass:D}}}";
        }

        /// <summary>Unplugs all controllers and plugs those of the JSON model file.</summary>
        public static void LoadModelFile(string path)
        {
            LoadModelJson(File.ReadAllText(path));
        }

        /// <summary>Unplugs all controllers and plugs those of the JSON model ({ "controllers": [...] }).</summary>
        public static void LoadModelJson(string json)
        {
            var model = _Parse(json);
            lock (Sync)
            {
                _EnsureLoaded();
                _UnplugAll();
                _PlugAll(model);
            }
        }

        /// <summary>Plugs a controller in (the stand-in keeps its own copy of the model); watchers
        /// report it Added.</summary>
        public static void PlugController(ControllerModel controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }
            var copy = ModelJson.Clone(controller);
            _Validate(copy);
            lock (Sync)
            {
                _EnsureLoaded();
                _Plug(copy);
            }
        }

        /// <summary>Unplugs a controller; watchers report it Removed. IOCTLs on its open handles fail
        /// (ERROR_DEVICE_REMOVED), but waits for events stay pending until cancelled.</summary>
        public static void UnplugController(string controllerId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                var driver = _Get(controllerId);
                _Unplug(driver);
            }
        }

        public static void UnplugAllControllers()
        {
            lock (Sync)
            {
                _EnsureLoaded();
                _UnplugAll();
            }
        }

        /// <summary>The ids of the plugged-in controllers, in plug order.</summary>
        public static IReadOnlyList<string> PluggedControllerIds
        {
            get
            {
                lock (Sync)
                {
                    _EnsureLoaded();
                    return s_order.ToList();
                }
            }
        }

        /// <summary>A copy of a plugged-in controller's state (end points with their states and
        /// in-approved-list flags, approved list, host-to-host links, ...); null if it isn't plugged in.</summary>
        public static ControllerModel GetController(string controllerId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                return s_controllers.TryGetValue(controllerId, out var driver) ? ModelJson.Clone(driver.Model) : null;
            }
        }

        /// <summary>How many event queues the app holds on the controller (acquired, not released).</summary>
        public static int CountEventQueues(string controllerId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                return _Get(controllerId).QueueCount;
            }
        }

        public static int CountPendingWaits(string controllerId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                return _Get(controllerId).PendingWaits;
            }
        }

        /// <summary>Plugs a device in (its State is set by the plug rule, see ControllerDriver).</summary>
        public static void PlugEndPoint(string controllerId, EndPointModel endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(nameof(endPoint));
            }
            var copy = ModelJson.Clone(endPoint);
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).PlugEndPoint(copy);
            }
        }

        /// <summary>Unplugs the device with this unique id, and the devices behind it.</summary>
        public static void UnplugEndPoint(string controllerId, byte[] uniqueId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).UnplugEndPoint(uniqueId ?? throw new ArgumentNullException(nameof(uniqueId)));
            }
        }

        /// <summary>Connects a host-to-host link (state Connected).</summary>
        public static void ConnectHostToHost(string controllerId, HostToHostLinkModel link)
        {
            if (link == null)
            {
                throw new ArgumentNullException(nameof(link));
            }
            var copy = ModelJson.Clone(link);
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).ConnectHostToHost(copy);
            }
        }

        /// <summary>Disconnects the host-to-host link with this route string.</summary>
        public static void DisconnectHostToHost(string controllerId, byte[] routeString)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).DisconnectHostToHost(routeString ?? throw new ArgumentNullException(nameof(routeString)));
            }
        }

        /// <summary>The controller's driver fails: a pending WaitForEvent fails, and so does every IOCTL
        /// after it (ERROR_GEN_FAILURE), until the controller is unplugged and plugged again.</summary>
        public static void FailDriver(string controllerId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).Fail();
            }
        }

        /// <summary>While set, the driver refuses to remove approvals (ERROR_ACCESS_DENIED).</summary>
        public static void RefuseRemovals(string controllerId, bool refuse)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                _Get(controllerId).RefuseRemovals = refuse;
            }
        }

        // ---- Windows' side: used by CustomDevice and DeviceWatcher ----

        internal static ControllerDriver Open(string deviceId)
        {
            lock (Sync)
            {
                _EnsureLoaded();
                if (deviceId == null || !s_controllers.TryGetValue(deviceId, out var driver))
                {
                    throw Win32Errors.FileNotFound(deviceId);
                }
                return driver;
            }
        }

        internal static Guid ParseSelector(string aqsFilter)
        {
            var match = s_selector.Match(aqsFilter ?? "");
            if (!match.Success)
            {
                throw new ArgumentException("The stand-in's watcher knows the selectors of CustomDevice.GetDeviceSelector only: " + aqsFilter);
            }
            return Guid.Parse(match.Groups["guid"].Value);
        }

        /// <summary>Called by DeviceWatcher.Start under Sync: gives the plugged-in controllers of its
        /// interface class, and reports it later ones.</summary>
        internal static IEnumerable<string> AttachWatcher(DeviceWatcher watcher)
        {
            _EnsureLoaded();
            if (!s_watchers.Contains(watcher))
            {
                s_watchers.Add(watcher);
            }
            return s_order.Where(id => _InterfaceClass(id) == watcher.InterfaceClass).ToList();
        }

        internal static void DetachWatcher(DeviceWatcher watcher)
        {
            s_watchers.Remove(watcher);
        }

        // ---- inside ----

        private static void _EnsureLoaded()
        {
            if (s_loaded)
            {
                return;
            }
            s_loaded = true;
            var path = Environment.GetEnvironmentVariable(ModelVariable);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                _PlugAll(_Parse(File.ReadAllText(path)));
            }
            catch (Exception e)
            {
                var message = $"Thunderbolt controller stand-in: cannot load {ModelVariable}={path}: {e.Message}";
                Console.Error.WriteLine(message);
                throw new InvalidOperationException(message, e);
            }
        }

        private static ControllersModel _Parse(string json)
        {
            var model = JsonSerializer.Deserialize<ControllersModel>(json, ModelJson.Options)
                ?? throw new JsonException("the model is empty");
            model.Controllers ??= new List<ControllerModel>();
            foreach (var controller in model.Controllers)
            {
                _Validate(controller);
            }
            var duplicate = model.Controllers.GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                throw new ArgumentException("two controllers have the id " + duplicate.Key);
            }
            return model;
        }

        private static void _Validate(ControllerModel c)
        {
            if (c.Id == null || !s_interfaceId.IsMatch(c.Id))
            {
                throw new ArgumentException("a controller's id is a device interface id, \\\\?\\PCI#VEN_xxxx&DEV_xxxx&SUBSYS_xxxxxxxx&REV_xx#<instance>#{interface class guid}; got " + (c.Id ?? "none"));
            }
            ModelJson.ParseApiVersion(c.ApiVersion);
            c.DeviceInfo ??= new DeviceInfoModel();
            c.HostRouters ??= new List<HostRouterModel>();
            c.EndPoints ??= new List<EndPointModel>();
            c.HostToHostLinks ??= new List<HostToHostLinkModel>();
            c.ApprovedList ??= new List<ApprovedDeviceModel>();
            foreach (var ep in c.EndPoints)
            {
                if (ep.RouteString == null || ep.RouteString.Length < 2 || ep.UniqueId == null)
                {
                    throw new ArgumentException($"controller {c.Id}: an end point has a unique id and a route string of at least two bytes [0, hostPort, ...]");
                }
            }
            if (c.HostToHostLinks.Any(l => l.RouteString == null || l.RouteString.Length < 2))
            {
                throw new ArgumentException($"controller {c.Id}: a host-to-host link has a route string of at least two bytes [0, hostPort, ...]");
            }
            if (c.ApprovedList.Any(a => a.UniqueId == null))
            {
                throw new ArgumentException($"controller {c.Id}: an approved list entry has a unique id");
            }
        }

        private static Guid _InterfaceClass(string id)
        {
            return Guid.Parse(s_interfaceId.Match(id).Groups["guid"].Value);
        }

        private static ControllerDriver _Get(string controllerId)
        {
            if (controllerId == null || !s_controllers.TryGetValue(controllerId, out var driver))
            {
                throw new ArgumentException("no controller is plugged in with the id " + controllerId);
            }
            return driver;
        }

        private static void _PlugAll(ControllersModel model)
        {
            foreach (var controller in model.Controllers)
            {
                _Plug(controller);
            }
        }

        private static void _Plug(ControllerModel model)
        {
            if (s_controllers.ContainsKey(model.Id))
            {
                throw new InvalidOperationException("a controller with this id is already plugged in: " + model.Id);
            }
            var driver = new ControllerDriver(model);
            driver.MarkApprovedEndPoints();
            s_controllers.Add(model.Id, driver);
            s_order.Add(model.Id);
            var interfaceClass = _InterfaceClass(model.Id);
            foreach (var watcher in s_watchers.Where(w => w.InterfaceClass == interfaceClass))
            {
                watcher.NotifyAdded(model.Id);
            }
        }

        private static void _Unplug(ControllerDriver driver)
        {
            var id = driver.Model.Id;
            s_controllers.Remove(id);
            s_order.RemoveAll(i => string.Equals(i, id, StringComparison.OrdinalIgnoreCase));
            driver.Remove();
            foreach (var watcher in s_watchers)
            {
                watcher.NotifyRemoved(id);
            }
        }

        private static void _UnplugAll()
        {
            foreach (var id in s_order.ToList())
            {
                _Unplug(s_controllers[id]);
            }
        }
    }
}
