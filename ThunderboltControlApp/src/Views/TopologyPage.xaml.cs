/*
 * Shows the Thunderbolt devices attached to the host's ports and keeps that view current by
 * listening to the driver. When DeviceFound is raised, InitTbtDrv opens the first listed device,
 * acquires a subscription event queue whose id is kept in App.EventQueueUUID, reads the topology,
 * and then loops in InterruptMessageWorker. That loop starts a background host info read, then
 * waits for each event with two I/O control calls and dispatches it. Topology replies are
 * deserialized from an 8192-byte buffer and split into two observable collections by the second
 * route-string byte. UI work that may start off the UI thread goes through the page's Dispatcher,
 * and a static Current gives other code the live instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Custom;
using Windows.UI.Xaml.Navigation;
using Windows.Storage.Streams;
using drivers_api;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Windows.UI.Xaml.Controls;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Convert = drivers_api.Convert;

namespace ThunderboltControlApp.Views
{
    public sealed partial class TopologyPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by the constructor so other code can reach the page without holding a reference; a
        /// newer instance replaces it.
        /// </summary>
        public static TopologyPage Current;
        /// <summary>
        /// Filled by _UpdateTopology with entries whose route string byte [1] equals 1, while
        /// DevicesPortB takes those equal to 3. ClrTopology empties both before each refill, so
        /// they hold only the latest snapshot.
        /// </summary>
        ObservableCollection<TopologyDeviceInfo> DevicesPortA = new ObservableCollection<TopologyDeviceInfo>();
        ObservableCollection<TopologyDeviceInfo> DevicesPortB = new ObservableCollection<TopologyDeviceInfo>();
        /// <summary>
        /// Created at the start of InterruptMessageWorker and set to null when it exits. The loop
        /// condition and both I/O control calls in WaitForEvent read this field, so cancelling it
        /// abandons a pending wait; WaitForEvent then returns null and the loop test ends the
        /// worker.
        /// </summary>
        CancellationTokenSource cancelSource;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs by object.Equals, so
        /// setting the same value again notifies nobody. The caller's member name is filled in
        /// automatically.
        /// </summary>
        private void Set<T>(ref T storage, T value, [CallerMemberName]string propertyName = null)
        {
            if (Equals(storage, value))
            {
                return;
            }

            storage = value;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Starts the shared device watcher, then hooks InitTbtDrv so the driver setup sequence
        /// runs each time DeviceFound is raised on this instance.
        /// </summary>
        public TopologyPage()
        {
            InitializeComponent();
            DeviceList.Current.StartTBTWatcher();
            DeviceFound += InitTbtDrv;

            Current = this;
        }

        /// <summary>
        /// Awaits the reload before checking item counts so the selection is based on the refreshed
        /// lists. Port 1 is preferred, and port 2's first row is selected only when port 1 is
        /// empty.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            await UpdateTopologyState();

            if (Port1Devices.Items.Count > 0)
            {
                Port1Devices.SelectedIndex = 0;
            }
            else if (Port2Devices.Items.Count > 0)
            {
                Port2Devices.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Callable from any thread. On the UI thread it runs directly; otherwise it queues the
        /// work at Normal priority and does not await it.
        /// </summary>
        public void NavigateToMe(bool refresh = false)
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _NavigateToMe(refresh);
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => _NavigateToMe(refresh));
            }
        }
        public void _NavigateToMe(bool refresh)
        {
            // Navigates only when a TopologyPage is already showing, so a driver event refreshes
            // this view only while the user is on it and leaves other pages alone.
            if (Frame.Content.GetType() == typeof(TopologyPage))
            {
                NavigationService.Navigate(typeof(TopologyPage));
            }
        }
        /// <summary>
        /// Same dispatch pattern at Low priority; HandleDriverEvent uses it when a device needs
        /// approval.
        /// </summary>
        private void Navigate(System.Type pageType)
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _Navigate(pageType);
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => _Navigate(pageType));
            }
        }
        private void _Navigate(System.Type pageType)
        {
            // Skips the navigation while MainPage is current, so repeated approval events do not
            // navigate again.
            if (Frame.Content.GetType() != typeof(MainPage))
            {
                NavigationService.Navigate(typeof(MainPage));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Retrieves the topology info from the TBT driver and displays it
        /// </summary>
        public async Task UpdateTopologyState()
        {
            // Read before the try, so a failure inside GetSelectedDevice reaches the caller
            // instead of being logged here.
            CustomDevice TBTDevice = DeviceList.Current.GetSelectedDevice();

            // The byte count returned by the call below is not used; the deserializer reads
            // straight from this buffer.
            byte[] outputBuff = new byte[8192];

            try
            {
                if (TBTDevice == null)
                {
                    App.CurrentEx.Log("Topology error: TBT device is not set", App.Verbosity.High);
                    return;
                }

                // In safe mode the topology is not queried at all. Only the notification is shown,
                // and the lists keep their previous contents.
                if (App.HostInfo != null && App.HostInfo.m_inSafeMode == true)
                {
                    App.CurrentEx.Log("Topology error: Host is in safe mode", App.Verbosity.High);
                    ShowSafeModeNotification();
                    return;
                }

                App.CurrentEx.Log("Getting Topology Info", App.Verbosity.High);

                await TBTDevice.SendIOControlAsync(IoctlDefs.GetTBTInfoIoctl, null, outputBuff.AsBuffer());
                // update topology driver end points 
                DriverApiInputStream InputStream = new DriverApiInputStream(new MemoryStream(outputBuff));
                // Deserialize reports success as a bool rather than throwing. On false the method
                // returns before touching the lists.
                TopologyInfo topologyInfo = new TopologyInfo();

                if (topologyInfo.Deserialize(InputStream))
                {
                    App.CurrentEx.Log("Topology info de serialization Successful", App.Verbosity.High);
                }
                else
                {
                    App.CurrentEx.Log("Topology Info de serialization Error", App.Verbosity.High);
                    return;
                }

                // This may queue the rebuild on the dispatcher, in which case the task completes
                // before the lists change.
                UpdateTopology(topologyInfo);
            }
            catch (Exception e)
            {

                // Any exception, including a failed I/O control call, is logged and swallowed, so
                // callers awaiting this method see no error.
                App.CurrentEx.Log("Failed on Update Topology State: " + e.Message, App.Verbosity.High);
            }
        }

        /// <summary>
        /// Maps each listed endpoint state to its localized resource string; any other value falls
        /// back to NOT_APPLICABLE.
        /// </summary>
        public static string EPStateToString(EndPointInfo.State state)
        {
            switch (state)
            {
                case EndPointInfo.State.Connected:
                    return ResourceExtensions.GetLocalized("EP_STATE_CONNECTED");
                case EndPointInfo.State.Error:
                    return ResourceExtensions.GetLocalized("EP_STATE_ERROR");
                case EndPointInfo.State.Rejected:
                    return ResourceExtensions.GetLocalized("EP_STATE_REJECTED");
                case EndPointInfo.State.Tunneled:
                    return ResourceExtensions.GetLocalized("EP_STATE_TUNNELED");
                case EndPointInfo.State.Tunneling:
                    return ResourceExtensions.GetLocalized("EP_STATE_TUNNELING");
                case EndPointInfo.State.UpdatingFirmware:
                    return ResourceExtensions.GetLocalized("EP_STATE_UPDATING_FIRMWARE");
                case EndPointInfo.State.UpstreamNotTunneled:
                    return ResourceExtensions.GetLocalized("EP_STATE_UPSTREAM_NOT_TUNNELED");
                case EndPointInfo.State.WaitingForUserApproval:
                    return ResourceExtensions.GetLocalized("EP_STATE_WAITING_FOR_USER_APPROVAL");
                default:
                    return ResourceExtensions.GetLocalized("NOT_APPLICABLE");
            }
        }

        /// <summary>
        /// 0 maps to self-powered, both 1 and 2 map to bus-powered, and anything else maps to
        /// unknown. For example, 2 yields the DEVICE_POWER_BUS string.
        /// </summary>
        public static string GetPowerModeString(uint powerMode)
        {
            switch (powerMode)
            {
                case 0:
                    return ResourceExtensions.GetLocalized("DEVICE_POWER_SELF");
                case 1:
                    return ResourceExtensions.GetLocalized("DEVICE_POWER_BUS");
                case 2:
                    return ResourceExtensions.GetLocalized("DEVICE_POWER_BUS");
                default:
                    return ResourceExtensions.GetLocalized("POWER_MODE_UNKNOWN");
            }
        }

        // Used to raise global property change notification
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Logs every raise. InitTbtDrv and GetHostControllerInfo pass their own method names
            // as the property name, so listeners receive those names.
            App.CurrentEx.Log("Topology page property changed", App.Verbosity.High);

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Called when Thunderbolt device is detected by Device list class
        /// </summary>
        public void TbtDeviceFound()
        {
            // Public entry point that raises DeviceFound. Through the constructor's subscription,
            // this starts InitTbtDrv.
            OnTBTDeviceFound();
        }

        private void OnTBTDeviceFound()
        {
            // The null-conditional invoke makes raising with no subscribers a no-op.
            DeviceFound?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Raised when TBT driver is found
        /// </summary>
        public event EventHandler DeviceFound;

        /// <summary>
        /// Called on TB Driver Found
        /// </summary>
        private async void InitTbtDrv(object sender, EventArgs e)
        {
            // An async void event handler, so nothing awaits it and this catch is the last stop
            // for errors. The order matters: the device must be opened and selected before a queue
            // can be acquired, and the queue id must exist before the worker starts.
            try
            {
                App.CurrentEx.Log("Initializing communication with TBT driver", App.Verbosity.High);
                
                await InitTbtDriver();

                // AcquireEventQueue rethrows, so a failed acquire skips the topology read and the
                // worker; InitTbtDriver swallows its own errors and lets execution continue.
                await AcquireEventQueue();

                await UpdateTopologyState();
                NotifyPropertyChanged("InitTbtDrv");
                App.CurrentEx.Log("Initialization of communication with TBT driver done", App.Verbosity.High);
                // Awaits the worker loop itself, so the exit line below is logged only after the
                // loop stops through cancellation or an error.
                await InterruptMessageWorker();

                App.CurrentEx.Log("Init TBT Driver exit", App.Verbosity.High);
            }
            catch (Exception except)
            {
                App.CurrentEx.Log("Driver initialization failure: " + except.Message, App.Verbosity.High);
            }
        }

        /// <summary>
        /// Called by InitTbtDrv on driver found
        /// </summary>
        public async System.Threading.Tasks.Task InitTbtDriver()
        {
            try
            {
                App.CurrentEx.Log("Entered Init TBT Driver", App.Verbosity.High);

                // Takes the first entry. An empty list makes ElementAt throw
                // ArgumentOutOfRangeException, which is logged below, and the method still
                // completes normally.
                DeviceListEntry dev = DeviceList.Current.TBTDevices.ElementAt(0);

                App.CurrentEx.Log("Element found " + dev.Device.ToString(), App.Verbosity.High);
                await OpenTBTDeviceAsync(dev.Id);

                await Task.CompletedTask;
            }
            catch (Exception except)
            {
                App.CurrentEx.Log("Init TBT Driver Error: " + except.Message, App.Verbosity.High);
            }

            App.CurrentEx.Log("Exit Init TBT Driver", App.Verbosity.High);
        }

        private async Task OpenTBTDeviceAsync(string Id)
        {
            try
            {
                App.CurrentEx.Log("Opening Device " + Id, App.Verbosity.High);

                // Opened read-write in shared mode. The handle is then handed to DeviceList, and
                // the other I/O methods here read it back through GetSelectedDevice.
                CustomDevice TBTDevice = await CustomDevice.FromIdAsync(Id, DeviceAccessMode.ReadWrite, DeviceSharingMode.Shared);

                await Task.CompletedTask;

                App.CurrentEx.Log("Device Opened: " + TBTDevice.ToString(), App.Verbosity.High);

                DeviceList.Current.SetSelectedDevice(Id, TBTDevice);
                // Dropping the local only releases this reference; DeviceList keeps the device.
                TBTDevice = null;
            }
            catch (Exception except)
            {
                App.CurrentEx.Log("Opening Device Handle failed: " + except.Message, App.Verbosity.High);
            }
        }

        public async Task InterruptMessageWorker()
        {
            try
            {
                App.CurrentEx.Log("Entered InterruptMessageWorker", App.Verbosity.High);

                // A fresh source for each run. Both the loop test and WaitForEvent read this
                // field, so cancelling it stops pending waits and ends the loop.
                cancelSource = new CancellationTokenSource();

                // Not awaited because it is async void. Host info and a topology refresh proceed
                // in the background while the loop below starts waiting for events.
                GetHostControllerInfo();

                // The id comes from AcquireEventQueue, and 0 means no queue is held. The exception
                // thrown here is caught below and ends the worker before any wait.
                if (App.EventQueueUUID == 0)
                {
                    throw new Exception("Event queue not acquired");
                }

                // Each pass blocks in WaitForEvent for one event. A null result (failed wait,
                // failed retrieval, bad data or a zero-byte reply) just restarts the wait.
                // HandleDriverEvent logs its own errors, so one bad event does not end the loop.
                while (!cancelSource.IsCancellationRequested)
                {
                    if (App.EventQueueUUID != 0)
                    {
                        App.CurrentEx.Log("Waiting for Event", App.Verbosity.High);
                        DriverEvent driverEvent = await WaitForEvent();
                        if (driverEvent == null)
                        {
                            App.CurrentEx.Log("Received Null driver event", App.Verbosity.High);
                            continue;
                        }
                        
                        HandleDriverEvent(driverEvent);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                App.CurrentEx.Log("Pending GetInterruptMessage IO Control canceled", App.Verbosity.High);
            }
            catch (Exception except)
            {
                App.CurrentEx.Log("InterruptMessageWorker Error: " + except.Message, App.Verbosity.High);
            }

            // Cleared on every exit path; the next run creates its own source.
            this.cancelSource = null;

            App.CurrentEx.Log("Exit InterruptMessageWorker", App.Verbosity.High);
        }

        public async Task ReleaseEventQueue()
        {
            try
            {
                App.CurrentEx.Log("Releasing Events Queue", App.Verbosity.High);

                // An id of 0 means no queue is held, so a second release returns here.
                if (App.EventQueueUUID == 0)
                {
                    App.CurrentEx.Log("No need to release, event queue was not acquired", App.Verbosity.High);
                    return;
                }

                CustomDevice TBTDevice = DeviceList.Current.GetSelectedDevice();

                ReleaseEventsQueueInputData inputData = new ReleaseEventsQueueInputData();

                inputData.queueType = (uint)EventQueueType.kQueueTypeSubscribe;
                // The driver identifies the queue by its type plus the id returned when it was
                // acquired.
                inputData.uniqueId = App.EventQueueUUID;

                byte[] inputBuffer = Convert.StructureToByteArray(inputData);

                var input = inputBuffer.AsBuffer();
                // Sets the buffer length to the full array size so the whole flattened struct is
                // sent as input.
                input.Length = (uint)inputBuffer.Length;

                // No output buffer is passed. Only the id reset below records that the release
                // succeeded.
                await TBTDevice.SendIOControlAsync(IoctlDefs.ReleaseEventsQueueIoctl, input, null);

                // Reset only after the call returns. If the call throws, the id is kept and the
                // error is rethrown to the caller.
                App.EventQueueUUID = 0;

                App.CurrentEx.Log("Event Queue released", App.Verbosity.High);
            }

            catch (Exception e)
            {
                App.CurrentEx.Log("Error releasing event queue: " + e.Message, App.Verbosity.High);
                throw e;
            }
        }

        public async Task AcquireEventQueue()
        {
            try
            {
                App.CurrentEx.Log("Acquiring Events Queue from Driver", App.Verbosity.High);

                CustomDevice TBTDevice = DeviceList.Current.GetSelectedDevice();

                AcquireEventsQueueInputData inputData = new AcquireEventsQueueInputData();

                inputData.queueType = (uint)EventQueueType.kQueueTypeSubscribe;

                byte[] inputBuffer = Convert.StructureToByteArray(inputData);

                var input = inputBuffer.AsBuffer();
                input.Length = (uint)inputBuffer.Length;

                // Four bytes receive the output struct. Its uniqueId becomes App.EventQueueUUID,
                // which every later wait, retrieve and release call sends to the driver.
                byte[] outputBuff = new byte[4];

                await TBTDevice.SendIOControlAsync(IoctlDefs.AcquireEventsQueueIoctl, input, outputBuff.AsBuffer());

                AcquireEventsQueueOutputData outobj = Convert.ByteArrayToStructure<AcquireEventsQueueOutputData>(outputBuff);

                App.EventQueueUUID = outobj.uniqueId;

                App.CurrentEx.Log("Queue Unique ID acquired: " + outobj.uniqueId, App.Verbosity.High);
            }

            catch (Exception e)
            {
                App.CurrentEx.Log("Error Acquiring event queue: " + e.Message, App.Verbosity.High);
                // Rethrown so InitTbtDrv skips the topology read and the worker loop when no queue
                // exists.
                throw e;
            }
        }

        // To be used to update power mode and other device specific data
        /// <summary>
        /// Get interface info for each tbt host controller
        /// </summary>
        private async void GetHostControllerInfo()
        {
            try
            {
                // Read outside the inner try, so a failure here goes to the outer catch, which
                // rethrows it from this async void method.
                CustomDevice TBTDevice = DeviceList.Current.GetSelectedDevice();
                byte[] outputBuff = new byte[8192];

                try
                {
                    if (TBTDevice == null)
                    {
                        App.CurrentEx.Log("GetHostControllerInfo error: TBT device is not set", App.Verbosity.High);
                        return;
                    }

                    App.CurrentEx.Log("Getting Device info", App.Verbosity.High);

                    await TBTDevice.SendIOControlAsync(IoctlDefs.GetDeviceInfoIoctl, null, outputBuff.AsBuffer());
                    DriverApiInputStream InputStream = new DriverApiInputStream(new MemoryStream(outputBuff));
                    DeviceInfo deviceInfo = new DeviceInfo();

                    if (deviceInfo.Deserialize(InputStream))
                    {
                        App.CurrentEx.Log("Device info de serialization Successful", App.Verbosity.High);
                    }
                    else
                    {
                        App.CurrentEx.Log("Device info de serialization Error", App.Verbosity.High);
                        return;
                    }

                    // Stored before the refresh below because _UpdateTopology returns early while
                    // HostInfo is null. For example, on the first InitTbtDrv run, the topology
                    // read that precedes the worker may find HostInfo null and leave the lists
                    // empty; this later refresh fills them.
                    App.HostInfo = deviceInfo;

                    // In safe mode the refresh below still runs, but UpdateTopologyState returns
                    // early after showing the notification.
                    if (App.HostInfo.m_inSafeMode == true)
                    {
                        // Display a safe mode notification
                        ShowSafeModeNotification();
                        NotifyPropertyChanged("GetHostControllerInfo");
                    }

                    await UpdateTopologyState();

                }
                catch (Exception e)
                {
                    App.CurrentEx.Log("Failed on Get Host Info: " + e.Message, App.Verbosity.High);
                }
            }

            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Waits for the next driver event and retrieves its data
        /// Should be called only after driver is loaded successfully
        /// </summary>
        async Task<DriverEvent> WaitForEvent()
        {
            CustomDevice TBTDevice = DeviceList.Current.GetSelectedDevice();
            // These 16 bytes hold the header returned by the wait call. Only its event length
            // field is used, to size the payload buffer.
            byte[] outputBuff = new byte[16];

            if (TBTDevice == null)
            {
                // Only logged. Execution continues into the try below, whose catch turns the
                // resulting failure into a null return.
                App.CurrentEx.Log("Event Waiting Failed: No TBT Driver set", App.Verbosity.High);
            }

            uint bytesRead;

            try
            {
                InvertedCommunicationEventInputData inputData = new InvertedCommunicationEventInputData();

                inputData.queueType = (uint)EventQueueType.kQueueTypeSubscribe;
                inputData.uniqueId = App.EventQueueUUID;

                byte[] inputBuffer = Convert.StructureToByteArray(inputData);

                // First of two steps: this call stays pending in the driver until an event is
                // queued for this subscription. AsTask with the worker's token lets cancellation
                // abandon it, and the catch returns null.
                bytesRead = await TBTDevice.SendIOControlAsync(IoctlDefs.WaitForEventIoctl, inputBuffer.AsBuffer(), outputBuff.AsBuffer()).AsTask(cancelSource.Token);
            }
            catch (Exception e)
            {
                App.CurrentEx.Log("Event Waiting Failed: " + e.Message, App.Verbosity.High);
                return null;
            }

            App.CurrentEx.Log("Event Received", App.Verbosity.High);
            byte[] eventbuff;

            try
            {
                InvertedCommunicationEventData eventinfo = Convert.ByteArrayToStructure<InvertedCommunicationEventData>(outputBuff);

                // The payload buffer is sized from the header; for example, an m_eventLength of 40
                // gives a 40-byte buffer for the retrieve call.
                eventbuff = new byte[eventinfo.m_eventLength];

                App.CurrentEx.Log("Getting Event data", App.Verbosity.High);

                DriverEventInputData inputData = new DriverEventInputData();

                // Only the queue id is set; this step sends no queue type.
                inputData.uniqueId = App.EventQueueUUID;

                byte[] inputBuffer = Convert.StructureToByteArray(inputData);
                App.CurrentEx.Log("Sending get data IOCTL", App.Verbosity.High);

                // Second step: fetches the payload. bytesRead is overwritten here, so the zero
                // check below refers to this retrieval, not the wait.
                bytesRead = await TBTDevice.SendIOControlAsync(IoctlDefs.RetrieveEventDataIoctl, inputBuffer.AsBuffer(), eventbuff.AsBuffer()).AsTask(cancelSource.Token);
            }
            catch (Exception e)
            {
                App.CurrentEx.Log("Event Data retrieval Failed: " + e.Message, App.Verbosity.High);
                return null;
            }

            DriverApiInputStream InputStream = new DriverApiInputStream(new MemoryStream(eventbuff));
            DriverEvent driverEvent = new DriverEvent();

            // Deserialization runs before the zero-byte check, and either failure returns null,
            // which the worker treats as no event.
            if (driverEvent.Deserialize(InputStream) == false)
            {
                App.CurrentEx.Log("Failed to Deserialize event", App.Verbosity.High);
                return null;
            }

            if (bytesRead == 0)
            {
                App.CurrentEx.Log("TBT device returned 0 byte interrupt message.  Stopping\n", App.Verbosity.High);
                return null;
            }

            App.CurrentEx.Log("Event: " + driverEvent.m_event.ToString(), App.Verbosity.High);
            if (driverEvent.m_endPointInfo != null)
            {
                string str = "";
                // Route bytes are joined without separators; for example, bytes 0, 1 and 0 log as
                // 010.
                foreach (var c in driverEvent.m_endPointInfo.m_routeString)
                {
                    str += c.ToString();
                }
                App.CurrentEx.Log("RouteString: " + str, App.Verbosity.High);
            }
            return driverEvent;
        }

        private void HandleDriverEvent(DriverEvent driverEvent)
        {
            try
            {
                // the user should be notified.
                switch (driverEvent.m_event)
                {
                    case DriverEvent.Event.ApproveDeviceRequired:
                        // notify user that device connected needs attention
                        Navigate(typeof(MainPage));
                        break;

                    case DriverEvent.Event.DeviceConnected:
                    case DriverEvent.Event.DeviceDisconncted:
                        // Connect and disconnect refresh MainPage's topology and the ACL page when
                        // those instances exist, then reload this page if it is showing. The
                        // Current checks skip pages that have not been created.
                        if (MainPage.Current != null)
                        {
                            MainPage.Current.UpdateTopologyState();
                        }
                        if (ACLPage.Current != null)
                        {
                            ACLPage.Current.UpdateACL();
                        }
                        NavigateToMe();
                        break;

                    case DriverEvent.Event.DeviceTunneled:
                        // Unlike connect and disconnect, a tunneled event refreshes only MainPage
                        // and this page, not the ACL page.
                        if (MainPage.Current != null)
                        {
                            MainPage.Current.UpdateTopologyState();
                        }
                        NavigateToMe();
                        break;

                    case DriverEvent.Event.InterDomainConnected:
                    case DriverEvent.Event.InterDomainDisconnected:
                        // Updates the per-port link flags before reloading this page.
                        HandleInterdomainConnection(driverEvent);
                        NavigateToMe();
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions from page updates are logged here so one bad event does not end the
                // worker loop.
                App.CurrentEx.Log("Error Handling Driver Event: " + e.Message, App.Verbosity.High);
            }
        }

        /// <summary> Handles connection and disconnections between hosts </summary>
        void HandleInterdomainConnection(DriverEvent driverEvent)
        {
            // Sets the flag for the port whose route byte [1] matches: 1 for port A, 3 for port B,
            // the same split _UpdateTopology uses. Any other value changes neither flag. For
            // example, an InterDomainDisconnected event with route byte 3 sets
            // PortBInterdomainConnected to false.
            bool Connect = false;
            if (driverEvent.m_event == DriverEvent.Event.InterDomainConnected)
            {
                Connect = true;
            }

            if (driverEvent.m_interDomainConnectionInfo.m_routeString[1] == 1)
            {
                App.PortAInterdomainConnected = Connect;
            }
            if (driverEvent.m_interDomainConnectionInfo.m_routeString[1] == 3)
            {
                App.PortBInterdomainConnected = Connect;
            }
        }

        private void ListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // ClickedItem is cast directly, which works because both port collections hold only
            // TopologyDeviceInfo items.
            TopologyDeviceInfo tbtDeviceInfo = (TopologyDeviceInfo)e.ClickedItem;
            UpdateDeviceInfo(tbtDeviceInfo);
        }
        public void UpdateDeviceInfo(TopologyDeviceInfo topologyDevice)
        {
            // Host-to-host entries carry only a remote host name, so model, vendor and power are
            // blanked, and the state button is fixed to Connected and disabled. Device entries
            // re-enable the button and show their own status.
            if (topologyDevice.InterDomainConnection == true)
            {
                DeviceName.Text = topologyDevice.VendorName;
                ModelName.Text = "";
                VendorName.Text = "";
                PowerMode.Text = "";
                ChangeStateButton.Content = ResourceExtensions.GetLocalized("EP_STATE_CONNECTED");
                ChangeStateButton.IsEnabled = false;
            }
            else
            {
                // Shown as "vendor, model"; for example, vendor X and model Y display as "X, Y".
                DeviceName.Text = topologyDevice.VendorName + ", " + topologyDevice.ModelName;
                ModelName.Text = topologyDevice.ModelName;
                VendorName.Text = topologyDevice.VendorName;
                PowerMode.Text = topologyDevice.PowerMode;
                ChangeStateButton.IsEnabled = true;
                ChangeStateButton.Content = topologyDevice.ConnectionStatus;
            }
        }// UpdateDeviceInfo

        /// <summary> Change approval state button action </summary>
        // used to navigate into main page and change approval state
        private void ChangeStateButton_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            // Navigates unconditionally, unlike _Navigate, which skips when MainPage is already
            // current.
            NavigationService.Navigate(typeof(MainPage));
        }// ChangeStateButton_Click

        /// <summary> Show safe mode notification </summary>
        public void ShowSafeModeNotification()
        {
            // Called from worker continuations, so when off the UI thread it queues the update at
            // Low priority without awaiting.
            if (this.Dispatcher.HasThreadAccess)
            {
                _ShowSafeModeNotification();
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => _ShowSafeModeNotification());
            }
        }
        public void _ShowSafeModeNotification()
        {
            App.CurrentEx.Log("Showing Safe mode dialog", App.Verbosity.High);
            // Re-checks HostInfo when the queued call actually runs. Only the Visible state is
            // ever set here, so the notification stays up once shown.
            if (App.HostInfo != null && App.HostInfo.m_inSafeMode == true)
            {
                SafemodeNotification.Text = ResourceExtensions.GetLocalized("INFO_SAFE_MODE");
                SafemodeNotification.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }
        }// ShowSafeModeNotification

        /// <summary> Show device's info </summary>
        public void ShowDeviceInfo()
        {
            // Same dispatch pattern as the other show and hide helpers.
            if (this.Dispatcher.HasThreadAccess)
            {
                _ShowDeviceInfo();
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => _ShowDeviceInfo());
            }

        }
        private void _ShowDeviceInfo()
        {
            // DeviceInfo here is the page element with a Visibility property, not the DeviceInfo
            // type deserialized in GetHostControllerInfo.
            DeviceInfo.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }// ShowDeviceInfo

        /// <summary> Hide device's info </summary>
        public void HideDeviceInfo()
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _HideDeviceInfo();
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => _HideDeviceInfo());
            }
        }
        private void _HideDeviceInfo()
        {
            DeviceInfo.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }// HideDeviceInfo

        public void NotifyUser(string strMessage)
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                UpdateView(strMessage);
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => UpdateView(strMessage));
            }
        }
        private void UpdateView(string strMessage)
        {
        }// NotifyUser

        /// <summary>
        /// Callers off the UI thread get the rebuild queued at Low priority without awaiting, so a
        /// return does not mean the lists are already updated.
        /// </summary>
        public void UpdateTopology(TopologyInfo topologyInfo)
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _UpdateTopology(topologyInfo);
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => _UpdateTopology(topologyInfo));
            }
        }
        public void _UpdateTopology(TopologyInfo topologyInfo)
        {
            // Cleared first, so every exit below, including the HostInfo guard and the Unknown
            // Port throw, leaves the lists empty or partly filled rather than holding old entries.
            ClrTopology();

            // HostInfo is set by GetHostControllerInfo. Until then no port labels or entries are
            // shown.
            if(App.HostInfo == null)
            {
                App.CurrentEx.Log("Update Topology error host info not initialized yet", App.Verbosity.High);

                return;
            }

            Port1Label.Visibility = Windows.UI.Xaml.Visibility.Visible;
            // Port 2's label appears only when the host reports exactly two ports; port 1's label
            // appears once HostInfo exists.
            if (App.HostInfo != null && App.HostInfo.m_numberOfPorts == 2)
            {
                Port2Label.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }


            // get host security from host router node
            foreach (HostRouterInfo hostRouterInfo in topologyInfo.m_hostRouters)
            {
                // With several host routers, the last one's security level and eGPU support are
                // the values kept in App.
                App.HostSecurity = hostRouterInfo.m_securityLevel;
                App.EXGPUSupported = hostRouterInfo.m_hostSupportsExternalGPU;
            }

            foreach (EndPointInfo epInfo in topologyInfo.m_endPoints)
            {
                TopologyDeviceInfo deviceInfo = new TopologyDeviceInfo();
                deviceInfo.ModelName = epInfo.m_modelName;
                deviceInfo.VendorName = epInfo.m_vendorName;
                deviceInfo.SetState(epInfo.m_state);
                deviceInfo.UniqueID = epInfo.m_uniqueID.AsBuffer().ToArray();
                deviceInfo.SetTbtLogo();
                deviceInfo.NVMVersion = epInfo.m_nvmVersion;
                deviceInfo.PowerMode = GetPowerModeString(epInfo.m_devicePower);

                // Route byte [1] picks the port: 1 goes to port A and 3 goes to port B. Any other
                // value throws and stops the rebuild with earlier entries already added. When this
                // is reached directly from UpdateTopologyState, that method's catch logs the
                // error.
                if (epInfo.m_routeString[1] == 1)
                {
                    DevicesPortA.Add(deviceInfo);
                }
                else if (epInfo.m_routeString[1] == 3)
                {
                    DevicesPortB.Add(deviceInfo);
                }
                else
                {
                    throw new Exception("Unknown Port");
                }
            }

            foreach (var interd in topologyInfo.m_interDomainConnections)
            {
                // Only connected host-to-host links are listed. Unlike endpoints, links
                // with an unmatched route byte are skipped rather than rejected.
                if (interd.m_state == (uint)InterDomainConnectionInfo.State.Connected)
                {
                    TopologyDeviceInfo deviceInfo = new TopologyDeviceInfo();

                    deviceInfo.VendorName = interd.m_remoteHostName;
                    deviceInfo.ModelName = "";
                    deviceInfo.InterDomainConnection = true;
                    deviceInfo.SetP2Plogo();
                    if (interd.m_routeString[1] == 1)
                    {
                        DevicesPortA.Add(deviceInfo);
                    }
                    else if (interd.m_routeString[1] == 3)
                    {
                        DevicesPortB.Add(deviceInfo);
                    }
                }
            }

            // The first port-A entry fills the detail panel. Port B's first entry is used only
            // when A is empty, and the panel is hidden when both are empty. For example, with A
            // empty and B holding two links, B[0] is shown.
            if (DevicesPortA.Count > 0)
            {
                Port1Panel.Visibility = Windows.UI.Xaml.Visibility.Visible;

                UpdateDeviceInfo(DevicesPortA[0]);
                ShowDeviceInfo();
            }

            if (DevicesPortB.Count > 0)
            {
                Port2Panel.Visibility = Windows.UI.Xaml.Visibility.Visible;

                if (DevicesPortA.Count == 0)
                {
                    UpdateDeviceInfo(DevicesPortB[0]);
                    ShowDeviceInfo();
                }
            }

            if (DevicesPortA.Count == 0 && DevicesPortB.Count == 0)
            {
                HideDeviceInfo();
            }
        }// UpdateTopology

        /// <summary>
        /// Follows _UpdateTopology's flow but has no HostInfo guard and ignores the endpoints,
        /// filling port A with six identical placeholder entries. Host router values are still
        /// copied into App.
        /// </summary>
        public void _UpdateTopologyScrollTest(TopologyInfo topologyInfo)
        {
            ClrTopology();

            Port1Label.Visibility = Windows.UI.Xaml.Visibility.Visible;
            if (App.HostInfo != null && App.HostInfo.m_numberOfPorts == 2)
            {
                Port2Label.Visibility = Windows.UI.Xaml.Visibility.Visible;
            }


            // get host security from host router node
            foreach (HostRouterInfo hostRouterInfo in topologyInfo.m_hostRouters)
            {
                App.HostSecurity = hostRouterInfo.m_securityLevel;
                App.EXGPUSupported = hostRouterInfo.m_hostSupportsExternalGPU;
            }

            for (uint i = 0; i < 6; i++)
            {
                TopologyDeviceInfo deviceInfo = new TopologyDeviceInfo();
                deviceInfo.ModelName = "Test Model Name";
                deviceInfo.VendorName = "Test Vendor Name";
                deviceInfo.SetState(1);
                deviceInfo.UniqueID = new byte[8];
                deviceInfo.SetTbtLogo();
                deviceInfo.NVMVersion = "Test version";
                deviceInfo.PowerMode = "Test power mode";

                DevicesPortA.Add(deviceInfo);
            }

            if (DevicesPortA.Count > 0)
            {
                Port1Panel.Visibility = Windows.UI.Xaml.Visibility.Visible;

                UpdateDeviceInfo(DevicesPortA[0]);
                ShowDeviceInfo();
            }

            if (DevicesPortB.Count > 0)
            {
                Port2Panel.Visibility = Windows.UI.Xaml.Visibility.Visible;

                if (DevicesPortA.Count == 0)
                {
                    UpdateDeviceInfo(DevicesPortB[0]);
                    ShowDeviceInfo();
                }
            }

            if (DevicesPortA.Count == 0 && DevicesPortB.Count == 0)
            {
                HideDeviceInfo();
            }
        }// UpdateTopology
        /// <summary> Clear topology cards </summary>
        public void ClearTopology()
        {
            // Public wrapper that queues ClrTopology at Low priority when called off the UI
            // thread.
            if (this.Dispatcher.HasThreadAccess)
            {
                ClrTopology();
            }
            else
            {
                this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () => ClrTopology());
            }
        }// ClearTopology

        // This must be called on the UI thread
        private void ClrTopology()
        {
            // Changes to an ObservableCollection notify its bound lists, which is why the note
            // above requires the UI thread.
            DevicesPortA.Clear();
            DevicesPortB.Clear();
        }// ClrTopology
    }
}
