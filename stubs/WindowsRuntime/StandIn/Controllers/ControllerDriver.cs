// Stand-in for the Thunderbolt driver of one controller: answers the IOCTLs of the app's
// drivers_api.IoctlDefs (device type 42) from the controller's model, in the driver's wire format
// (DriverWire.cs), and keeps its event queues. State is guarded by ThunderboltControllers.Sync.
// Failures are the exceptions Windows raises for the driver's Win32 errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Custom;
using Windows.Storage.Streams;

namespace Windows.StandIn.Controllers
{
    internal static class Win32Errors
    {
        internal static Exception InsufficientBuffer() =>
            new COMException("The data area passed to a system call is too small. (Exception from HRESULT: 0x8007007A)", unchecked((int)0x8007007A));

        internal static Exception InvalidParameter(string why) =>
            new ArgumentException("The parameter is incorrect. (" + why + ")");

        internal static Exception InvalidFunction() =>
            new COMException("Incorrect function. (Exception from HRESULT: 0x80070001)", unchecked((int)0x80070001));

        internal static Exception NotFound(string why) =>
            new COMException("Element not found. (" + why + ") (Exception from HRESULT: 0x80070490)", unchecked((int)0x80070490));

        internal static Exception NoMoreItems() =>
            new COMException("No more data is available. (Exception from HRESULT: 0x80070103)", unchecked((int)0x80070103));

        internal static Exception AccessDenied() =>
            new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005)");

        internal static Exception DeviceRemoved() =>
            new COMException("The device has been removed. (Exception from HRESULT: 0x80070651)", unchecked((int)0x80070651));

        internal static Exception GenFailure() =>
            new COMException("A device attached to the system is not functioning. (Exception from HRESULT: 0x8007001F)", unchecked((int)0x8007001F));

