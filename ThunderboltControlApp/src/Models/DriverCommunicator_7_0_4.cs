/*
 * Talks to one controller's driver through I/O control requests on an open custom device, and
 * gives that controller a stable controller number and first port number kept in the app's local
 * settings. Controller data is built on the first async getter call, under a static semaphore
 * shared by all instances, so instances don't interleave the read-modify-write of the stored
 * mapping. Monitoring acquires a driver event queue, then a thread-pool loop waits for each event,
 * fetches its data and raises the matching .NET event. Stopping cancels the pending wait and
 * releases the queue. Device info is fetched once and cached.
 */
using System;
using ThunderboltControlApp.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Custom;
using System.Threading;
using System.Text;
using Windows.Storage;
using Newtonsoft.Json;
using Windows.System.Threading;

namespace ThunderboltControlApp.Models
{
    class DriverCommunicator_7_0_4 : IDriverCommunicator
    {
        /// <summary>
        /// When systemActivated is true, the next StartDriverMonitorAsync raises
        /// ApproveDeviceRequired once before it starts monitoring.
        /// </summary>
        public DriverCommunicator_7_0_4(string id, CustomDevice device, bool systemActivated)
        {
            Id = id;
            _dev = device;
            _activatedFromToast = systemActivated;
        }

        public string Id
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns -1 until an async getter has loaded the controller data; it never triggers
        /// loading itself.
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
        /// The first call loads and possibly persists the mapping; later calls use the cached
        /// controller data.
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
        /// Finds this controller in the stored mapping by its device unique id, or appends a new
        /// entry and saves the mapping, then caches the entry.
        /// </summary>
        private async Task _initControllerData()
        {
            Logger.LogInfo("Starting to init controller settings");

            // Fetched before taking the lock because its port count decides how many port numbers
            // a new controller uses; the cached value is used when present.
            var devInfo = await GetDeviceInfoAsync(false);
            Logger.LogInfo("Got device info for " + devInfo.m_busDeviceFunction);

            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

            await _settingsGuard.WaitAsync();
            try
            {
                Logger.LogInfo("Start settings rmw critical section");

                // Remove old version of the setting
                if (await localSettings.ReadAsync<ControllersInSystemMapping>("ControllersInSystemMapping") != null)
                {
                    localSettings.DeleteKey("ControllersInSystemMapping");
                    Logger.LogInfo("remove old mapping setting");
                }

                var controllers = await localSettings.ReadAsync<ControllersInSystemMappingV2>("ControllersInSystemMappingV2");

                if (controllers == null)
                {
                    // A new mapping stores the current CPU id, which is -1 when no id could be
                    // read.
                    controllers = new ControllersInSystemMappingV2();

                    controllers.CpuId = _GetCpuId();
                }
                else
                {
                    // reset the configuration if the CPU was changed
                    int id = _GetCpuId();
                    // A negative id means the lookup failed, so the stored mapping is kept; a
                    // changed id clears every controller and both counters, so numbering restarts
                    // at 1.
                    if (id >= 0 && id != controllers.CpuId)
                    {
                        controllers.controllers.Clear();
                        controllers.LastAllocatedController = 0;
                        controllers.LastAllocatedPortNum = 0;
                        controllers.CpuId = id;
                    }
                }

                String deviceUniqueId = GetDeviceUniqueId();

                var controller = controllers.controllers.FirstOrDefault(c => c.DeviceUniqueId == deviceUniqueId);

                // Example: an empty mapping gives the first controller ControllerNum 1 and
                // FirstPortNum 1; with 2 ports the port counter becomes 2, so the next new
                // controller gets ControllerNum 2 and FirstPortNum 3.
                if (controller == null)
                {
                    controller = new ControllerDataV2
                    {
                        DeviceUniqueId = deviceUniqueId,
                        ControllerNum = controllers.LastAllocatedController + 1,
                        FirstPortNum = controllers.LastAllocatedPortNum + 1
                    };

                    controllers.LastAllocatedController += 1;
                    controllers.LastAllocatedPortNum += devInfo.m_numberOfPorts;

                    controllers.controllers.Add(controller);

                    Logger.LogInfo("Save modified settings: " + await Json.StringifyAsync(controllers));

                    // Settings are written only when an entry was added; a matching existing entry
                    // leaves them untouched.
                    await localSettings.SaveAsync("ControllersInSystemMappingV2", controllers);
                }

                _controllerData = controller;
            }
            finally
            {
                Logger.LogInfo("End settings rmw critical section");
                // Released in finally, so a failure while reading or saving settings doesn't block
                // other instances waiting on the shared semaphore.
                _settingsGuard.Release();
            }
        }

