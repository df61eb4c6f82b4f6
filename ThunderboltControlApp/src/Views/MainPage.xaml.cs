/*
 * Runs the page where the user approves or rejects the Thunderbolt devices found on two ports, and
 * sends each decision to the driver. Opening the page queries the selected device for its topology
 * with an IOCTL and deserializes the reply. The result is turned into two observable lists of
 * ApproveDeviceInfo, one per port, and UI updates are sent to the dispatcher thread when called
 * from elsewhere. Pressing the approve button sends one approval IOCTL per entry that has a
 * choice, then exits the app. The static SendingApproveDevices flag stops topology refreshes while
 * approvals are being sent.
 */
using System;

using ThunderboltControlApp.Services;

using Windows.UI.Xaml;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using drivers_api;
using Microsoft.Toolkit.Uwp.Notifications;


namespace ThunderboltControlApp.Views
{
    public sealed partial class MainPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Static handle to the last constructed page, so other classes can reach its
        /// dispatcher-aware methods; it is set in the constructor and never cleared.
        /// </summary>
        public static MainPage Current = null;
        public MainPage()
        {
            Current = this;
            // Marks the lists as being updated before any topology has been read; OnNavigatedTo
            // clears the flag once the first check finishes.
            ApproveDevicesUpdating = true;

            // Both collections are created before InitializeComponent, so the update methods can
            // clear and fill them without null checks.
            ApproveDevicesPortA = new ObservableCollection<ApproveDeviceInfo>();
            ApproveDevicesPortB = new ObservableCollection<ApproveDeviceInfo>();

            InitializeComponent();
        }

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;

        private string PropertyTest;

        /// <summary>
        /// Raises PropertyChanged only when the value really changes, using Equals so null and
        /// value types work; the property name comes from the caller through CallerMemberName.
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

        public void SetTest()
        {
            Set(ref PropertyTest, "Test");
        }

        #endregion

        #region List Variables
        private ObservableCollection<ApproveDeviceInfo> ApproveDevicesPortA;
        private ObservableCollection<ApproveDeviceInfo> ApproveDevicesPortB;

        public int SelectedIndexPortA = 0;
        public int SelectedIndexPortB = 0;

        public bool DoUpdateChoices = false;

        /// <summary>
        /// Static, so it is shared by every MainPage instance. Once the approve button sets it,
        /// topology checks return early until a send fails.
        /// </summary>
        private static bool SendingApproveDevices;

        public bool ApproveDevicesUpdating = true;

        #endregion

        #region Navigation

        /// <summary>
        /// async void, so navigation does not wait for the topology check. The check is skipped
        /// while approvals are being sent, so the lists the user chose from are not rebuilt
        /// mid-send.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                if (true == SendingApproveDevices)
                {
                    return;
                }

