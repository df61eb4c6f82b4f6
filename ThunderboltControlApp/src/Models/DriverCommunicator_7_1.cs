/*
 * Talks to one Thunderbolt driver device through IOCTL calls. It offers simple read and write
 * wrappers, a cached device-info read, and a controller and port numbering that is stored in local
 * settings and keyed by the device's bus-device-function value. Event monitoring works in two
 * phases: StartDriverMonitorAsync acquires a subscribe queue from the driver and starts a
 * thread-pool loop, which waits for an event, retrieves its data and raises one of four .NET
 * events. StopDriverMonitorAsync releases the queue and cancels the loop's token. The claim flag,
 * the queue id and the cancellation source are shared by start, the loop and release, and no
 * driver event reaches subscribers before a start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using Windows.Devices.Custom;
using Windows.Storage;
using Windows.System.Threading;

namespace ThunderboltControlApp.Models
{
    class DriverCommunicator_7_1 : IDriverCommunicator
    {
        /// <summary>
        /// Null until _initControllerData runs; until then the Try* getters report -1 instead of
        /// loading it.
        /// </summary>
        private ControllerData _controllerData;
        private CustomDevice _dev;
        /// <summary>
        /// Zero means no event queue is held.
        /// </summary>
        private uint _EventQueueUUID;
        /// <summary>
        /// 1 from the moment a start claims the monitor until its queue is released (or the acquire
        /// fails), so pages starting it at once acquire one queue and run one loop.
        /// </summary>
        private int _monitorClaimed;
        private drivers_api.DeviceInfo _devInfo = null;
        /// <summary>
        /// Replaced on each start and cancelled by release. The loop keeps its own instance, while
        /// the acquire, wait and retrieve calls read this field's token at the moment they are
        /// made.
        /// </summary>
        private CancellationTokenSource _CancelSource = new CancellationTokenSource();
        /// <summary>
        /// One-shot: the first start after a toast activation raises ApproveDeviceRequired with
        /// null args and then clears the flag.
        /// </summary>
        private bool _activatedFromToast;

        public string Id { get; private set; }
        /// <summary>
        /// Static, so every communicator in the process shares it; without it, two controllers set
        /// up at the same time could read the same mapping and be given the same controller number
        /// and ports.
        /// </summary>
        static readonly SemaphoreSlim _settingsGuard = new SemaphoreSlim(1,1);

        public DriverCommunicator_7_1(string id, CustomDevice device, bool systemActivated)
        {
            Id = id;
            _dev = device;
            _activatedFromToast = systemActivated;
        }

        public event EventHandler<DriverEventArgs> ApproveDeviceRequired;
        public event EventHandler<DriverEventArgs> DeviceTunneled;
        public event EventHandler<DriverEventArgs> TopologyChanged;
        public event EventHandler<DriverEventArgs> InterdomainConnectionChanged;

        /// <summary>
        /// Returns -1 instead of loading when no Get*Async call has filled the controller data yet.
        /// </summary>
        public int TryGetControllerNum()
        {
            if (_controllerData != null)
            {
                return (int)_controllerData.ControllerNum;
            }
            return -1;
        }
        /// <summary>
        /// Loads the controller data on first use, which may write a new entry to local settings.
        /// </summary>
        public async Task<int> GetControllerNumAsync()
        {
            if (_controllerData == null)
            {
                await _initControllerData();
            }
            return (int)_controllerData.ControllerNum;
        }
        public int TryGetFirstSystemPortNum()
        {
            if (_controllerData != null)
            {
                return (int)_controllerData.FirstPortNum;
            }
            return -1;
        }
        public async Task<int> GetFirstSystemPortNumAsync()
        {

            if (_controllerData == null)
            {
                await _initControllerData();
            }
            return (int)_controllerData.FirstPortNum;
        }

        /// <summary>
        /// Looks up this controller by its bus-device-function value in the stored mapping. If it
        /// is absent, appends an entry with the next controller number and a block of port numbers
        /// sized by the device's port count. Example: with LastAllocatedController 1 and
        /// LastAllocatedPortNum 2, a new two-port device gets ControllerNum 2 and FirstPortNum 3,
        /// and LastAllocatedPortNum becomes 4.
        /// </summary>
        private async Task _initControllerData()
        {
            Logger.LogInfo("Starting to init controller settings");
            var devInfo = await GetDeviceInfoAsync();
            Logger.LogInfo("Got device info for " + devInfo.m_busDeviceFunction);
            var localSettings = ApplicationData.Current.LocalSettings;
            // Awaited outside the try, so the Release in finally runs only once the semaphore is
            // held.
            await _settingsGuard.WaitAsync();
            try
            {
                Logger.LogInfo("Start settings rmw critical section");
                var controllers = await localSettings.ReadAsync<ControllersInSystemMapping>(nameof(ControllersInSystemMapping));
                if (controllers == null)
                {
                    // On first run both counters start at 0, so the first controller becomes
                    // number 1 and its first port is 1.
                    controllers = new ControllersInSystemMapping();
                }
                var controller = controllers.controllers.FirstOrDefault(c => c.Bdf == devInfo.m_busDeviceFunction);
                if (controller == null)
                {
                    controller = new ControllerData { Bdf = devInfo.m_busDeviceFunction, ControllerNum = controllers.LastAllocatedController + 1, FirstPortNum = controllers.LastAllocatedPortNum + 1 };
                    controllers.LastAllocatedController++;
                    controllers.LastAllocatedPortNum += devInfo.m_numberOfPorts;
                    controllers.controllers.Add(controller);
                    Logger.LogInfo("Save modified settings: " + await Json.StringifyAsync(controllers));
                    // Settings are written only when a new entry was added; a known controller
                    // keeps its stored numbers across runs.
                    await localSettings.SaveAsync(nameof(ControllersInSystemMapping), controllers);
                }
                _controllerData = controller;
            }
            finally
            {
                Logger.LogInfo("End settings rmw critical section");
                _settingsGuard.Release();
            }
        }

        /// <summary>
        /// Thin IOCTL wrappers with no catch, so any exception from the Utilities call reaches the
        /// caller.
        /// </summary>
        public async Task ApprovePciDeviceAsync(drivers_api.ApprovePciDeviceConnectionData pciData)
        {
            await Utilities.CallIoctlDriverApiWriteAsync(_dev, drivers_api.IoctlDefs.ApprovePCIDeviceIoctl, pciData);
        }

        public async Task<drivers_api.ApprovedConnectionsList> GetAclAsync()
        {
            return await Utilities.CallIoctlDriverApiReadAsync<drivers_api.ApprovedConnectionsList>(_dev, drivers_api.IoctlDefs.GetApprovedConnectionsListIoctl);
        }

        public async Task<drivers_api.TopologyInfo> GetTopologyInfoAsync()
        {
            return await Utilities.CallIoctlDriverApiReadAsync<drivers_api.TopologyInfo>(_dev, drivers_api.IoctlDefs.GetTBTInfoIoctl);
        }
        public async Task RemoveApprovedConnectionAsync(drivers_api.RemoveApprovedConnectionFromAcl connection)
        {
            await Utilities.CallIoctlDriverApiWriteAsync(_dev, drivers_api.IoctlDefs.RemoveApprovedConnectionIoctl, connection);
        }
        /// <summary>
        /// Does nothing more if another start already claimed the monitor. The queue is acquired
        /// before the loop starts, so an acquire failure is logged here and no loop runs.
        /// </summary>
        public async Task StartDriverMonitorAsync()
        {
            // Runs before the claim check, so even a start that finds the monitor already claimed
            // raises this prompt. Handlers must accept null event args.
            if (_activatedFromToast)
            {
                Logger.LogInfo("Activated from toast, need to rise approval is required first");
                _activatedFromToast = false;
                ApproveDeviceRequired?.Invoke(this, null);
            }

            // Exchange sets the flag and returns its previous value, so only a start that sees 0
            // goes on.
            if (Interlocked.Exchange(ref _monitorClaimed, 1) == 1)
            {
                Logger.LogInfo("Starting already started driver monitor for driver with id " + Id);
                return;
            }
            try
            {
                Logger.LogInfo("Started driver monitor for " + Id);
                // The loop tests this local copy, so it stops only when its own source is
                // cancelled, whatever the field holds later.
                _CancelSource = new CancellationTokenSource();
                var cancelSource = _CancelSource;
                // Awaited before the loop is started, so a failure lands in the catch below and no
                // loop runs.
                await _AcquireEventQueueAsync();
                // Not awaited: the start returns once the queue is acquired. The loop, and every
                // event it raises, runs on a thread-pool thread.
                Windows.System.Threading.ThreadPool.RunAsync(async (workItem) =>
                {
                    while (!cancelSource.IsCancellationRequested)
                    {
                        Logger.LogInfo("Waiting for Event for driver " + Id);
                        // Null means the wait was cancelled or the event data could not be read;
                        // after a cancel, the while condition ends the loop.
                        var driverEvent = await _WaitForEventAsync();
                        if (driverEvent == null)
                        {
                            Logger.LogWarn("Received Null driver event");
                            continue;
                        }
                        _HandleDriverEvent(driverEvent);
                    }
                    // Reached after cancellation of this loop's own source, which is cleared unless
                    // a later start replaced it; the release path uses a null-conditional Cancel
                    // for this reason.
                    Interlocked.CompareExchange(ref _CancelSource, null, cancelSource);
                });
            }
            catch (Exception ex)
            {
                Logger.LogErr("InterruptMessageWorker Error: " + ex.Message);
                // Lets a later start try again; _ReleaseEventQueueAsync resets this flag only when
                // a queue id was stored.
                _monitorClaimed = 0;
            }
        }

        /// <summary>
        /// Release cancels the loop's source and hands the queue back; it does nothing when no
        /// queue is held.
        /// </summary>
        public async Task StopDriverMonitorAsync()
        {
            await _ReleaseEventQueueAsync();
        }

        /// <summary>
        /// Null until GetDeviceInfoAsync has read and cached the info.
        /// </summary>
        public drivers_api.DeviceInfo TryGetDeviceInfo()
        {
            return _devInfo;
        }

        /// <summary>
        /// Reads once and caches the result; later calls return the same object.
        /// </summary>
        public async Task<drivers_api.DeviceInfo> GetDeviceInfoAsync()
        {
            if (_devInfo == null)
            {
                _devInfo = await Utilities.CallIoctlDriverApiReadAsync<drivers_api.DeviceInfo>(_dev, drivers_api.IoctlDefs.GetDeviceInfoIoctl);
            }
            return _devInfo;
        }

        /// <summary>
        /// With noCache the info is read fresh and the cache is left as it is.
        /// </summary>
        public async Task<drivers_api.DeviceInfo> GetDeviceInfoAsync(bool noCache)
        {
            if (noCache)
            {
                return await Utilities.CallIoctlDriverApiReadAsync<drivers_api.DeviceInfo>(_dev, drivers_api.IoctlDefs.GetDeviceInfoIoctl);
            }
            return await GetDeviceInfoAsync();
        }

        /// <summary>
        /// Tests only the queue id, not the claim flag.
        /// </summary>
        private bool _IsMonitorAlreadyStarted()
        {
            return (_EventQueueUUID != 0);
        }

        private async Task _AcquireEventQueueAsync()
        {
            // Only logs; acquisition goes on and stores a new id either way.
            if (_IsMonitorAlreadyStarted())
            {
                Logger.LogInfo("Event queue is already acquired!");
            }
            try
            {
                Logger.LogInfo("Acquiring Events Queue from Driver");
                var input = default(drivers_api.AcquireEventsQueueInputData);
                input.queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe;
                // The unique id returned for this subscribe-type queue is passed to every later
                // wait, retrieve and release call.
                drivers_api.AcquireEventsQueueOutputData output = await Utilities.CallIoctlSimpleReadWriteAsync<drivers_api.AcquireEventsQueueInputData, drivers_api.AcquireEventsQueueOutputData>(_dev, drivers_api.IoctlDefs.AcquireEventsQueueIoctl, input, _CancelSource.Token);
                _EventQueueUUID = output.uniqueId;
                // Zero is the field's "no queue" value, so receiving it counts as a failure.
                if (_EventQueueUUID == 0)
                {
                    throw new Exception("Got event queue id == 0");
                }
                Logger.LogInfo("Queue Unique ID acquired: " + _EventQueueUUID);
                var data = new drivers_api.QueueControlIoctlData()
                {
                    action = 2,
                    uniqueId = _EventQueueUUID
                };
                Logger.LogInfo($"Flashing queue {_EventQueueUUID} for driver {Id}");
                // Sent right after the queue is acquired, before any wait.
                await Utilities.CallIoctlSimpleWriteAsync<drivers_api.QueueControlIoctlData>(_dev, drivers_api.IoctlDefs.EventsQueueControlIoctl, data);
            }
            catch (Exception ex)
            {
                Logger.LogErr("Error Acquiring event queue: " + ex.Message);
                // A queue acquired before the failure is released, so a later start acquires again.
                await _ReleaseEventQueueAsync();
                throw ex;
            }
        }
        /// <summary>
        /// Cancels the loop's source, clears the queue id and the claim flag, then sends the
        /// release IOCTL. State is cleared before the IOCTL, so a failed release still lets the
        /// next start acquire a fresh queue; that failure is only logged.
        /// </summary>
        private async Task _ReleaseEventQueueAsync()
        {
            if (!_IsMonitorAlreadyStarted())
            {
                Logger.LogInfo("No need to release, event queue was not acquired");
                return;
            }
            try
            {
                Logger.LogInfo("Releasing Events Queue");
                // The acquire, wait and retrieve calls were passed this field's token, so
                // cancelling it reaches whichever of them is pending.
                _CancelSource?.Cancel();
                var inputData = new drivers_api.ReleaseEventsQueueInputData()
                {
                    queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe,
                    uniqueId = _EventQueueUUID
                };
                _EventQueueUUID = 0;
                _monitorClaimed = 0;

                try
                {
                    await Utilities.CallIoctlSimpleWriteAsync<drivers_api.ReleaseEventsQueueInputData>(_dev, drivers_api.IoctlDefs.ReleaseEventsQueueIoctl, inputData);
                }
                catch (Exception ex)
                {
                    Logger.LogErr("Failed to send ReleaseEventsQueueIoctl ioctl. exception is " + ex);
                }
                Logger.LogInfo("Event Queue released");
            }
            catch (Exception ex)
            {
                Logger.LogErr("Error releasing event queue: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Uses two IOCTLs per event: the wait returns metadata whose m_eventLength sizes the
        /// retrieve call that follows, and the retrieve reads the event itself. A cancellation or a
        /// failed retrieve returns null so the loop moves on. Any other failure of the wait is
        /// treated as the driver being gone: it exits the app and rethrows.
        /// </summary>
        private async Task<drivers_api.DriverEvent> _WaitForEventAsync()
        {
            drivers_api.InvertedCommunicationEventData eventMetaData;
            drivers_api.DriverEvent driverEvent;
            try
            {
                var input = default(drivers_api.InvertedCommunicationEventInputData);
                input.queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe;
                input.uniqueId = _EventQueueUUID;
                eventMetaData = await Utilities.CallIoctlSimpleReadWriteAsync<drivers_api.InvertedCommunicationEventInputData, drivers_api.InvertedCommunicationEventData>(_dev, drivers_api.IoctlDefs.WaitForEventIoctl, input, _CancelSource.Token);
            }
            catch (TaskCanceledException)
            {
                Logger.LogInfo("The wait for event task was canceled.");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogErr("Event Waiting Failed: " + ex.Message);
                Logger.LogErr("Stack is: " + ex.StackTrace);
                Logger.LogErr("The reason is probably the driver is down, need to exit");
                App.CurrentEx.Exit();
                throw ex;
            }

            Logger.LogInfo("Event Received from driver " + Id);
            try
            {
                var retrieveInput = default(drivers_api.DriverEventInputData);
                retrieveInput.uniqueId = _EventQueueUUID;
                // The read is sized by the length reported in the metadata from the wait.
                driverEvent = await Utilities.CallIoctlDriverApiReadSimpleWriteAsync<drivers_api.DriverEventInputData, drivers_api.DriverEvent>(_dev, drivers_api.IoctlDefs.RetrieveEventDataIoctl, retrieveInput, _CancelSource.Token, eventMetaData.m_eventLength);
            }
            catch (Exception ex)
            {
                Logger.LogErr("Event Data retrieval Failed: " + ex.Message);
                return null;
            }

            Logger.LogInfo("Event: " + driverEvent.m_event.ToString());
            if (driverEvent.m_endPointInfo != null)
            {
                string s = "";
                // Bytes are joined as decimal text with no separator, so bytes 1 and 12 are logged
                // as "112".
                foreach (byte b in driverEvent.m_endPointInfo.m_routeString)
                {
                    s += b.ToString();
                }
                Logger.LogInfo("RouteString: " + s);
            }

            return driverEvent;
        }

        /// <summary>
        /// Runs synchronously on the loop thread, so the next wait starts only after the handlers
        /// return. Connect, disconnect and topology events all map to TopologyChanged, and both
        /// inter-domain events map to InterdomainConnectionChanged. An event with no subscriber is
        /// logged and dropped, and unknown kinds only produce a warning.
        /// </summary>
        private void _HandleDriverEvent(drivers_api.DriverEvent driverEvent)
        {
            var driverEventArgs = new DriverEventArgs(driverEvent);

            switch (driverEvent.m_event)
            {
                case drivers_api.DriverEvent.Event.ApproveDeviceRequired:
                    if (ApproveDeviceRequired == null)
                    {
                        Logger.LogWarn("ApproveDeviceRequired event is received, but no one is listening!");
                        return;
                    }
                    ApproveDeviceRequired.Invoke(this, driverEventArgs);
                    break;
                case drivers_api.DriverEvent.Event.TopologyChanged:
                case drivers_api.DriverEvent.Event.DeviceConnected:
                case drivers_api.DriverEvent.Event.DeviceDisconncted:
                    if (TopologyChanged == null)
                    {
                        Logger.LogWarn("TopologyChanged event is received, but no one is listening!");
                        return;
                    }
                    TopologyChanged.Invoke(this, driverEventArgs);
                    break;
                case drivers_api.DriverEvent.Event.DeviceTunneled:
                    if (DeviceTunneled == null)
                    {
                        Logger.LogWarn("DeviceTunneled event is received, but no one is listening!");
                        return;
                    }
                    DeviceTunneled.Invoke(this, driverEventArgs);
                    break;
                case drivers_api.DriverEvent.Event.InterDomainConnected:
                case drivers_api.DriverEvent.Event.InterDomainDisconnected:
                    if (InterdomainConnectionChanged == null)
                    {
                        Logger.LogWarn("InterdomainConnectionChanged event is received, but no one is listening!");
                        return;
                    }
                    InterdomainConnectionChanged.Invoke(this, driverEventArgs);
                    break;
                default:
                    Logger.LogWarn("Unknown driver event: " + driverEvent.m_event);
                    break;
            }
        }

        /// <summary>
        /// This version accepts any device info; DriverCommunicator_7_5 overrides it with a flag
        /// check.
        /// </summary>
        public virtual bool IsSecurityLevelValid(drivers_api.DeviceInfo info)
        {
            return true;
        }
    }
}