        /// <summary>
        /// Scans the hardware id as 4-byte records and returns the UInt16 in bytes 2-3 of a record
        /// whose first two bytes are 1 and 0, or -1 if there is none. Example: a record 01 00 34 12
        /// yields 0x1234 (4660) on a little-endian machine.
        /// </summary>
        private static int _GetCpuId()
        {
            byte[] bytes = _GetHardwareId();

            int cpuId = -1;

            if (bytes != null)
            {
                int i = 0;
                // Loop through to find the CPU identifier
                for (i = 0; i < bytes.Length; i += 4)
                {
                    // Every record is checked, so when several match, the last one wins.
                    if ((bytes[i] == 1) && (bytes[i + 1] == 0))
                    {
                        cpuId = BitConverter.ToUInt16(bytes, i + 2);
                    }
                }

                // When the hardware id is unavailable, -1 is returned without this error, since
                // the platform warning was already logged.
                if (cpuId < 0)
                {
                    Logger.LogErr("CPU ID wasn't found in ASHWID");
                }
            }

            return cpuId;
        }

        /// <summary>
        /// Returns the raw bytes of the package-specific hardware token, or null when the
        /// identification API isn't present on this system.
        /// </summary>
        private static byte[] _GetHardwareId()
        {
            if (Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.System.Profile.HardwareIdentification"))
            {
                var hwToken = Windows.System.Profile.HardwareIdentification.GetPackageSpecificToken(null);
                var hardwareId = hwToken.Id;
                var dataReader = Windows.Storage.Streams.DataReader.FromBuffer(hardwareId);

                var bytes = new byte[hardwareId.Length];
                dataReader.ReadBytes(bytes);

                return bytes;
            }

            Logger.LogWarn("the API for getting CPU ID is not present");
            return null;
        }

        /// <summary>
        /// Except for the toast-activation case, these are raised from the monitor's thread-pool
        /// work item, so handlers don't run on the caller's thread.
        /// </summary>
        public event System.EventHandler<DriverEventArgs> ApproveDeviceRequired;
        public event System.EventHandler<DriverEventArgs> DeviceTunneled;
        public event System.EventHandler<DriverEventArgs> TopologyChanged;
        public event System.EventHandler<DriverEventArgs> InterdomainConnectionChanged;

        /// <summary>
        /// Awaits the write request, so its failures reach the caller.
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
            await Utilities.CallIoctlDriverApiWriteAsync(
              _dev, drivers_api.IoctlDefs.RemoveApprovedConnectionIoctl, connection);
        }

        /// <summary>
        /// Raises a pending toast approval first, returns early if a queue is already held,
        /// otherwise acquires a queue and starts the event loop.
        /// </summary>
        public async Task StartDriverMonitorAsync()
        {
            if (_activatedFromToast)
            {
                // It is the first run after the app has been activated from the 'device approval toast'. 
                // We need to show the approval dialog.

                Logger.LogInfo("Activated from toast, need to rise approval is required first");
                _activatedFromToast = false;

                // Raised with null args, so ApproveDeviceRequired handlers must accept a null
                // argument.
                ApproveDeviceRequired?.Invoke(this, null);
            }

            if (_IsMonitorAlreadyStarted())
            {
                // For the case when user clicks Approve in the notification by mistake
                Logger.LogInfo("Starting already started driver monitor for driver with id " + Id);
                return;
            }

            try
            {
                Logger.LogInfo("Started driver monitor for " + Id);

                _CancelSource = new CancellationTokenSource();
                // The loop holds its own source, so cancelling this start isn't confused with a
                // later start that replaces the field.
                var cancelSource = _CancelSource;
                // If acquiring fails, the queue has already been released and the error is
                // rethrown; the catch below logs it, so this method completes without error and no
                // loop starts.
                await _AcquireEventQueueAsync();

                // The work item is not awaited, so this method returns once the queue is acquired;
                // the loop runs until its own token source is cancelled, then clears the token
                // source unless a later start has replaced it.
                Windows.System.Threading.ThreadPool.RunAsync(async (Windows.Foundation.IAsyncAction workItem) =>
                {
                    while (!cancelSource.IsCancellationRequested)
                    {
                        Logger.LogInfo("Waiting for Event for driver " + Id);
                        drivers_api.DriverEvent evnt = await _WaitForEventAsync();
                        // Null comes from a cancelled wait or a failed data fetch; the loop then
                        // re-checks its token, so cancellation ends the loop while a failed fetch
                        // leads to another wait.
                        if (evnt == null)
                        {
                            Logger.LogWarn("Received Null driver event");
                        }
                        else
                        {
                            _HandleDriverEvent(evnt);
                        }
                    }

                    Interlocked.CompareExchange(ref _CancelSource, null, cancelSource);
                    return;
                });
            }
            catch (Exception e)
            {
                Logger.LogErr("InterruptMessageWorker Error: " + e.Message);
            }
        }