                ApproveDevicesUpdating = true;
                await CheckTopologyState();
                ApproveDevicesUpdating = false;
            }
            catch (Exception err)
            {
                App.CurrentEx.Log("Failed on checking topology state: " + err.Message, App.Verbosity.High);
            }

        }

        /// <summary>
        /// Safe to call from any thread: on the UI thread it navigates at once, otherwise it queues
        /// the navigation and returns before it runs.
        /// </summary>
        public void NavigateToMe(bool refresh = false)
        {
            if (Dispatcher.HasThreadAccess)
            {
                _NavigateToMe();
            }
            else
            {
                #pragma warning disable 4014
                // The RunAsync task is not awaited on purpose, and warning 4014 is turned off for
                // this call only.
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
                {
                    _NavigateToMe();
                });
                #pragma warning restore 4014
            }

        }

        /// <summary>
        /// Navigates only when the frame already shows a MainPage; from any other page the call
        /// does nothing.
        /// </summary>
        public void _NavigateToMe()
        {
            if (this.Frame.Content.GetType() == typeof(MainPage))
            {
                NavigationService.Navigate(typeof(MainPage));
            }
        }

        #endregion

        #region On Property Changed

        public void OnPropertyChanged(string propertyName = "")
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

        #endregion

        #region Functions/Handlers Can bee called from other threads

        /// <summary>
        /// Serializes the approval into a fixed 2048-byte array, trims the buffer Length to the
        /// bytes actually written, and sends it with a one-byte output buffer. Errors are logged
        /// and rethrown, so the button handler stops sending to the remaining devices.
        /// </summary>
        public async Task SendApprove(ApprovePciDeviceConnectionData deviceApproveData)
        {
            try
            {
                var device = DeviceList.Current.GetSelectedDevice();
                var ioctlMessage = new byte[2048];
                var ioctlMessageStream = new DriverApiOutputStream(new System.IO.MemoryStream(ioctlMessage));

                App.CurrentEx.Log("Approve type: " + deviceApproveData.m_approvalType.ToString(), App.Verbosity.High);
                deviceApproveData.Serialize(ioctlMessageStream);

                var inputBuffer = ioctlMessage.AsBuffer();
                // Without this the driver would receive the whole 2048-byte array, including the
                // zero padding after the serialized data.
                inputBuffer.Length = (uint)ioctlMessageStream.GetLength();

                byte[] dataOutBuffer = new byte[1];
                await device.SendIOControlAsync(drivers_api.IoctlDefs.ApprovePCIDeviceIoctl, inputBuffer, dataOutBuffer.AsBuffer());
                App.CurrentEx.Log("Device Approve sent", App.Verbosity.High);
            }
            catch(Exception err)
            {
                App.CurrentEx.Log("Error Sending Device Approve: " + err.Message, App.Verbosity.High);
                throw err;
            }
        }

        /// <summary>
        /// Returns true without querying while approvals are in flight. It returns false when no
        /// device is selected, the host is in safe mode, deserialization fails, or any exception is
        /// thrown. Otherwise it returns true after rebuilding the port lists.
        /// </summary>
        public async Task<bool> CheckTopologyState()
        {
            if (true == SendingApproveDevices)
            {
                return true;
            }

            bool result = false;
            try
            {
                var device = DeviceList.Current.GetSelectedDevice();
                if (device == null)
                {
                    App.CurrentEx.Log("Check topology state error: TBT device is not set", App.Verbosity.High);
                    return result;
                }

                if (App.HostInfo != null && App.HostInfo.m_inSafeMode)
                {
                    App.CurrentEx.Log("Check topology state error: Host is in safe mode", App.Verbosity.High);
                    return result;
                }

                // The driver writes the topology into this 8192-byte array; no input buffer is
                // sent.
                byte[] dataOutBuffer = new byte[8192];
                App.CurrentEx.Log("Checking Topology state", App.Verbosity.High);

                await device.SendIOControlAsync(drivers_api.IoctlDefs.GetTBTInfoIoctl, null, dataOutBuffer.AsBuffer());

                var topologyStream = new DriverApiInputStream(new System.IO.MemoryStream(dataOutBuffer));
                var topologyInfo = new drivers_api.TopologyInfo();

                if (topologyInfo.Deserialize(topologyStream) == true)
                {
                    App.CurrentEx.Log("Topology info de serialization Successful", App.Verbosity.High);
                }
                else
                {
                    App.CurrentEx.Log("Topology Info de serialization Error", App.Verbosity.High);
                    return result;
                }

                UpdateApprovedDevices(topologyInfo);
                // Raises PropertyChanged with the method's name, so bindings watching that name
                // re-read after a check.
                NotifyPropertyChanged(nameof(CheckTopologyState));
                result = true;
                dataOutBuffer = null;
            }
            catch (Exception err)
            {
                App.CurrentEx.Log("Failed on Topology Check: " + err.Message, App.Verbosity.High);
            }

            return result;
        }

        

        /// <summary>
        /// Sends approvals in order, port A then port B, awaiting each one. One data object per
        /// port is reused, with its four fields overwritten for every entry. The app exits whether
        /// every send succeeded or one failed, and a failure skips the rest.
        /// </summary>
        private async void ApproveDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before any await, so a navigation or topology check fired during the sends does
            // not clear the lists being enumerated.
            SendingApproveDevices = true;
            ApprovePciDeviceConnectionData pcieDeviceEndPointApprovePortA = new ApprovePciDeviceConnectionData();
            ApprovePciDeviceConnectionData pcieDeviceEndPointApprovePortB = new ApprovePciDeviceConnectionData();

            App.CurrentEx.Log("Sending approve on connected devices", App.Verbosity.High);
            try
            {
                uint d = 0;
                App.CurrentEx.Log("Num devices to approve on port A: " + ApproveDevicesPortA.Count, App.Verbosity.High);
                App.CurrentEx.Log("Num devices to approve on port B: " + ApproveDevicesPortB.Count, App.Verbosity.High);
                foreach (ApproveDeviceInfo AD in ApproveDevicesPortA)
                {
                    App.CurrentEx.Log("Device: " + d++, App.Verbosity.High);
                    // Entries marked NoChoice are logged and skipped, so the driver receives no
                    // approval for them.
                    if(AD.NoChoice)
                    {
                        App.CurrentEx.Log("No User choice", App.Verbosity.High);
                        continue;
                    }
                    App.CurrentEx.Log("User choice: " + AD.SelectedIndex, App.Verbosity.High);
                    pcieDeviceEndPointApprovePortA.m_ConnectionID = AD.ConnectionId;
                    pcieDeviceEndPointApprovePortA.m_routeString = AD.RouteString;
                    pcieDeviceEndPointApprovePortA.m_uniqueID = AD.UniqueID;
                    pcieDeviceEndPointApprovePortA.m_approvalType = AD.ApproveType;

                    await SendApprove(pcieDeviceEndPointApprovePortA);
                }

                d = 0;

                foreach (ApproveDeviceInfo AD in ApproveDevicesPortB)
                {
                    App.CurrentEx.Log("Device: " + d++, App.Verbosity.High);
                    if (AD.NoChoice)
                    {
                        App.CurrentEx.Log("No User choice", App.Verbosity.High);
                        continue;
                    }
                    App.CurrentEx.Log("User choice: " + AD.SelectedIndex, App.Verbosity.High);
                    pcieDeviceEndPointApprovePortB.m_ConnectionID = AD.ConnectionId;
                    pcieDeviceEndPointApprovePortB.m_routeString = AD.RouteString;
                    pcieDeviceEndPointApprovePortB.m_uniqueID = AD.UniqueID;
                    pcieDeviceEndPointApprovePortB.m_approvalType = AD.ApproveType;

                    await SendApprove(pcieDeviceEndPointApprovePortB);
                }

                App.CurrentEx.Log("All device approves sent", App.Verbosity.High);
            }
            catch (Exception err)
            {
                // Reset only on failure; after a successful loop the flag stays set until the app
                // exits.
                SendingApproveDevices = false;
                App.CurrentEx.Log("Sending Approve on devices fail: " + err.Message, App.Verbosity.High);
            }

            App.CurrentEx.AppExit();
        }

        /// <summary>
        /// Dispatcher wrapper: CheckTopologyState may resume off the UI thread, and the lists and
        /// panels must only be touched on it.
        /// </summary>
        public void UpdateApprovedDevices(drivers_api.TopologyInfo topologyInfo)
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _UpdateApprovedDevices(topologyInfo);
            }
            else
            {
#pragma warning disable 4014
                this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
                {
                    _UpdateApprovedDevices(topologyInfo);
                });
