// Stand-in of Windows.Devices.Enumeration: a DeviceWatcher over the device interfaces of the
// Thunderbolt controller stand-in (Windows.StandIn.Controllers.ThunderboltControllers). As on
// Windows, its events come on a thread-pool thread, one at a time and in order: on Start an Added
// for each plugged-in controller of the selector's interface class, then EnumerationCompleted,
// then Added / Removed as controllers are plugged / unplugged, until Stop. Only the members the
// app uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.StandIn.Controllers;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id)
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>A watcher of the interfaces that the AQS filter selects (as
        /// Windows.Devices.Custom.CustomDevice.GetDeviceSelector writes it). The additional properties
        /// are accepted and not filled in: the app reads none of them.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            return new DeviceWatcher(ThunderboltControllers.ParseSelector(aqsFilter));
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public enum DeviceWatcherStatus
    {
        Created = 0,
        Started = 1,
        EnumerationCompleted = 2,
        Stopping = 3,
        Stopped = 4,
        Aborted = 5
    }

    public sealed class DeviceWatcher
    {
        private readonly Guid _interfaceClass;
        private readonly object _gate = new object();
        private readonly Queue<Action> _pending = new Queue<Action>();
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _delivering;
        // Bumped by Start and Stop, so notifications queued before a Stop are dropped.
        private int _session;

        internal DeviceWatcher(Guid interfaceClass)
        {
            _interfaceClass = interfaceClass;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        internal Guid InterfaceClass => _interfaceClass;

        /// <summary>Valid when Created, Stopped or Aborted; else throws as Windows does.</summary>
        public void Start()
        {
            lock (ThunderboltControllers.Sync)
            {
                lock (_gate)
                {
                    if (Status != DeviceWatcherStatus.Created && Status != DeviceWatcherStatus.Stopped && Status != DeviceWatcherStatus.Aborted)
                    {
                        throw new InvalidOperationException("A method was called at an unexpected time. (DeviceWatcher.Start while " + Status + ")");
                    }
                }
                var present = ThunderboltControllers.AttachWatcher(this);
                lock (_gate)
                {
                    Status = DeviceWatcherStatus.Started;
                    _session++;
                    _reported.Clear();
                }
                foreach (var id in present)
                {
                    NotifyAdded(id);
                }
                int session;
                lock (_gate)
                {
                    session = _session;
                }
                _Post(session, () =>
                {
                    lock (_gate)
                    {
                        if (session != _session)
                        {
                            return;
                        }
                        Status = DeviceWatcherStatus.EnumerationCompleted;
                    }
                    EnumerationCompleted?.Invoke(this, null);
                });
            }
        }

        /// <summary>Valid when Started or EnumerationCompleted; else throws as Windows does. No event
        /// is raised after it returns (Windows stops asynchronously; here it is Stopped at once).</summary>
        public void Stop()
        {
            lock (ThunderboltControllers.Sync)
            {
                lock (_gate)
                {
                    if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                    {
                        throw new InvalidOperationException("A method was called at an unexpected time. (DeviceWatcher.Stop while " + Status + ")");
                    }
                    _session++;
                    _pending.Clear();
                    _reported.Clear();
                    Status = DeviceWatcherStatus.Stopped;
                }
                ThunderboltControllers.DetachWatcher(this);
            }
        }

        /// <summary>Called by the stand-in, under its lock, when a controller shows up.</summary>
        internal void NotifyAdded(string id)
        {
            int session;
            lock (_gate)
            {
                if (!_reported.Add(id))
                {
                    return;
                }
                session = _session;
            }
            var info = new DeviceInformation(id);
            _Post(session, () => Added?.Invoke(this, info));
        }

        /// <summary>Called by the stand-in, under its lock, when a controller goes away.</summary>
        internal void NotifyRemoved(string id)
        {
            int session;
            lock (_gate)
            {
                if (!_reported.Remove(id))
                {
                    return;
                }
                session = _session;
            }
            var update = new DeviceInformationUpdate(id);
            _Post(session, () => Removed?.Invoke(this, update));
        }

        private void _Post(int session, Action notification)
        {
            lock (_gate)
            {
                _pending.Enqueue(() =>
                {
                    bool current;
                    lock (_gate)
                    {
                        current = session == _session;
                    }
                    if (current)
                    {
                        notification();
                    }
                });
                if (_delivering)
                {
                    return;
                }
                _delivering = true;
            }
            Task.Run(_Deliver);
        }

        private void _Deliver()
        {
            while (true)
            {
                Action next;
                lock (_gate)
                {
                    if (_pending.Count == 0)
                    {
                        _delivering = false;
                        return;
                    }
                    next = _pending.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    // Windows does not let a handler's exception stop the watcher.
                    Console.Error.WriteLine("DeviceWatcher: an event handler threw: " + e);
                }
            }
        }
    }
}