        /// <summary>
        /// Cancels the running loop's token and releases the queue; with no queue held it only
        /// logs.
        /// </summary>
        public async Task StopDriverMonitorAsync()
        {
            await _ReleaseEventQueueAsync();
        }

        /// <summary>
        /// Null until a cached fetch has completed.
        /// </summary>
        public drivers_api.DeviceInfo TryGetDeviceInfo()
        {
            return _devInfo;
        }

        public Task<drivers_api.DeviceInfo> GetDeviceInfoAsync() => GetDeviceInfoAsync(false);

        /// <summary>
        /// With noCache the driver is queried again, but the result does not replace the cached
        /// value.
        /// </summary>
        public async Task<drivers_api.DeviceInfo> GetDeviceInfoAsync(bool noCache)
        {
            if (noCache)
            {
                return await _FirstTimeGetDeviceInfoAsync();
            }

            return _devInfo ??= await _FirstTimeGetDeviceInfoAsync();
        }

        private async Task<drivers_api.DeviceInfo> _FirstTimeGetDeviceInfoAsync()
        {
            var devInfo = await Utilities.CallIoctlDriverApiReadAsync<drivers_api.DeviceInfo>(_dev, drivers_api.IoctlDefs.GetDeviceInfoIoctl);
            Logger.LogInfo($"enabled ports are - {devInfo.m_enabledPorts}");
            _PrepareEnabledPorts(devInfo);

            return devInfo;
        }

        /// <summary>
        /// Overridable hook; this version replaces the driver-reported enabled-port value with a
        /// fixed 3 on every fetch, before any caching.
        /// </summary>
        protected virtual void _PrepareEnabledPorts(drivers_api.DeviceInfo devInfo)
        {
            devInfo.m_enabledPorts = 3;
        }

        /// <summary>
        /// A zero queue id marks "no queue held"; acquire and release keep it nonzero only while a
        /// queue is owned.
        /// </summary>
        private bool _IsMonitorAlreadyStarted()
        {
            return _EventQueueUUID != 0;
        }

        private async Task _AcquireEventQueueAsync()
        {
            // This only logs; a new queue is still requested below.
            if (_IsMonitorAlreadyStarted())
            {
                Logger.LogInfo("Event queue is already acquired!");
            }

            try
            {
                Logger.LogInfo("Acquiring Events Queue from Driver");

                drivers_api.AcquireEventsQueueInputData eventQueueInInput = new drivers_api.AcquireEventsQueueInputData();

                eventQueueInInput.queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe;

                // Uses the current token source, so a release that cancels it also aborts this
                // request.
                drivers_api.AcquireEventsQueueOutputData eventQueueOutputData =
                     await Utilities.CallIoctlSimpleReadWriteAsync<drivers_api.AcquireEventsQueueInputData, drivers_api.AcquireEventsQueueOutputData>(
                     _dev, drivers_api.IoctlDefs.AcquireEventsQueueIoctl, eventQueueInInput, _CancelSource.Token);

                _EventQueueUUID = eventQueueOutputData.uniqueId;

                // Zero is refused because it would read as "no queue" to the started check.
                if (_EventQueueUUID == 0)
                {
                    throw new Exception("Got event queue id == 0");
                }

                Logger.LogInfo("Queue Unique ID acquired: " + _EventQueueUUID);

                drivers_api.QueueControlIoctlData queueControlData = new drivers_api.QueueControlIoctlData()
                {
                    action = 2,
                    uniqueId = _EventQueueUUID,
                };

                Logger.LogInfo($"Flashing queue {_EventQueueUUID} for driver {Id}");
                await Utilities.CallIoctlSimpleWriteAsync(_dev, drivers_api.IoctlDefs.EventsQueueControlIoctl, queueControlData);
            }
            catch (Exception e)
            {
                Logger.LogErr("Error Acquiring event queue: " + e.Message);
                // A queue acquired before the failure is released, so a later start acquires again.
                await _ReleaseEventQueueAsync();
                throw e;
            }
        }