        internal static Exception FileNotFound(string id) =>
            new FileNotFoundException("The system cannot find the file specified. (Exception from HRESULT: 0x80070002)", id);
    }

    internal sealed class ControllerDriver
    {
        // drivers_api.IoctlDefs: device type and function numbers.
        private const ushort DeviceType = 42;
        private const ushort GetTbtInfo = 2078;
        private const ushort ApprovePciDevice = 2079;
        private const ushort WaitForEvent = 2080;
        private const ushort RetrieveEventData = 2081;
        private const ushort EventsQueueControl = 2082;
        private const ushort GetApiVersion = 2083;
        private const ushort GetApprovedConnectionsList = 2084;
        private const ushort RemoveApprovedConnection = 2085;
        private const ushort GetDeviceInfo = 2089;
        private const ushort AcquireEventsQueue = 2093;
        private const ushort ReleaseEventsQueue = 2094;

        // Data versions of drivers_api's classes.
        private const uint DeviceInfoVersion = 3;
        private const uint HostRouterVersion = 5;
        private const uint EndPointVersion = 5;
        private const uint InterDomainVersion = 4;
        private const uint TopologyVersion = 3;
        private const uint DriverEventVersion = 4;
        private const uint ApprovedConnectionVersion = 2;
        private const uint ApprovedListVersion = 1;
        private const uint ApprovePciDeviceVersion = 3;
        private const uint RemoveApprovedConnectionVersion = 1;

        // m_nodeType of the topology nodes.
        private const uint HostRouterNode = 0;
        private const uint EndPointNode = 1;
        private const uint InterDomainNode = 2;

        // drivers_api.DriverEvent.Event
        internal enum DriverEventKind : uint
        {
            DeviceConnected = 2,
            ApproveDeviceRequired = 3,
            DeviceDisconnected = 4,
            DeviceTunneled = 5,
            InterDomainConnected = 6,
            InterDomainDisconnected = 7
        }

        private sealed class EventQueue
        {
            internal readonly Queue<byte[]> Events = new Queue<byte[]>();
            internal readonly List<TaskCompletionSource<bool>> Waiters = new List<TaskCompletionSource<bool>>();
        }

        // Queue ids are unique in the process and never 0.
        private static uint s_lastQueueId;

        private readonly Dictionary<uint, EventQueue> _queues = new Dictionary<uint, EventQueue>();
        private ulong _sequence;

        internal ControllerDriver(ControllerModel model)
        {
            Model = model;
            (ApiMajor, ApiMinor) = ModelJson.ParseApiVersion(model.ApiVersion);
        }

        internal ControllerModel Model { get; }
        internal uint ApiMajor { get; }
        internal uint ApiMinor { get; }
        internal bool Removed { get; private set; }
        internal bool Failed { get; private set; }
        internal bool RefuseRemovals { get; set; }
        internal int QueueCount => _queues.Count;
        internal int PendingWaits => _queues.Values.Sum(q => q.Waiters.Count);

        private static object Sync => ThunderboltControllers.Sync;

        // ---- IOCTLs ----

        internal async Task<uint> DispatchAsync(IOControlCode code, IBuffer input, IBuffer output, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            byte[] request = input == null ? Array.Empty<byte>() : input.ToArray();
            if (code.DeviceType == DeviceType && code.Function == WaitForEvent)
            {
                return await _WaitForEventAsync(request, output, token).ConfigureAwait(false);
            }
            lock (Sync)
            {
                _CheckUsable();
                if (code.DeviceType != DeviceType)
                {
                    throw Win32Errors.InvalidFunction();
                }
                switch (code.Function)
                {
                    case GetApiVersion:
                        return _Reply(output, BitConverter.GetBytes(ApiMajor).Concat(BitConverter.GetBytes(ApiMinor)).ToArray());
                    case GetDeviceInfo:
                        return _Reply(output, _DeviceInfoPayload());
                    case GetTbtInfo:
                        return _Reply(output, _TopologyPayload());
                    case GetApprovedConnectionsList:
                        return _Reply(output, _ApprovedListPayload());
                    case ApprovePciDevice:
                        _Approve(request);
                        return _Reply(output, null);
                    case RemoveApprovedConnection:
                        _RemoveApproval(request);
                        return _Reply(output, null);
                    case AcquireEventsQueue:
                        return _Reply(output, BitConverter.GetBytes(_AcquireQueue(request)));
                    case EventsQueueControl:
                        _QueueControl(request);
                        return _Reply(output, null);
                    case RetrieveEventData:
                        return _RetrieveEvent(request, output);
                    case ReleaseEventsQueue:
                        _ReleaseQueue(request);
                        return _Reply(output, null);
                    default:
                        throw Win32Errors.InvalidFunction();
                }
            }
        }

        private void _CheckUsable()
        {
            if (Failed)
            {
                throw Win32Errors.GenFailure();
            }
            if (Removed)
            {
                throw Win32Errors.DeviceRemoved();
            }
        }

        /// <summary>Copies the reply into the output buffer and gives its length; a reply that doesn't
        /// fit fails with ERROR_INSUFFICIENT_BUFFER, as the driver's buffered IOCTLs do.</summary>
        private static uint _Reply(IBuffer output, byte[] reply)
        {
            reply ??= Array.Empty<byte>();
            if (output == null)
            {
                if (reply.Length > 0)
                {
                    throw Win32Errors.InsufficientBuffer();
                }
                return 0;
            }
            if (reply.Length > output.Capacity)
            {
                throw Win32Errors.InsufficientBuffer();
            }
            var data = ((ArrayBuffer)output).Data;
            Array.Copy(reply, data, reply.Length);
            output.Length = (uint)reply.Length;
            return (uint)reply.Length;
        }

        private static uint[] _Uints(byte[] request, int count, string what)
        {
            if (request.Length < count * 4)
            {
                throw Win32Errors.InvalidParameter(what + " needs " + (count * 4) + " bytes of input, got " + request.Length);
            }
            var values = new uint[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = BitConverter.ToUInt32(request, i * 4);
            }
            return values;
        }

        private EventQueue _Queue(uint id)
        {
            if (!_queues.TryGetValue(id, out var queue))
            {
                throw Win32Errors.InvalidParameter("no event queue " + id);
            }
            return queue;
        }

        private uint _AcquireQueue(byte[] request)
        {
            var queueType = _Uints(request, 1, "AcquireEventsQueue")[0];
            if (queueType != 0)
            {
                throw Win32Errors.InvalidParameter("queue type " + queueType);
            }
            var id = ++s_lastQueueId;
            _queues.Add(id, new EventQueue());
            return id;
        }

        private void _QueueControl(byte[] request)
        {
            var values = _Uints(request, 2, "EventsQueueControl");
            var queue = _Queue(values[1]);
            if (values[0] != 2)
            {
                throw Win32Errors.InvalidParameter("queue control action " + values[0]);
            }
            queue.Events.Clear();
        }

        private void _ReleaseQueue(byte[] request)
        {
            var values = _Uints(request, 2, "ReleaseEventsQueue");
            var queue = _Queue(values[1]);
            _queues.Remove(values[1]);
            // A wait still pending on the queue is aborted.
            foreach (var waiter in queue.Waiters.ToList())
            {
                waiter.TrySetCanceled();
            }
        }

        private uint _RetrieveEvent(byte[] request, IBuffer output)
        {
            var queue = _Queue(_Uints(request, 1, "RetrieveEventData")[0]);
            if (queue.Events.Count == 0)
            {
                throw Win32Errors.NoMoreItems();
            }
            // The event stays queued when the buffer is too small, so it can be asked for again.
            var written = _Reply(output, queue.Events.Peek());
            queue.Events.Dequeue();
            return written;
        }

        /// <summary>Waits until an event is queued for the queue, then gives the event's length (a
        /// ulong); the event stays queued for RetrieveEventData. Cancelling the call aborts it
        /// (TaskCanceledException); a failed driver fails it; on an unplugged controller it waits until
        /// cancelled.</summary>
        private async Task<uint> _WaitForEventAsync(byte[] request, IBuffer output, CancellationToken token)
        {
            uint queueId;
            lock (Sync)
            {
                if (Failed)
                {
                    throw Win32Errors.GenFailure();
                }
                queueId = _Uints(request, 2, "WaitForEvent")[1];
                if (!Removed)
                {
                    _Queue(queueId);
                }
                if (output == null || output.Capacity < 8)
                {
                    throw Win32Errors.InsufficientBuffer();
                }
            }
            while (true)
            {
                var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventQueue queue = null;
                lock (Sync)
                {
                    if (Failed)
                    {
                        throw Win32Errors.GenFailure();
                    }
                    if (!Removed)
                    {
                        queue = _Queue(queueId);
                        if (queue.Events.Count > 0)
                        {
                            return _Reply(output, BitConverter.GetBytes((ulong)queue.Events.Peek().Length));
                        }
                        queue.Waiters.Add(waiter);
                    }
                }
                try
                {
                    using (token.Register(() => waiter.TrySetCanceled()))
                    {
                        await waiter.Task.ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (queue != null)
                    {
                        lock (Sync)
                        {
                            queue.Waiters.Remove(waiter);
                        }
                    }
                }
            }
        }

        // ---- approvals ----

        private void _Approve(byte[] request)
        {
            byte[] routeString, uniqueId;
            byte connectionId;
            uint approval;
            try
            {
                var reader = new WireReader(request);
                reader.Header(ApprovePciDeviceVersion);
                var type = reader.U32();
                if (type != 0)
                {
                    throw new FormatException("request type " + type + ", expected 0 (PCI device connection)");
                }
                routeString = reader.Bytes();
                uniqueId = reader.Bytes();
                connectionId = reader.U8();
                approval = reader.U32();
                reader.Reserved();
            }
            catch (FormatException e)
            {
                throw Win32Errors.InvalidParameter("ApprovePciDeviceConnectionData: " + e.Message);
            }
            if (approval > 3)
            {
                throw Win32Errors.InvalidParameter("approval type " + approval);
            }
            var ep = Model.EndPoints.FirstOrDefault(e => e.UniqueId.SequenceEqual(uniqueId));
            if (ep == null)
            {
                throw Win32Errors.NotFound("no device with that unique id");
            }
            if (!ep.RouteString.SequenceEqual(routeString) || ep.ConnectionId != connectionId)
            {
                throw Win32Errors.InvalidParameter("route string or connection id do not match the device's");
            }

            if (approval == 0)
            {
                // Rejected
                ep.State = EndPointState.Rejected;
                return;
            }
            if (approval >= 2)
            {
                // ApprovedAlways, ApprovedAlwaysAddToPreBoot
                var entry = _ApprovedEntry(ep.UniqueId);
                if (entry == null)
                {
                    entry = new ApprovedDeviceModel { UniqueId = ep.UniqueId.ToArray(), VendorName = ep.VendorName, ModelName = ep.ModelName };
                    Model.ApprovedList.Add(entry);
                }
                entry.InPreBoot = approval == 3;
                ep.IsInApprovedList = true;
            }
            if (ep.State != EndPointState.Tunneled)
            {
                ep.State = EndPointState.Tunneled;
                _RaiseEndPointEvent(DriverEventKind.DeviceTunneled, ep);
                _ConnectChildren(ep);
            }
        }

        private void _RemoveApproval(byte[] request)
        {
            byte[] uniqueId;
            try
            {
                var reader = new WireReader(request);
                reader.Header(RemoveApprovedConnectionVersion);
                uniqueId = reader.Bytes();
                reader.Reserved();
            }
            catch (FormatException e)
            {
                throw Win32Errors.InvalidParameter("RemoveApprovedConnectionFromAcl: " + e.Message);
            }
            if (RefuseRemovals)
            {
                throw Win32Errors.AccessDenied();
            }
            var entry = _ApprovedEntry(uniqueId);
            if (entry == null)
            {
                throw Win32Errors.NotFound("the device is not in the approved list");
            }
            Model.ApprovedList.Remove(entry);
            foreach (var ep in Model.EndPoints.Where(e => e.UniqueId.SequenceEqual(uniqueId)))
            {
                ep.IsInApprovedList = false;
            }
        }

        private ApprovedDeviceModel _ApprovedEntry(byte[] uniqueId)
        {
            return Model.ApprovedList.FirstOrDefault(a => a.UniqueId.SequenceEqual(uniqueId));
        }

        // ---- Windows' side (called by ThunderboltControllers under Sync) ----

        /// <summary>Marks the end points in the approved list (the model is as loaded otherwise).</summary>
        internal void MarkApprovedEndPoints()
        {
            foreach (var ep in Model.EndPoints)
            {
                ep.IsInApprovedList |= _ApprovedEntry(ep.UniqueId) != null;
            }
        }

        internal void PlugEndPoint(EndPointModel ep)
        {
            if (ep.RouteString == null || ep.RouteString.Length < 2)
            {
                throw new ArgumentException("an end point's route string has at least two bytes: [0, hostPort, ...]");
            }
            if (ep.UniqueId == null || Model.EndPoints.Any(e => e.UniqueId.SequenceEqual(ep.UniqueId)))
            {
                throw new ArgumentException("an end point with this unique id is already plugged in (or it has none)");
            }
            if (Model.EndPoints.Any(e => e.RouteString.SequenceEqual(ep.RouteString)))
            {
                throw new ArgumentException("an end point with this route string is already plugged in");
            }
            Model.EndPoints.Add(ep);
            _Connect(ep);
        }

        /// <summary>Unplugs the end point and those behind it (deepest first), each with a
        /// DeviceDisconncted event.</summary>
        internal void UnplugEndPoint(byte[] uniqueId)
        {
            var ep = Model.EndPoints.FirstOrDefault(e => e.UniqueId.SequenceEqual(uniqueId));
            if (ep == null)
            {
                throw new ArgumentException("no end point with this unique id is plugged in");
            }
            var gone = Model.EndPoints
                .Where(e => e.RouteString.Length >= ep.RouteString.Length && e.RouteString.Take(ep.RouteString.Length).SequenceEqual(ep.RouteString))
                .OrderByDescending(e => e.RouteString.Length)
                .ToList();
            foreach (var e in gone)
            {
                Model.EndPoints.Remove(e);
                _RaiseEndPointEvent(DriverEventKind.DeviceDisconnected, e);
            }
        }

        internal void ConnectHostToHost(HostToHostLinkModel link)
        {
            if (link.RouteString == null || link.RouteString.Length < 2)
            {
                throw new ArgumentException("a host-to-host link's route string has at least two bytes: [0, hostPort, ...]");
            }
            if (Model.HostToHostLinks.Any(l => l.RouteString.SequenceEqual(link.RouteString)))
            {
                throw new ArgumentException("a host-to-host link with this route string is already connected");
            }
            link.State = HostToHostState.Connected;
            Model.HostToHostLinks.Add(link);
            _Raise(DriverEventKind.InterDomainConnected, _InterDomainNode(link));
        }

        internal void DisconnectHostToHost(byte[] routeString)
        {
            var link = Model.HostToHostLinks.FirstOrDefault(l => l.RouteString.SequenceEqual(routeString));
            if (link == null)
            {
                throw new ArgumentException("no host-to-host link with this route string");
            }
            Model.HostToHostLinks.Remove(link);
            link.State = HostToHostState.Idle;
            _Raise(DriverEventKind.InterDomainDisconnected, _InterDomainNode(link));
        }

        /// <summary>The controller is unplugged: IOCTLs on its handles fail (ERROR_DEVICE_REMOVED), but
        /// a wait, pending or new, stays pending until cancelled, so an event loop on the handle
        /// doesn't take the unplug for a failed driver.</summary>
        internal void Remove()
        {
            Removed = true;
            _queues.Clear();
        }

        /// <summary>The driver fails: pending waits fail, and so does every IOCTL from now on.</summary>
        internal void Fail()
        {
            Failed = true;
            foreach (var queue in _queues.Values)
            {
                foreach (var waiter in queue.Waiters.ToList())
                {
                    waiter.TrySetException(Win32Errors.GenFailure());
                }
            }
        }

        /// <summary>Plug rule: behind a device that isn't tunnelled it waits (UpstreamNotTunneled); at
        /// SL1 / SL2 a device not in the approved list waits for approval (ApproveDeviceRequired);
        /// at SL3 / SL4 it connects without a PCIe tunnel; else it tunnels. DeviceConnected
        /// follows all but the approval case.</summary>
        private void _Connect(EndPointModel ep)
        {
            var inList = _ApprovedEntry(ep.UniqueId) != null;
            ep.IsInApprovedList = inList;
            var parent = _Parent(ep);
            var securityLevel = Model.DeviceInfo.SecurityLevel;
            if (parent != null && parent.State != EndPointState.Tunneled)
            {
                ep.State = EndPointState.UpstreamNotTunneled;
            }
            else if ((securityLevel == 1 || securityLevel == 2) && !inList)
            {
                ep.State = EndPointState.WaitingForUserApproval;
                _RaiseEndPointEvent(DriverEventKind.ApproveDeviceRequired, ep);
                return;
            }
            else if (securityLevel >= 3)
            {
                ep.State = EndPointState.Connected;
            }
            else
            {
                ep.State = EndPointState.Tunneled;
            }
            _RaiseEndPointEvent(DriverEventKind.DeviceConnected, ep);
            if (ep.State == EndPointState.Tunneled)
            {
                _ConnectChildren(ep);
            }
        }

        /// <summary>Once a device tunnels, the devices waiting behind it are connected by the plug rule.</summary>
        private void _ConnectChildren(EndPointModel parent)
        {
            foreach (var child in Model.EndPoints.Where(e => _Parent(e) == parent && e.State == EndPointState.UpstreamNotTunneled).ToList())
            {
                _Connect(child);
            }
        }

        private EndPointModel _Parent(EndPointModel ep)
        {
            if (ep.RouteString.Length <= 2)
            {
                return null;
            }
            var parentRoute = ep.RouteString.Take(ep.RouteString.Length - 1).ToArray();
            return Model.EndPoints.FirstOrDefault(e => e.RouteString.SequenceEqual(parentRoute));
        }

        // ---- events ----

        private void _RaiseEndPointEvent(DriverEventKind kind, EndPointModel ep)
        {
            _Raise(kind, _EndPointNode(ep));
        }

        /// <summary>Queues a DriverEvent with its node for every event queue; with none, it is lost.</summary>
        private void _Raise(DriverEventKind kind, byte[] node)
        {
            var writer = new WireWriter().Header(DriverEventVersion, ++_sequence, _Now()).U32((uint)kind).Reserved();
            var payload = writer.ToArray().Concat(node).ToArray();
            foreach (var queue in _queues.Values)
            {
                queue.Events.Enqueue(payload);
                foreach (var waiter in queue.Waiters.ToList())
                {
                    waiter.TrySetResult(true);
                }
            }
        }

        // ---- payloads ----

        private static ulong _Now() => (ulong)Environment.TickCount64;

        private byte[] _DeviceInfoPayload()
        {
            var d = Model.DeviceInfo;
            return new WireWriter().Header(DeviceInfoVersion, ++_sequence, _Now())
                .Str(d.DriverVersion)
                .Str(d.DriverBuildTime)
                .Str(d.DriverBuildDate)
                .Str(d.DriverBuildGitHash)
                .Str(d.DriverBuildConfiguration)
                .Str(d.DriverBuildPlatform)
                .Str(d.HostControllerName)
                .U32(d.HostControllerDeviceId)
                .Str(d.BusDeviceFunction)
                .U32(d.NumberOfPorts)
                .U32(d.ThunderboltGeneration)
                .Bool(d.InSafeMode)
                .Bool(d.HostRouterInfoValid)
                .Str(d.FirmwareVersion)
                .U32(d.ProtocolVersion)
                .Bool(d.HostSupportsExternalGpu)
                .U32(d.Rtd3State)
                .Bool(d.NativeEnabled)
                .Bool(d.PreBootSupported)
                .U32(d.NumBootAcl)
                .U32(d.SecurityLevel)
                .U32(d.Initializing)
                .U32(0)
                .U32(d.Flags)
                .U32(0)
                .Str("")
                .Str("")
                .ToArray();
        }

        private byte[] _TopologyPayload()
        {
            var writer = new WireWriter().Header(TopologyVersion, ++_sequence, _Now()).Reserved();
            var nodes = new List<byte[]>();
            writer.U64((ulong)Model.HostRouters.Count);
            var head = writer.ToArray();
            nodes.Add(head);
            nodes.AddRange(Model.HostRouters.Select(_HostRouterNode));
            nodes.Add(new WireWriter().U64((ulong)Model.EndPoints.Count).ToArray());
            nodes.AddRange(Model.EndPoints.Select(_EndPointNode));
            nodes.Add(new WireWriter().U64((ulong)Model.HostToHostLinks.Count).ToArray());
            nodes.AddRange(Model.HostToHostLinks.Select(_InterDomainNode));
            return nodes.SelectMany(n => n).ToArray();
        }

        private byte[] _HostRouterNode(HostRouterModel h)
        {
            return new WireWriter().Header(HostRouterVersion, ++_sequence, _Now())
                .Bytes(h.RouteString)
                .U32(HostRouterNode)
                .Str(h.DeviceId)
                .Bool(h.HostSupportsExternalGpu)
                .Bool(h.Rtd3Capable)
                .Bool(h.NativeEnabled)
                .U8(h.PreBootSupported)
                .U8(h.ProtocolVersion)
                .U8(h.NumBootAcl)
                .U32(h.SecurityLevel)
                .U8(h.NvmMajorVersion)
                .U8(h.NvmMinorVersion)
                .Bool(h.AllowOnly1stDepthUsbDevice)
                .Reserved()
                .ToArray();
        }

        private byte[] _EndPointNode(EndPointModel e)
        {
            return new WireWriter().Header(EndPointVersion, ++_sequence, _Now())
                .Bytes(e.RouteString)
                .U32(EndPointNode)
                .Str(e.ModelName)
                .Str(e.VendorName)
                .Bool(e.CertifiedForWindows)
                .Bool(e.LinkAggregated)
                .Bool(e.RouteString.Length == 2)
                .Bool(e.LaneSpeed20G)
                .Bytes(e.UniqueId)
                .U8(e.ConnectionId)
                .Bool(e.State == EndPointState.Tunneled || e.State == EndPointState.Tunneling)
                .Bool(e.State == EndPointState.Rejected)
                .Bool(e.Boot)
                .U8(e.RejectionReason)
                .U16(e.VendorId)
                .U16(e.ModelId)
                .U8(e.ControllerNum)
                .U8(e.NumOfControllers)
                .Bool(e.Rtd3Supported)
                .Bool(e.ExternalGpu)
                .Str(e.DeviceId)
                .Str(e.NvmVersion)
                .U32((uint)e.State)
                .U32(e.IsInApprovedList ? 1u : 0u)
                .U32(e.Power)
                .U32(e.SecurityLevel)
                .Bool(e.IsUpdatable)
                .Reserved()
                .ToArray();
        }

        private byte[] _InterDomainNode(HostToHostLinkModel l)
        {
            return new WireWriter().Header(InterDomainVersion, ++_sequence, _Now())
                .Bytes(l.RouteString)
                .U32(InterDomainNode)
                .Bool(l.ApproveRequired)
                .Bool(l.LinkAggregated)
                .Bool(l.LaneSpeed20G)
                .Bytes(l.RemoteHostRouterUniqueId)
                .Bytes(l.LocalHostRouterUniqueId)
                .Bytes(l.LocalRouteString)
                .Bytes(l.RemoteRouteString)
                .U32((uint)l.State)
                .Str(l.RemoteHostName)
                .Reserved()
                .ToArray();
        }

        private byte[] _ApprovedListPayload()
        {
            var parts = new List<byte[]>
            {
                new WireWriter().Header(ApprovedListVersion, ++_sequence, _Now()).U64((ulong)Model.ApprovedList.Count).ToArray()
            };
            foreach (var a in Model.ApprovedList)
            {
                parts.Add(new WireWriter().Header(ApprovedConnectionVersion, ++_sequence, _Now())
                    .Bytes(a.UniqueId)
                    .Str(a.ModelName)
                    .Str(a.VendorName)
                    .Bool(a.InPreBoot)
                    .Reserved()
                    .ToArray());
            }
            parts.Add(new WireWriter().Reserved().ToArray());
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