#pragma warning restore 4014
            }
        }

        /// <summary>
        /// Rebuilds both port lists from the topology. The lists are cleared first, so an early
        /// return leaves them empty. When host router info is valid and security is DpOnly, it
        /// shows the no-approval dialog instead of any list.
        /// </summary>
        public void _UpdateApprovedDevices(drivers_api.TopologyInfo topologyInfo)
        {
            
            ApproveDevicesPortA.Clear();
            ApproveDevicesPortB.Clear();

            if (App.HostInfo == null)
            {
                return;
            }

            if (App.HostInfo.m_hostRouterInfoValid && App.HostInfo.m_securityLevel == (uint)drivers_api.HostInfoStruct.SecurityLevel.DpOnly)
            {
                NoApprovalNeededDialog.Visibility = Visibility.Visible;
                ApproveDevicesNotifications.Visibility = Visibility.Collapsed;
                ApproveNeededNotifications.Visibility = Visibility.Collapsed;
                return;
            }

            // One flag per port. It turns false after the first entry on that port gets
            // SelectedIndex 2, and every later entry on that port is then added with its choice
            // disabled.
            bool WaitingForUserApproval1 = true;
            bool WaitingForUserApproval2 = true;

            foreach (drivers_api.EndPointInfo endPoint in topologyInfo.m_endPoints)
            {
                ApproveDeviceInfo AD = new ApproveDeviceInfo();
                AD.ConnectionId = endPoint.m_ConnectionID;
                AD.DeviceName = endPoint.m_vendorName + ", " + endPoint.m_modelName;
                AD.SetState(endPoint.m_state);
                AD.UniqueID = endPoint.m_uniqueID.AsBuffer().ToArray();
                AD.RouteString = endPoint.m_routeString.AsBuffer().ToArray();
                // Endpoints that are ConnectedDPOnly or Disconnected cannot be given the "don't
                // approve" option.
                if (endPoint.m_state == (uint)drivers_api.EndPointInfo.State.ConnectedDPOnly || endPoint.m_state == (uint)drivers_api.EndPointInfo.State.Disconnected)
                {
                    AD.DontChoiceEnabled = false;
                }
                if (endPoint.m_isInAcl != 0)
                {
                    AD.IsInACL = true;
                }
                // Reads the flag before this endpoint's own selection is made, so the first
                // rejected entry itself stays enabled. Example on port A: an approved entry, a
                // waiting entry, then an ACL entry get enabled true, true, false.
                AD.ChoiceEnabled = endPoint.m_routeString[1] == 1 ? WaitingForUserApproval1 : WaitingForUserApproval2;

                // Default choice: ACL members get index 1 (always approve, added to pre-boot);
                // Rejected, WaitingForUserApproval and UpstreamNotTunneled get index 2 (Rejected);
                // anything else gets index 0 (approved once).
                if (AD.IsInACL)
                {
                    AD.SelectedIndex = 1;
                    AD.ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot;
                }
                else if ((AD.StateVal == EndPointInfo.State.Rejected)
                    || (AD.StateVal == EndPointInfo.State.WaitingForUserApproval)
                    || (AD.StateVal == EndPointInfo.State.UpstreamNotTunneled))
                {
                    AD.SelectedIndex = 2;
                    AD.ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                }
                else
                {
                    AD.SelectedIndex = 0;
                    AD.ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;
                }

                // Port comes from the second route-string byte: 1 goes to port A and 3 to port B.
                // An endpoint with any other value is built but added to neither list.
                if(endPoint.m_routeString[1] == 1)
                {
                    ApproveDevicesPortA.Add(AD);
                    if (AD.SelectedIndex == 2)
                    {
                        WaitingForUserApproval1 = false;
                    }
                }
                else if (endPoint.m_routeString[1] == 3)
                {
                    ApproveDevicesPortB.Add(AD);
                    if (AD.SelectedIndex == 2)
                    {
                        WaitingForUserApproval2 = false;
                    }
                }
            }

            // Panels are only ever made visible here. A port that becomes empty on a later refresh
            // keeps its panel shown.
            if (ApproveDevicesPortA.Count > 0)
            {
                Port1Panel.Visibility = Visibility.Visible;
            }

            if (ApproveDevicesPortB.Count > 0)
            {
                Port2Panel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills port A with six identical sample entries waiting for approval, each with index 0
        /// and a distinct last route-string byte from 0 to 5. It reads App.HostSecurity rather than
        /// HostInfo to decide whether approval is needed.
        /// </summary>
        public void _UpdateApprovedDevicesTest(drivers_api.TopologyInfo topologyInfo)
        {
            ApproveDevicesPortA.Clear();
            ApproveDevicesPortB.Clear();

            if ( App.HostSecurity == SecurityLevelInfo1.SL0 )
            {
                NoApprovalNeededDialog.Visibility = Visibility.Visible;
                ApproveDevicesNotifications.Visibility = Visibility.Collapsed;
                ApproveNeededNotifications.Visibility = Visibility.Collapsed;
                return;
            }

            bool WaitingForUserApproval = true;

            for (uint i = 0; i < 6; i++)
            {
                ApproveDeviceInfo AD = new ApproveDeviceInfo();
                AD.ConnectionId = 0;
                AD.DeviceName = "Test Vendor Name, Test Model Name";
                AD.SetState((uint)drivers_api.EndPointInfo.State.WaitingForUserApproval);
                AD.UniqueID = new byte[8];
                AD.RouteString = new byte[8] { 0, 0, 0, 0, 0, 0, 0, (byte)i };
                AD.ChoiceEnabled = WaitingForUserApproval;
                AD.SelectedIndex = 0;
                ApproveDevicesPortA.Add(AD);
            }

            if ( ApproveDevicesPortA.Count > 0 )
            {
                Port1Panel.Visibility = Visibility.Visible;
            }

            if (ApproveDevicesPortB.Count > 0)
            {
                Port2Panel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Dispatcher wrapper around _UpdateChoices, following the same pattern as
        /// UpdateApprovedDevices.
        /// </summary>
        public void UpdateChoices()
        {
            if (this.Dispatcher.HasThreadAccess)
            {
                _UpdateChoices();
            }
            else
            {
#pragma warning disable 4014
                this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate
                {
                    _UpdateChoices();
                });
#pragma warning restore 4014
            }
        }

        /// <summary>
        /// Recomputes both ports after a user change. Once an entry with index 2 is seen, every
        /// later non-ACL entry is forced to Rejected and all later entries are disabled. Example:
        /// indexes [0, 2, 0, 1 (ACL)] become [0, 2, 2, 1], with enabled true, true, false, false.
        /// </summary>
        private void _UpdateChoices()
        {
            Boolean firstIndex = true;
            foreach (ApproveDeviceInfo AD in ApproveDevicesPortA)
            {
                if (false == firstIndex && false == AD.IsInACL)
                {
                    AD.SelectedIndex = 2;
                    AD.ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                }

                AD.ChoiceEnabled = firstIndex;
                if (AD.SelectedIndex == 2)
                {
                    firstIndex = false;
                }
            }

            firstIndex = true;
            foreach (ApproveDeviceInfo AD in ApproveDevicesPortB)
            {
                if (false == firstIndex && false == AD.IsInACL)
                {
                    AD.SelectedIndex = 2;
                    AD.ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                }

                AD.ChoiceEnabled = firstIndex;
                if (AD.SelectedIndex == 2)
                {
                    firstIndex = false;
                }
            }
        }

        /// <summary>
        /// Fire-and-forget refresh for callers that cannot await; the bool result of the check is
        /// discarded.
        /// </summary>
        public async void UpdateTopologyState()
        {
            await CheckTopologyState();
        }

        #endregion

        #region Notify Property Changed

        /// <summary>
        /// Raises the same event as OnPropertyChanged, but takes the caller's member name by
        /// default instead of an empty string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