        /// <summary>
        /// Cancels first, clears the queue id, then asks the driver to release it; a failed release
        /// request is only logged.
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

                if (_CancelSource != null)
                {
                    // Cancelling first ends the pending event wait and makes the loop exit.
                    _CancelSource.Cancel();
                }

                drivers_api.ReleaseEventsQueueInputData eventQueueControllerData = new drivers_api.ReleaseEventsQueueInputData();

                eventQueueControllerData.queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe;
                eventQueueControllerData.uniqueId = _EventQueueUUID;
                // Cleared before the request, so even when the driver call fails the communicator
                // counts as stopped and a later start acquires a fresh queue.
                _EventQueueUUID = 0;

                try
                {
                    await Utilities.CallIoctlSimpleWriteAsync(_dev, drivers_api.IoctlDefs.ReleaseEventsQueueIoctl, eventQueueControllerData);
                }
                catch (Exception e)
                {
                    Logger.LogErr("Failed to send ReleaseEventsQueueIoctl ioctl. exception is " + e);
                }

                Logger.LogInfo("Event Queue released");
            }
            catch (Exception e)
            {
                Logger.LogErr("Error releasing event queue: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Two driver requests per event: the wait request blocks until an event exists and reports
        /// its length, then a retrieve request reads that many bytes of event data.
        /// </summary>
        private async Task<drivers_api.DriverEvent> _WaitForEventAsync()
        {
            drivers_api.InvertedCommunicationEventData inCEventData;
            drivers_api.DriverEvent driverEvent;

            try
            {
                /* This can take long time to respond */
                drivers_api.InvertedCommunicationEventInputData inCEventInput = new drivers_api.InvertedCommunicationEventInputData();
                inCEventInput.queueType = (uint)drivers_api.EventQueueType.kQueueTypeSubscribe;
                inCEventInput.uniqueId = _EventQueueUUID;

                inCEventData = await Utilities.CallIoctlSimpleReadWriteAsync<drivers_api.InvertedCommunicationEventInputData, drivers_api.InvertedCommunicationEventData>(
                    _dev, drivers_api.IoctlDefs.WaitForEventIoctl, inCEventInput, _CancelSource.Token);
            }
            catch (TaskCanceledException)
            {
                /* This task seems to linger on for a while after the application has been closed. There is no explicit indication from the driver
                   on why it has exited, so here we're cacthing the exception and returning a null */
                Logger.LogInfo("The wait for event task was canceled.");
                return null;
            }
            catch (Exception e)
            {
                Logger.LogErr("Event Waiting Failed: " + e.Message);

                Logger.LogErr("Stack is: " + e.StackTrace);

                Logger.LogErr("The reason is probably the driver is down, need to exit");
                // Any wait failure other than cancellation asks the app to exit, then rethrows,
                // which also ends the monitor loop.
                App.CurrentEx.Exit();

                throw e;
            }

            Logger.LogInfo("Event Received from driver " + Id);

            try
            {
                drivers_api.DriverEventInputData userInput = new drivers_api.DriverEventInputData();
                userInput.uniqueId = _EventQueueUUID;

                // The length from the wait result sizes the read of the event data.
                driverEvent = await Utilities.CallIoctlDriverApiReadSimpleWriteAsync<drivers_api.DriverEventInputData, drivers_api.DriverEvent>(
                    _dev, drivers_api.IoctlDefs.RetrieveEventDataIoctl, userInput, _CancelSource.Token, inCEventData.m_eventLength);
            }
            catch (Exception e)
            {
                Logger.LogErr("Event Data retrieval Failed: " + e.Message);
                // A fetch failure yields null, so the loop logs it and waits for the next event.
                return null;
            }

            Logger.LogInfo("Event: " + driverEvent.m_event);

            var endPointInfo = driverEvent.m_endPointInfo;
            if (endPointInfo != null)
            {
                var stringBuilder = new StringBuilder();
                // Route elements are appended with no separator between them.
                foreach (var item in endPointInfo.m_routeString)
                {
                    stringBuilder.Append(item);
                }

                Logger.LogInfo("RouteString: " + stringBuilder);
            }

            return driverEvent;
        }

        /// <summary>
        /// Device connect, disconnect and topology events all become TopologyChanged; both
        /// inter-domain events become InterdomainConnectionChanged; unknown events are only logged.
        /// </summary>
        private void _HandleDriverEvent(drivers_api.DriverEvent driverEvent)
        {
            DriverEventArgs args = new DriverEventArgs(driverEvent);
            switch (driverEvent.m_event)
            {
                case drivers_api.DriverEvent.Event.ApproveDeviceRequired:
                    // With no subscriber the event is dropped after a warning, and nothing is
                    // retried.
                    if (ApproveDeviceRequired == null)
                    {
                        Logger.LogWarn("ApproveDeviceRequired event is received, but no one is listening!");
                        return;
                    }
                    ApproveDeviceRequired(this, args);
                    break;
                case drivers_api.DriverEvent.Event.TopologyChanged:
                case drivers_api.DriverEvent.Event.DeviceConnected:
                case drivers_api.DriverEvent.Event.DeviceDisconncted:
                    if (TopologyChanged == null)
                    {
                        Logger.LogWarn("TopologyChanged event is received, but no one is listening!");
                        return;
                    }
                    TopologyChanged(this, args);
                    break;
                case drivers_api.DriverEvent.Event.DeviceTunneled:
                    if (DeviceTunneled == null)
                    {
                        Logger.LogWarn("DeviceTunneled event is received, but no one is listening!");
                        return;
                    }
                    DeviceTunneled(this, args);
                    break;
                case drivers_api.DriverEvent.Event.InterDomainConnected:
                case drivers_api.DriverEvent.Event.InterDomainDisconnected:
                    if (InterdomainConnectionChanged == null)
                    {
                        Logger.LogWarn("InterdomainConnectionChanged event is received, but no one is listening!");
                        return;
                    }
                    InterdomainConnectionChanged(this, args);
                    break;
                case drivers_api.DriverEvent.Event.DriverAboutToRemove:
                    Logger.LogWarn("DriverAboutToRemove event is received, exit immediately ");
                    // The driver is about to go away, so the app exits at once instead of raising
                    // an event.
                    App.CurrentEx.Exit();
                    break;
                default:
                    Logger.LogWarn("Unknown driver event: " + driverEvent.m_event);
                    break;
            }
        }

        /// <summary>
        /// Overridable; this version accepts every device info.
        /// </summary>
        public virtual bool IsSecurityLevelValid(drivers_api.DeviceInfo info)
        {
            // always valid for 7.0.4
            return true;
        }

        /**
        * Get the Device ID string from the driver id string of form - "\\?\usb#vid_0000&pid_152f&rev_0602#c30e91faf300#{67d5820a-571e-4919-9fe6-b596b7dc3048}"
        **/
        private String GetDeviceUniqueId()
        {
            StringBuilder retDeviceId = new StringBuilder("");

            // Trace with the id above: "REV_" is found ignoring case, the scan starts after the
            // next '#' and stops at the following '#', giving "c30e91faf300".
            if (Id.IndexOf("REV_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                /* Skip the "REV_xxxx#" part */
                for (int i = Id.IndexOf('#', Id.IndexOf("REV_", StringComparison.OrdinalIgnoreCase)) + 1; i < Id.Length && Id[i] != '#'; i++)
                {
                    retDeviceId.Append(Id[i]);
                }
            }

            // An id without a "REV_" segment yields an empty string.
            return retDeviceId.ToString();
        }

        /// <summary>
        /// Null until _initControllerData runs; the Try getters return -1 while it is null.
        /// </summary>
        private ControllerDataV2 _controllerData;

        private CustomDevice _dev;

        /// <summary>
        /// Nonzero only while a driver queue is held.
        /// </summary>
        private uint _EventQueueUUID;

        private drivers_api.DeviceInfo _devInfo;

        private bool _activatedFromToast;

        /// <summary>
        /// Replaced on each start and set back to null by the loop when it exits, unless a newer
        /// start has already replaced it.
        /// </summary>
        private CancellationTokenSource _CancelSource = new CancellationTokenSource();

        /// <summary>
        /// Static, so every instance shares one lock around the settings read-modify-write.
        /// </summary>
        private static readonly SemaphoreSlim _settingsGuard = new SemaphoreSlim(1, 1);
    }
}
